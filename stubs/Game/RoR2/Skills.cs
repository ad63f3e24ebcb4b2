// Stand-in for the game (RoR2): skills, only what RainCycler and the host call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : Object
    {
        public int skillIndex = -1;
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public string[] keywordTokens = new string[0];
        public int baseMaxStock = 1;
        public float baseRechargeInterval;
    }

    public class SkillFamily : Object
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef
        {
            get { return defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null; }
        }
    }

    public static class SkillCatalog
    {
        private static SkillDef[] defs = new SkillDef[0];

        public static SkillDef GetSkillDef(int skillIndex)
        {
            return skillIndex >= 0 && skillIndex < defs.Length ? defs[skillIndex] : null;
        }

        public static int FindSkillIndexByName(string skillName)
        {
            for (int i = 0; i < defs.Length; i++)
            {
                if (defs[i].skillName == skillName)
                {
                    return i;
                }
            }
            return -1;
        }

        internal static void SetSkillDefs(SkillDef[] all)
        {
            defs = all;
            for (int i = 0; i < all.Length; i++)
            {
                all[i].skillIndex = i;
            }
        }
    }
}

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special,
    }

    // One skill of a body: a base skill (from the loadout) that overrides can replace, the
    // highest priority winning and the latest one among equals.
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Default,
            Loadout,
            Upgrade,
            Replacement,
            Contextual,
            Network,
        }

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public string skillName;
        public SkillFamily skillFamily;
        public bool hideInCharacterSelect;
        public int stock;

        private SkillDef baseSkillDef;
        private SkillDef currentDef;
        private List<SkillOverride> overrides;
        private float rechargeStopwatch;

        public SkillDef skillDef
        {
            get { return currentDef; }
        }

        public int maxStock
        {
            get { return currentDef ? Mathf.Max(1, currentDef.baseMaxStock) : 0; }
        }

        public CharacterBody characterBody
        {
            get { return GetComponent<CharacterBody>(); }
        }

        public Sprite icon
        {
            get { return currentDef ? currentDef.icon : null; }
        }

        public string skillNameToken
        {
            get { return currentDef ? currentDef.skillNameToken : ""; }
        }

        public string skillDescriptionToken
        {
            get { return currentDef ? currentDef.skillDescriptionToken : ""; }
        }

        // Seconds until the next charge comes back; 0 when the stock is full.
        public float cooldownRemaining
        {
            get
            {
                if (!currentDef || stock >= maxStock)
                {
                    return 0f;
                }
                return Mathf.Max(0f, currentDef.baseRechargeInterval - rechargeStopwatch);
            }
        }

        private void Awake()
        {
            // Created here, not by an initializer, so a copy never shares its prefab's list.
            overrides = new List<SkillOverride>();
            if (!baseSkillDef && skillFamily)
            {
                baseSkillDef = skillFamily.defaultSkillDef;
            }
            Refresh();
        }

        public void SetBaseSkill(SkillDef def)
        {
            baseSkillDef = def;
            Refresh();
            // A new base skill starts fully stocked even when it was already the current one.
            stock = maxStock;
            rechargeStopwatch = 0f;
        }

        public void SetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            if (overrides == null)
            {
                overrides = new List<SkillOverride>();
            }
            foreach (SkillOverride o in overrides)
            {
                if (o.source == source && o.skillDef == def && o.priority == priority)
                {
                    return;
                }
            }
            overrides.Add(new SkillOverride { source = source, skillDef = def, priority = priority });
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            if (overrides == null)
            {
                return;
            }
            int removed = overrides.RemoveAll(o => o.source == source && o.skillDef == def && o.priority == priority);
            if (removed > 0)
            {
                Refresh();
            }
        }

        // The game's skill execute method: uses one stock when there is one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ExecuteIfReady()
        {
            if (!currentDef || stock <= 0)
            {
                return false;
            }
            stock--;
            return true;
        }

        private void Update()
        {
            if (!currentDef || stock >= maxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }
            if (currentDef.baseRechargeInterval <= 0f)
            {
                stock = maxStock;
                return;
            }
            // Scaled time: a paused game recharges nothing.
            rechargeStopwatch += Time.deltaTime;
            while (stock < maxStock && rechargeStopwatch >= currentDef.baseRechargeInterval)
            {
                rechargeStopwatch -= currentDef.baseRechargeInterval;
                stock++;
            }
        }

        // The current skill is the last override of the highest priority, else the base skill.
        private void Refresh()
        {
            SkillDef def = baseSkillDef;
            SkillOverridePriority best = SkillOverridePriority.Default;
            bool found = false;
            if (overrides != null)
            {
                foreach (SkillOverride o in overrides)
                {
                    if (!found || o.priority >= best)
                    {
                        found = true;
                        best = o.priority;
                        def = o.skillDef;
                    }
                }
            }
            if (def == currentDef)
            {
                return;
            }
            currentDef = def;
            stock = maxStock;
            rechargeStopwatch = 0f;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill)
            {
                return SkillSlot.None;
            }
            if (skill == primary)
            {
                return SkillSlot.Primary;
            }
            if (skill == secondary)
            {
                return SkillSlot.Secondary;
            }
            if (skill == utility)
            {
                return SkillSlot.Utility;
            }
            return skill == special ? SkillSlot.Special : SkillSlot.None;
        }

        public GenericSkill GetSkill(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }
    }
}
