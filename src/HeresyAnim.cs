using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Skills;

namespace RainCycler
{
    /// <summary>
    /// Tells Floppy when a Heresy skill is used, so the bones loosen a little. The game has no
    /// event for a skill use, so a postfix on its execute method watches every successful use.
    /// </summary>
    internal static class HeresyAnim
    {
        private static readonly string[] heresyNames = new[]
        {
            "LunarPrimaryReplacement", "LunarSecondaryReplacement",
            "LunarUtilityReplacement", "LunarSpecialReplacement",
        };
        // Filled on first need; a name the catalog lacks is looked up again later.
        private static readonly SkillDef[] heresyDefs = new SkillDef[4];

        public static void Install()
        {
            try
            {
                Harmony harmony = new Harmony("local.privizaraincycler");
                HarmonyMethod post = new HarmonyMethod(typeof(HeresyAnim).GetMethod(
                    "Postfix", BindingFlags.Public | BindingFlags.Static));
                MethodInfo info = typeof(GenericSkill).GetMethod("ExecuteIfReady",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                harmony.Patch(info, postfix: post);
                RainCyclerPlugin.Log.LogInfo("Heresy hook installed");
            }
            catch (Exception e)
            {
                RainCyclerPlugin.Log.LogWarning("Heresy hook failed: " + e.Message);
            }
        }

        public static void Postfix(GenericSkill __instance, bool __result)
        {
            // Runs on every skill use of every body, so the cheap checks go first.
            if (!__result || !__instance) return;
            try
            {
                if (!IsHeresy(__instance.skillDef)) return;
                CharacterBody body = __instance.characterBody;
                // The Heretic's own kit is Heresy; only borrowed Heresy skills loosen the bones.
                if (!body || !body.skillLocator || body.name.StartsWith("HereticBody")) return;
                Floppy.HeresyUsed(body, body.skillLocator.FindSkillSlot(__instance), __instance);
            }
            catch (Exception)
            {
                // A failure here must never break the skill use itself.
            }
        }

        private static bool IsHeresy(SkillDef def)
        {
            if (!def) return false;
            for (int i = 0; i < heresyDefs.Length; i++)
            {
                if (!heresyDefs[i])
                {
                    int index = SkillCatalog.FindSkillIndexByName(heresyNames[i]);
                    if (index >= 0) heresyDefs[i] = SkillCatalog.GetSkillDef(index);
                }
                if (heresyDefs[i] && heresyDefs[i] == def) return true;
            }
            return false;
        }
    }
}
