using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RainCycler
{
    /// <summary>
    /// The swapping core: which skills, passives and skins can be chosen where, applying them
    /// (at once or when the skill is ready), remembering them for the run, and the small
    /// helpers the other features share.
    /// </summary>
    internal static class Swapper
    {
        /// <summary>
        /// Time.time until which the NanoBug buff is our own flash, so Floppy does not take it
        /// for the debuff.
        /// </summary>
        public static float FlashUntil;

        // Slot order Primary..Special; each Heresy skill and its item share one name.
        private static readonly string[] heresyNames = new[]
        {
            "LunarPrimaryReplacement", "LunarSecondaryReplacement",
            "LunarUtilityReplacement", "LunarSpecialReplacement",
        };
        private static readonly SkillSlot[] heresySlots = new[]
        {
            SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special,
        };
        private static readonly SkillDef[] heresyDefs = new SkillDef[4];

        private const string CommitSound = "Play_UI_item_land_command";
        private const string GetUpSound = "Play_char_land";
        private const string FlashSound = "Play_item_proc_crit_cooldown";
        private const float FlashSeconds = 0.35f;

        private sealed class Use
        {
            public SkillDef Def;
            public int Stock;
            public float At = -1f;
        }

        // All of these last for one run; ResetRun forgets them.
        private static readonly Dictionary<(string, SkillFamily), SkillDef> saved = new Dictionary<(string, SkillFamily), SkillDef>();
        private static readonly Dictionary<GenericSkill, SkillDef> pending = new Dictionary<GenericSkill, SkillDef>();
        private static readonly Dictionary<GenericSkill, Use> uses = new Dictionary<GenericSkill, Use>();
        // Slots wearing a Heresy skill we chose, with the slot's index into heresyNames.
        private static readonly Dictionary<GenericSkill, int> heresyOn = new Dictionary<GenericSkill, int>();
        // survivor + "|" + Heresy name, once that survivor has held the item this run.
        private static readonly HashSet<string> heresySeen = new HashSet<string>();
        private static float passiveLockUntil;
        private static float skinLockUntil;

        public static bool IsPeaceful()
        {
            return SceneMatches(RainCyclerPlugin.PeacefulStages.Value);
        }

        public static bool IsProud()
        {
            return SceneMatches(RainCyclerPlugin.ProudStages.Value);
        }

        private static bool SceneMatches(string list)
        {
            string scene = (SceneManager.GetActiveScene().name ?? "").ToLowerInvariant();
            if (scene.Length == 0 || string.IsNullOrEmpty(list)) return false;
            foreach (string raw in list.Split(','))
            {
                // Words are matched as substrings, so "moon" covers "moon2" too.
                string word = raw.Trim().ToLowerInvariant();
                if (word.Length > 0 && scene.Contains(word)) return true;
            }
            return false;
        }

        public static bool PassivesOpen()
        {
            return RainCyclerPlugin.ModSkillCycler.Value && RainCyclerPlugin.ModPassiveSwap.Value
                && ((IsPeaceful() && RainCyclerPlugin.ModPassivesSafe.Value)
                    || (IsProud() && RainCyclerPlugin.ModPassivesProud.Value));
        }

        public static bool ScoreboardHeld(LocalUser user)
        {
            try
            {
                return user != null && user.inputPlayer != null && user.inputPlayer.GetButton("Info");
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static List<SkillDef> GetOptions(LocalUser user, CharacterBody body, GenericSkill skill, bool row)
        {
            return Options(user, body, skill, row, false);
        }

        /// <summary>
        /// anyStage lets remembered passives come back on a new body outside the stages where
        /// they can be changed.
        /// </summary>
        private static List<SkillDef> Options(LocalUser user, CharacterBody body, GenericSkill skill, bool row, bool anyStage)
        {
            List<SkillDef> list = new List<SkillDef>();
            if (!body || !skill || !skill.skillFamily) return list;
            if (row && !anyStage && !PassivesOpen()) return list;
            foreach (SkillFamily.Variant variant in skill.skillFamily.variants)
            {
                if (variant.skillDef && Unlocked(user, variant.unlockableDef) && !list.Contains(variant.skillDef))
                {
                    list.Add(variant.skillDef);
                }
            }
            int heresy = row ? -1 : HeresyIndex(body, skill);
            if (heresy >= 0)
            {
                NoteHeresy(body);
                SkillDef def = HeresyDef(heresy);
                if (def && heresySeen.Contains(SurvivorKey(body) + "|" + heresyNames[heresy]) && !list.Contains(def))
                {
                    list.Add(def);
                }
            }
            return list;
        }

        public static void Commit(LocalUser user, CharacterBody body, GenericSkill skill, SkillDef def, bool row, bool instant)
        {
            // instant is the re-application of a remembered choice: it is no new swap, so the
            // passive lock neither stops it nor starts again.
            if (!body || !skill || !def) return;
            if (!instant && IsLocked(skill, row)) return;
            // A remembered Heresy skill can already show on a new body, by the game's own override
            // while ItemCountFix still held its item; it is applied again so that it is tracked as chosen.
            bool again = instant && Borrowed(body, skill, def) >= 0;
            if ((def == skill.skillDef && !again) || !Options(user, body, skill, row, instant).Contains(def)) return;

            bool now = row || instant || IsPeaceful();
            if (now)
            {
                Apply(body, skill, def);
                if (row && !instant && IsProud())
                {
                    passiveLockUntil = Time.unscaledTime + RainCyclerPlugin.ProudPassiveSeconds.Value;
                }
            }
            else
            {
                pending[skill] = def;
            }
            if (skill.skillFamily) saved[(SurvivorKey(body), skill.skillFamily)] = def;
            if (instant) return;

            string what = Language.GetString(def.skillNameToken);
            if (!now) what += " (lands when the skill is ready)";
            Announce(body, SlotName(body, skill, row), what);
            PlayEffect(body, true);
        }

        public static SkillDef PendingFor(GenericSkill skill)
        {
            SkillDef def;
            return skill && pending.TryGetValue(skill, out def) ? def : null;
        }

        public static bool IsLocked(GenericSkill skill, bool row)
        {
            if (row) return IsProud() && PassiveLockRemaining() > 0f;
            return skill && Ragdoll.IsFallen(skill.characterBody);
        }

        public static float PassiveLockRemaining()
        {
            return Mathf.Max(0f, passiveLockUntil - Time.unscaledTime);
        }

        public static void ApplySaved(LocalUser user, CharacterBody body)
        {
            if (!body || !body.skillLocator || saved.Count == 0) return;
            string survivor = SurvivorKey(body);
            foreach (GenericSkill skill in body.GetComponents<GenericSkill>())
            {
                SkillDef def;
                if (!skill || !skill.skillFamily || !saved.TryGetValue((survivor, skill.skillFamily), out def)) continue;
                bool row = body.skillLocator.FindSkillSlot(skill) == SkillSlot.None;
                // Commit skips a choice no longer offered, such as a variant since locked.
                Commit(user, body, skill, def, row, true);
            }
        }

        public static void Frame(CharacterBody body)
        {
            if (!body) return;
            foreach (GenericSkill skill in body.GetComponents<GenericSkill>())
            {
                if (!skill) continue;
                Use use;
                if (!uses.TryGetValue(skill, out use)) uses[skill] = use = new Use { Def = skill.skillDef, Stock = skill.stock };
                // A drop counts only under the same skill: a swap to one with less stock is no use.
                if (use.Def == skill.skillDef && skill.stock < use.Stock) use.At = Time.unscaledTime;
                use.Def = skill.skillDef;
                use.Stock = skill.stock;
            }
        }

        public static float SecondsSinceUse(GenericSkill skill)
        {
            Use use;
            if (!skill || !uses.TryGetValue(skill, out use) || use.At < 0f) return 9999f;
            return Time.unscaledTime - use.At;
        }

        public static void Tick(CharacterBody body)
        {
            // Skills of bodies that are gone drop out; a new body gets its choices through
            // ApplySaved.
            Prune(pending);
            Prune(uses);
            Prune(heresyOn);
            if (!body) return;
            NoteHeresy(body);

            bool standing = body.healthComponent && body.healthComponent.alive && !Ragdoll.IsFallen(body);
            if (standing && pending.Count > 0)
            {
                List<GenericSkill> ready = null;
                foreach (KeyValuePair<GenericSkill, SkillDef> pair in pending)
                {
                    // Waiting for full stock keeps the swap from throwing away charges in use.
                    if (pair.Key.characterBody == body && pair.Key.stock >= pair.Key.maxStock)
                    {
                        (ready ?? (ready = new List<GenericSkill>())).Add(pair.Key);
                    }
                }
                if (ready != null)
                {
                    foreach (GenericSkill skill in ready) Apply(body, skill, pending[skill]);
                    // The fall covers the change: the survivor gets up with the new skill.
                    if (RainCyclerPlugin.ModFakeDeath.Value) Ragdoll.FakeDeath(body);
                }
            }
            KeepItemFix(body);
        }

        public static void ResetRun()
        {
            saved.Clear();
            pending.Clear();
            uses.Clear();
            heresyOn.Clear();
            heresySeen.Clear();
            passiveLockUntil = 0f;
            skinLockUntil = 0f;
            ItemCountFix.Clear();
        }

        private static void Apply(CharacterBody body, GenericSkill skill, SkillDef def)
        {
            pending.Remove(skill);
            int heresy = Borrowed(body, skill, def);
            if (heresy >= 0)
            {
                heresyOn[skill] = heresy;
                KeepItemFix(body);
                // The game puts the Heresy skill on the slot itself at its next inventory check,
                // now that ItemCountFix shows it the item as held, and keeps it there.
                CallOn(body, "OnInventoryChanged");
                return;
            }
            LeaveHeresy(body, skill);
            skill.SetBaseSkill(def);
        }

        private static void LeaveHeresy(CharacterBody body, GenericSkill skill)
        {
            if (!heresyOn.Remove(skill)) return;
            KeepItemFix(body);
            // A fresh inventory check drops the game's Heresy skill again when the item is really
            // gone.
            CallOn(body, "OnInventoryChanged");
        }

        /// <summary>
        /// ItemCountFix follows the current body: its inventory, and only the chosen Heresy
        /// items it does not really hold.
        /// </summary>
        private static void KeepItemFix(CharacterBody body)
        {
            HashSet<int> want = new HashSet<int>();
            foreach (KeyValuePair<GenericSkill, int> pair in heresyOn)
            {
                if (pair.Key.characterBody != body || CountItem(body, heresyNames[pair.Value]) > 0) continue;
                ItemIndex item = ItemCatalog.FindItemIndex(heresyNames[pair.Value]);
                if (item != ItemIndex.None) want.Add((int)item);
            }
            if (want.Count == 0 || !body.inventory)
            {
                if (ItemCountFix.Items.Count > 0 || ItemCountFix.Target) ItemCountFix.Clear();
                return;
            }
            ItemCountFix.Target = body.inventory;
            ItemCountFix.Items.IntersectWith(want);
            ItemCountFix.Items.UnionWith(want);
        }

        private static void NoteHeresy(CharacterBody body)
        {
            string survivor = SurvivorKey(body);
            foreach (string name in heresyNames)
            {
                if (CountItem(body, name) > 0) heresySeen.Add(survivor + "|" + name);
            }
        }

        // The index into heresyNames of the slot this skill sits in, or -1 for a row.
        private static int HeresyIndex(CharacterBody body, GenericSkill skill)
        {
            if (!body || !body.skillLocator) return -1;
            return Array.IndexOf(heresySlots, body.skillLocator.FindSkillSlot(skill));
        }

        // Whether def is one of the four Heresy skills.
        public static bool IsHeresy(SkillDef def)
        {
            for (int i = 0; i < heresyNames.Length; i++)
            {
                if (def && HeresyDef(i) == def) return true;
            }
            return false;
        }

        private static SkillDef HeresyDef(int index)
        {
            if (!heresyDefs[index])
            {
                int skillIndex = SkillCatalog.FindSkillIndexByName(heresyNames[index]);
                if (skillIndex >= 0) heresyDefs[index] = SkillCatalog.GetSkillDef(skillIndex);
            }
            return heresyDefs[index];
        }

        /// <summary>
        /// The heresyNames index when def is the Heresy skill of the skill's slot and not one of
        /// its own variants (the Heretic has them in its families), else -1.
        /// </summary>
        private static int Borrowed(CharacterBody body, GenericSkill skill, SkillDef def)
        {
            int heresy = HeresyIndex(body, skill);
            if (heresy < 0 || def != HeresyDef(heresy)) return -1;
            if (skill.skillFamily)
            {
                foreach (SkillFamily.Variant variant in skill.skillFamily.variants)
                {
                    if (variant.skillDef == def) return -1;
                }
            }
            return heresy;
        }

        private static void Prune<T>(Dictionary<GenericSkill, T> map)
        {
            List<GenericSkill> gone = null;
            foreach (GenericSkill skill in map.Keys)
            {
                if (!skill) (gone ?? (gone = new List<GenericSkill>())).Add(skill);
            }
            if (gone != null) foreach (GenericSkill skill in gone) map.Remove(skill);
        }

        private static bool Unlocked(LocalUser user, UnlockableDef unlockable)
        {
            if (!unlockable) return true;
            return user != null && user.userProfile != null && user.userProfile.HasUnlockable(unlockable);
        }

        // The body's name without the copy suffix, so every body of one survivor shares it.
        private static string SurvivorKey(CharacterBody body)
        {
            string name = body.name ?? "";
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
        }

        private static string SlotName(CharacterBody body, GenericSkill skill, bool row)
        {
            if (row || !body.skillLocator) return "Passive";
            SkillSlot slot = body.skillLocator.FindSkillSlot(skill);
            return slot == SkillSlot.None ? "Passive" : slot.ToString();
        }

        public static ModelSkinController SkinController(CharacterBody body)
        {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return null;
            ModelSkinController controller = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            return controller ? controller : null;
        }

        public static int CurrentSkin(CharacterBody body, ModelSkinController controller)
        {
            if (!controller) controller = SkinController(body);
            return controller ? controller.currentSkinIndex : -1;
        }

        public static List<int> UnlockedSkins(LocalUser user, ModelSkinController controller)
        {
            List<int> list = new List<int>();
            if (!controller || controller.skins == null) return list;
            for (int i = 0; i < controller.skins.Length; i++)
            {
                SkinDef skin = controller.skins[i];
                if (skin && Unlocked(user, skin.unlockableDef)) list.Add(i);
            }
            return list;
        }

        public static void CommitSkin(CharacterBody body, int index)
        {
            if (SkinCooldownRemaining() > 0f) return;
            ModelSkinController controller = SkinController(body);
            if (!controller || controller.skins == null || index < 0 || index >= controller.skins.Length
                || !controller.skins[index])
            {
                return;
            }
            controller.ApplySkin(index);
            skinLockUntil = Time.unscaledTime + RainCyclerPlugin.SkinCooldown.Value;
            Announce(body, "Skin", Language.GetString(controller.skins[index].nameToken));
            PlayEffect(body, true);
        }

        public static float SkinCooldownRemaining()
        {
            return Mathf.Max(0f, skinLockUntil - Time.unscaledTime);
        }

        private static void Announce(CharacterBody body, string slot, string what)
        {
            if (!RainCyclerPlugin.ChatMessage.Value) return;
            try
            {
                string survivor = Language.GetString(body.baseNameToken);
                Chat.AddMessage("<color=#" + Hex(body.bodyColor) + ">" + survivor + "</color>: " + slot + " → " + what);
            }
            catch (Exception)
            {
                // The chat line is only a notice; the swap itself has happened.
            }
        }

        private static string Hex(Color c)
        {
            return ((int)(Mathf.Clamp01(c.r) * 255f + 0.5f)).ToString("X2")
                + ((int)(Mathf.Clamp01(c.g) * 255f + 0.5f)).ToString("X2")
                + ((int)(Mathf.Clamp01(c.b) * 255f + 0.5f)).ToString("X2");
        }

        public static void PlayEffect(CharacterBody body, bool commit)
        {
            if (!body || !RainCyclerPlugin.ModSwapSounds.Value) return;
            string sound = RainCyclerPlugin.SwapSound.Value;
            if (string.IsNullOrEmpty(sound)) sound = commit ? CommitSound : GetUpSound;
            try { Util.PlaySound(sound, body.gameObject); } catch (Exception) { }
        }

        public static void NanoFlash(CharacterBody body, bool flash, bool sound)
        {
            if (!body) return;
            object nano = BuffIndexOf("NanoBug");
            if (flash && nano != null)
            {
                body.AddTimedBuff((BuffIndex)nano, FlashSeconds);
                // A frame of slack past the buff's end, so Floppy never sees its last moment.
                FlashUntil = Time.time + FlashSeconds + 0.1f;
            }
            if (sound)
            {
                try { Util.PlaySound(FlashSound, body.gameObject); } catch (Exception) { }
            }
        }

        public static object BuffIndexOf(string name)
        {
            try
            {
                BuffIndex index = BuffCatalog.FindBuffIndex(name);
                return index == BuffIndex.None ? null : (object)index;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool HasBuff(CharacterBody body, object buff)
        {
            return body && buff is BuffIndex && body.HasBuff((BuffIndex)buff);
        }

        public static void GiveBuff(CharacterBody body, object buff)
        {
            if (body && buff is BuffIndex) body.AddBuff((BuffIndex)buff);
        }

        public static void TakeBuff(CharacterBody body, object buff)
        {
            // Only a buff that is there is taken, as removing a missing one is an error in the game.
            if (HasBuff(body, buff)) body.RemoveBuff((BuffIndex)buff);
        }

        public static int CountItem(CharacterBody body, string item)
        {
            if (!body || !body.inventory) return 0;
            ItemIndex index = ItemCatalog.FindItemIndex(item);
            if (index == ItemIndex.None) return 0;
            // Our own checks want the true count, not the one ItemCountFix shows the game.
            bool was = ItemCountFix.Bypass;
            ItemCountFix.Bypass = true;
            try
            {
                return body.inventory.GetItemCount(index);
            }
            finally
            {
                ItemCountFix.Bypass = was;
            }
        }

        /// <summary>
        /// By name, so one call works across game versions whose signatures differ; the caller
        /// tries another argument list when this returns false.
        /// </summary>
        public static bool CallOn(object target, string method, params object[] args)
        {
            if (target == null || (target is Object && !(Object)target)) return false;
            args = args ?? new object[0];
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            foreach (MethodInfo info in target.GetType().GetMethods(flags))
            {
                if (info.Name != method || !Takes(info.GetParameters(), args)) continue;
                try
                {
                    info.Invoke(target, args);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        private static bool Takes(ParameterInfo[] ps, object[] args)
        {
            if (ps.Length != args.Length) return false;
            for (int i = 0; i < ps.Length; i++)
            {
                Type type = ps[i].ParameterType;
                // null fits any reference or nullable parameter; anything else must be of the type.
                bool fits = args[i] == null
                    ? !type.IsValueType || Nullable.GetUnderlyingType(type) != null
                    : type.IsInstanceOfType(args[i]);
                if (!fits) return false;
            }
            return true;
        }

        public static void SetOn(object target, string member, object value)
        {
            if (target == null) return;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            try
            {
                FieldInfo field = target.GetType().GetField(member, flags);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return;
                }
                PropertyInfo property = target.GetType().GetProperty(member, flags);
                if (property != null && property.CanWrite) property.SetValue(target, value, null);
            }
            catch (Exception e)
            {
                RainCyclerPlugin.Log.LogWarning("Setting " + member + " failed: " + e.Message);
            }
        }

        public static Vector3 ReadVelocity(Component motor)
        {
            if (!motor) return Vector3.zero;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            try
            {
                // A field in some game versions, a property in others.
                FieldInfo field = motor.GetType().GetField("velocity", flags);
                if (field != null && field.FieldType == typeof(Vector3)) return (Vector3)field.GetValue(motor);
                PropertyInfo property = motor.GetType().GetProperty("velocity", flags);
                if (property != null && property.PropertyType == typeof(Vector3)) return (Vector3)property.GetValue(motor, null);
            }
            catch (Exception)
            {
            }
            return Vector3.zero;
        }
    }
}
