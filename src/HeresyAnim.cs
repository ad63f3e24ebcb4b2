using System;
using System.Reflection;
using HarmonyLib;
using RoR2;

namespace RainCycler
{
    /// <summary>
    /// Tells Floppy when a Heresy skill is used, so the bones loosen a little. The game has no
    /// event for a skill use, so a postfix on its execute method watches every successful use.
    /// </summary>
    internal static class HeresyAnim
    {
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
                if (!Swapper.IsHeresy(__instance.skillDef)) return;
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
    }
}
