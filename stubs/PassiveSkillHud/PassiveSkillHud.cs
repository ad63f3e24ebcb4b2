// Stand-in for the PassiveSkillHud plug-in (ntshtng.PassiveSkillHud): only its "Show passives"
// setting, which RainCycler switches off in memory.
using BepInEx;
using BepInEx.Configuration;

namespace PassiveSkillHud
{
    [BepInPlugin("ntshtng.PassiveSkillHud", "PassiveSkillHud", "1.0.0")]
    public class PassiveSkillHudPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> ShowPassives;

        void Awake()
        {
            ShowPassives = Config.Bind("General", "Show passives", true, "Show the passive skill next to the skill bar.");
        }
    }
}
