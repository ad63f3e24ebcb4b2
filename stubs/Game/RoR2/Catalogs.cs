// Stand-in for the game (RoR2): the catalogs and definitions, only what RainCycler and the host call.
using System.Collections.Generic;
using System.Text;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum BuffIndex
    {
        None = -1,
    }

    public enum ItemIndex
    {
        None = -1,
    }

    public enum EquipmentIndex
    {
        None = -1,
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier,
    }

    public enum TeamIndex
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Lunar,
        Void,
    }

    public enum DifficultyIndex
    {
        Invalid = -1,
        Easy,
        Normal,
        Hard,
    }

    public class BuffDef : Object
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Sprite iconSprite;
        // Some buffs carry only an addressable reference to their icon, as in the game.
        public AssetReference iconSpriteReference;
        public bool isDebuff;
        public bool canStack;
    }

    public class ItemDef : Object
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken;
        public ItemTier tier;
        public Sprite pickupIconSprite;
        public Texture pickupIconTexture;
    }

    public class EquipmentDef : Object
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
        public Sprite pickupIconSprite;
    }

    public class UnlockableDef : Object
    {
        public string cachedName;
        public string nameToken;
    }

    public static class BuffCatalog
    {
        private static BuffDef[] defs = new BuffDef[0];
        private static readonly Dictionary<string, BuffIndex> byName = new Dictionary<string, BuffIndex>();

        public static int buffCount
        {
            get { return defs.Length; }
        }

        public static BuffDef GetBuffDef(BuffIndex index)
        {
            return index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        }

        public static BuffIndex FindBuffIndex(string name)
        {
            BuffIndex index;
            return name != null && byName.TryGetValue(name, out index) ? index : BuffIndex.None;
        }

        internal static void SetBuffDefs(BuffDef[] all)
        {
            defs = all;
            byName.Clear();
            for (int i = 0; i < all.Length; i++)
            {
                all[i].buffIndex = (BuffIndex)i;
                byName[all[i].name] = (BuffIndex)i;
            }
        }
    }

    public static class ItemCatalog
    {
        private static ItemDef[] defs = new ItemDef[0];
        private static readonly Dictionary<string, ItemIndex> byName = new Dictionary<string, ItemIndex>();

        public static int itemCount
        {
            get { return defs.Length; }
        }

        public static IEnumerable<ItemDef> allItemDefs
        {
            get { return defs; }
        }

        public static ItemDef GetItemDef(ItemIndex index)
        {
            return index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        }

        public static ItemIndex FindItemIndex(string name)
        {
            ItemIndex index;
            return name != null && byName.TryGetValue(name, out index) ? index : ItemIndex.None;
        }

        internal static void SetItemDefs(ItemDef[] all)
        {
            defs = all;
            byName.Clear();
            for (int i = 0; i < all.Length; i++)
            {
                all[i].itemIndex = (ItemIndex)i;
                byName[all[i].name] = (ItemIndex)i;
            }
        }
    }

    public static class EquipmentCatalog
    {
        private static EquipmentDef[] defs = new EquipmentDef[0];
        private static readonly Dictionary<string, EquipmentIndex> byName = new Dictionary<string, EquipmentIndex>();

        public static int equipmentCount
        {
            get { return defs.Length; }
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex index)
        {
            return index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        }

        public static EquipmentIndex FindEquipmentIndex(string name)
        {
            EquipmentIndex index;
            return name != null && byName.TryGetValue(name, out index) ? index : EquipmentIndex.None;
        }

        internal static void SetEquipmentDefs(EquipmentDef[] all)
        {
            defs = all;
            byName.Clear();
            for (int i = 0; i < all.Length; i++)
            {
                all[i].equipmentIndex = (EquipmentIndex)i;
                byName[all[i].name] = (EquipmentIndex)i;
            }
        }
    }

    public struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
        public Sprite iconSprite;
    }

    // Pickups are the items followed by the equipment, built from those catalogs.
    public static class PickupCatalog
    {
        private static PickupDef[] defs = new PickupDef[0];

        public static PickupIndex FindPickupIndex(ItemIndex index)
        {
            return index >= 0 && (int)index < ItemCatalog.itemCount ? new PickupIndex((int)index) : PickupIndex.none;
        }

        public static PickupDef GetPickupDef(PickupIndex index)
        {
            return index.value >= 0 && index.value < defs.Length ? defs[index.value] : null;
        }

        internal static void Build()
        {
            List<PickupDef> all = new List<PickupDef>();
            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                all.Add(new PickupDef { pickupIndex = new PickupIndex(all.Count), itemIndex = item.itemIndex, nameToken = item.nameToken, iconSprite = item.pickupIconSprite });
            }
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                EquipmentDef e = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                all.Add(new PickupDef { pickupIndex = new PickupIndex(all.Count), equipmentIndex = e.equipmentIndex, nameToken = e.nameToken, iconSprite = e.pickupIconSprite });
            }
            defs = all.ToArray();
        }
    }

    public enum SceneType
    {
        Menu,
        Stage,
        Intermission,
    }

    public class SceneDef : Object
    {
        public string cachedName;
        public SceneType sceneType;
        public string nameToken;
        public string subtitleToken;
        // The Seer's quote for this destination (a token, as in the game).
        public string portalSelectionMessageString;
        public ExpansionDef requiredExpansion;
    }

    public static class SceneCatalog
    {
        private static SceneDef[] defs = new SceneDef[0];

        public static SceneDef mostRecentSceneDef { get; internal set; }

        public static SceneDef GetSceneDefFromSceneName(string name)
        {
            foreach (SceneDef def in defs)
            {
                if (def.cachedName == name)
                {
                    return def;
                }
            }
            return null;
        }

        internal static void SetSceneDefs(SceneDef[] all)
        {
            defs = all;
        }
    }

    public static class MasterCatalog
    {
        private static CharacterMaster[] masters = new CharacterMaster[0];

        // The master prefabs.
        public static IEnumerable<CharacterMaster> allMasters
        {
            get { return masters; }
        }

        public static GameObject FindMasterPrefab(string name)
        {
            foreach (CharacterMaster m in masters)
            {
                if (m && m.gameObject.name == name)
                {
                    return m.gameObject;
                }
            }
            return null;
        }

        internal static void SetMasterPrefabs(CharacterMaster[] all)
        {
            masters = all;
        }
    }

    // English only: a token missing from the table is shown as the token itself.
    public static class Language
    {
        private static readonly Dictionary<string, string> english = new Dictionary<string, string>();

        public static string currentLanguageName
        {
            // This stub always reports "en", so every lookup through the one-argument GetString
            // uses the English table; the game instead reports the language the player has
            // selected.
            get { return "en"; }
        }

        public static string GetString(string token)
        {
            return GetString(token, currentLanguageName);
        }

        public static string GetString(string token, string language)
        {
            string text;
            if (token != null && language == "en" && english.TryGetValue(token, out text))
            {
                return text;
            }
            return token;
        }

        internal static void Add(string token, string text)
        {
            english[token] = text;
        }

        // "SlipperyGround" -> "Slippery Ground", for content that has no hand-written name.
        internal static string Words(string name)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                {
                    s.Append(' ');
                }
                s.Append(name[i]);
            }
            return s.ToString();
        }
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : Object
    {
        public string nameToken;
        public Sprite iconSprite;
        // Modded expansions may give only an addressable reference to their icon.
        public AssetReference iconSpriteReference;
    }

    public static class ExpansionCatalog
    {
        private static ExpansionDef[] defs = new ExpansionDef[0];

        public static IReadOnlyList<ExpansionDef> expansionDefs
        {
            get { return defs; }
        }

        internal static void SetExpansionDefs(ExpansionDef[] all)
        {
            defs = all;
        }
    }
}

namespace RoR2.Navigation
{
    // The namespace only has to exist for the plug-in's usings.
    internal static class NamespaceMarker
    {
    }
}
