using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RainCycler
{
    // The "you entered" card: the stage name, its subtitle, its quote, an icon and a name colour.
    // Icon order: a stage rule's buff, then the expansion's own icon, then StarStorm's icon for
    // its stages, then a fixed buff for vanilla or expansion stages, else a buff from the palette
    // picked by the stage's mod prefix.
    internal static class StageInfo
    {
        // --- palettes
        private static readonly Color Pink = C(0.96f, 0.52f, 0.82f);      // DLC1
        private static readonly Color Seekers = C(0.62f, 0.9f, 0.68f);    // DLC2
        private static readonly Color Alloyed = C(0.45f, 0.82f, 0.98f);   // DLC3
        private static readonly Color Lilac = C(0.8f, 0.66f, 0.95f);      // Hallowed / DLC4
        private static readonly Color Red = C(0.9f, 0.38f, 0.32f);        // StarStorm 2, all of it

        // Colour and buff for stages no rule or expansion claims, chosen by the mod prefix.
        private static readonly Entry[] palette =
        {
            new Entry(C(0.40f, 0.50f, 1.00f), "LowHealthOrbSpawnerReady"), // blue
            new Entry(C(0.40f, 0.95f, 0.50f), "ElephantArmorBoost"),       // green
            new Entry(C(0.80f, 0.66f, 0.95f), "HiddenInvincibility"),      // lilac
            new Entry(C(0.72f, 0.90f, 0.40f), "MedkitHeal"),               // olive
            new Entry(C(0.62f, 0.90f, 0.68f), "AcoAttackSpeed"),           // sage
            new Entry(Pink, "LaserTurbineKillCharge"),                     // pink
            new Entry(C(1.00f, 0.84f, 0.20f), "RevitalizeBuff"),           // gold
            new Entry(C(0.93f, 0.40f, 0.34f), "PheromoneExhaustion"),      // crimson
            new Entry(C(0.30f, 1.00f, 0.30f), "EliteDeathAffixOnExpire"),  // green
            new Entry(C(0.25f, 0.35f, 0.85f), "BrotherThroneShield"),      // indigo
            new Entry(C(1.00f, 0.55f, 0.10f), "WarCryBuff")                // orange
        };

        // Vanilla scene names: these get the neutral colour and the fixed icon.
        private static readonly string[] vanilla =
        {
            "blackbeach", "blackbeach2", "golemplains", "golemplains2", "goolake",
            "foggyswamp", "frozenwall", "wispgraveyard", "dampcavesimple",
            "shipgraveyard", "rootjungle", "snowyforest", "ancientloft",
            "sulfurpools", "lakes", "lakesnight", "village", "villagenight",
            "lemuriantemple", "habitat", "habitatfall", "helminthroost", "meridian",
            "moon", "moon2", "bazaar", "arena", "artifactworld", "goldshores",
            "limbo", "mysteryspace", "voidstage", "voidraid", "computationalexchange",
            "splash1", "splash2", "splash3"
        };

        // Name and subtitle for stages whose name token resolves to nothing, keyed by the
        // lowercased scene name.
        private static readonly Dictionary<string, string[]> overrides =
            new Dictionary<string, string[]>
            {
                { "ss2_slatemines", new[] { "Slate Mines", "Abandoned Cavern" } },
            };

        // A buff icon by name, search-with-cache.
        private static readonly Dictionary<string, Sprite> buffIcons = new Dictionary<string, Sprite>();
        private static readonly Dictionary<ExpansionDef, Sprite> expansionIcons = new Dictionary<ExpansionDef, Sprite>();

        // ---------------------------------------------------------------- entry

        private static Color C(float r, float g, float b) { return new Color(r, g, b); }

        private sealed class Rule
        {
            public string Key;      // stage key, matched against the lowercased scene name
            public bool Exact;      // true: equal; false: scene contains Key
            public Color Color;
            public string[] Buffs;  // icon candidates, first match wins
        }

        // ordered: the first rule that matches wins
        private static readonly Rule[] rules =
        {
            new Rule { Key = "bazaar",                    Color = C(0.35f, 0.90f, 0.95f), Buffs = new[] { "TonicBuff" } },
            new Rule { Key = "computationalexchange",     Color = C(0.50f, 0.66f, 1.00f), Buffs = new[] { "BrotherThroneShield" } },
            new Rule { Key = "mysteryspace",              Color = C(0.93f, 1.00f, 1.00f), Buffs = new[] { "PermanentCurse" } },
            new Rule { Key = "ss2_voidshop",              Color = Pink,                   Buffs = new[] { "NoCooldowns" } },
            new Rule { Key = "moon2", Exact = true,       Color = C(0.62f, 0.90f, 1.00f), Buffs = new[] { "BanditSkull" } },
            new Rule { Key = "moon",  Exact = true,       Color = C(0.62f, 0.90f, 1.00f), Buffs = new[] { "BanditSkull" } },
            new Rule { Key = "voidraid",                  Color = Pink,                   Buffs = new[] { "Fruiting" } },
            new Rule { Key = "meridian",                  Color = C(0.53f, 0.66f, 0.42f), Buffs = new[] { "EnergizedCore" } },
            new Rule { Key = "goldshores",                Color = C(1.00f, 0.84f, 0.20f), Buffs = new[] { "AurelioniteBlessing" } },
            new Rule { Key = "artifactworld",             Color = C(0.78f, 0.10f, 0.16f), Buffs = new[] { "TearGasBerserk" } },
            new Rule { Key = "limbo",                     Color = Color.white,            Buffs = new[] { "SneakyBuff" } },
            new Rule { Key = "solutionalhaunt",           Color = C(0.50f, 1.00f, 0.83f), Buffs = new[] { "StimShot" } },
            new Rule { Key = "solusweb",                  Color = C(0.95f, 0.16f, 0.16f), Buffs = new[] { "VoidSurvivorCorruption", "VoidFogStrong" } },
            new Rule { Key = "soulboundthreshold",        Color = Seekers,                Buffs = new[] { "SacrificeRitualMarked" } },
            new Rule { Key = "soulbound threshold",       Color = Seekers,                Buffs = new[] { "SacrificeRitualMarked" } },
            new Rule { Key = "ultima",                    Color = C(0.25f, 0.55f, 0.47f), Buffs = new[] { "ReaperHealthReductionDebuff" } },
            new Rule { Key = "bulwarkshaunt_ghostwave",   Color = C(0.62f, 0.62f, 0.64f), Buffs = new[] { "SprintDamageCooldown" } },
            new Rule { Key = "enemiesreturns_outoftime",  Color = C(0.80f, 0.80f, 0.82f), Buffs = new[] { "LowHealthOrbSpawnerCooldown" } },
            new Rule { Key = "agatevillage",              Color = C(0.72f, 0.90f, 0.40f), Buffs = new[] { "MedkitHeal" } },
        };

        // ---------------------------------------------------------------- capture

        public static float EnteredAt = -1000f;  // unscaledTime of the last scene entry
        public static string Name = "", Subtitle = "", Quote = "";
        public static Sprite Icon;
        public static Color NameColor = new Color(0.9f, 0.9f, 0.94f);
        public static string Category = "";
        public static bool Ready;

        // Icons found are cached per buff name; a miss is searched again next time.
        public static Sprite BuffIcon(string word)
        {
            Sprite cached;
            // A cached Sprite that Unity has since destroyed compares false here, so it is
            // searched for again instead of being returned.
            if (buffIcons.TryGetValue(word, out cached) && cached) { return cached; }
            try
            {
                string wanted = word.ToLowerInvariant();
                // first pass: exact name (with or without the "bd" prefix); second: contains
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int i = 0; i < BuffCatalog.buffCount; i++)
                    {
                        BuffDef buff = BuffCatalog.GetBuffDef((BuffIndex)i);
                        if (!buff || string.IsNullOrEmpty(buff.name)) { continue; }
                        string name = buff.name.ToLowerInvariant();
                        // The exact pass runs over every buff before the contains pass starts.
                        // That keeps a longer name that merely contains the word from beating an
                        // exact match found later in the catalog.
                        bool match = pass == 0 ? name == wanted || name == "bd" + wanted : name.Contains(wanted);
                        if (!match) { continue; }
                        // Some buffs have no loaded iconSprite and only an addressable reference.
                        // Both known field names are tried, and a buff with no icon at all is
                        // skipped so the search can go on.
                        Sprite icon = buff.iconSprite
                            ? buff.iconSprite
                            : FromReference(buff, "iconSpriteReference") ?? FromReference(buff, "iconReference");
                        if (icon)
                        {
                            buffIcons[word] = icon;
                            return icon;
                        }
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        // A rule's colour first, then the expansion's family colour, then neutral grey for
        // vanilla or expansion stages, else the palette colour of the stage's mod prefix.
        private static Color PickColor(string scene, ExpansionDef expansion)
        {
            Rule r = RuleFor(scene);
            if (r != null) { return r.Color; }
            string exp = expansion ? (expansion.name ?? "").ToLowerInvariant() : "";
            if (exp.Contains("dlc1")) { return Pink; }
            if (exp.Contains("dlc2")) { return Seekers; }
            if (exp.Contains("dlc3")) { return Alloyed; }
            if (exp.Contains("hallowed") || exp.Contains("dlc4")) { return Lilac; }
            // StarStorm stages are found by the scene prefix too, so they are coloured even when
            // the SceneDef names no expansion.
            if (scene.StartsWith("ss2_") || exp.Contains("starstorm") || exp.Contains("ss2"))
            {
                return Red;
            }
            // Any non-null expansion lands here, including one whose name matched none of the
            // families above. Scenes starting with "it" and longer than two characters count as
            // vanilla as well.
            if (expansion || Array.IndexOf(vanilla, scene) >= 0 || (scene.StartsWith("it") && scene.Length > 2))
            {
                return new Color(0.86f, 0.86f, 0.9f); // neutral grey
            }
            return ModPalette(scene, exp).Color;
        }

        private static Rule RuleFor(string scene)
        {
            foreach (Rule r in rules)
            {
                // Contains rules match anywhere in the scene name, so a short key can claim
                // unrelated modded scenes. The first match in array order wins.
                if (r.Exact ? scene == r.Key : scene.Contains(r.Key)) { return r; }
            }
            return null;
        }

        private static Sprite FirstBuffIcon(string[] names)
        {
            foreach (string n in names)
            {
                Sprite s = BuffIcon(n);
                if (s) { return s; }
            }
            return null;
        }

        // ---------------------------------------------------------------- capture

        public static void OnSceneEntered()
        {
            // Cleared before the delay, so a card left over from the previous stage is not shown
            // while Fill waits.
            Ready = false;
            EnteredAt = Time.unscaledTime;
            Category = Swapper.IsPeaceful() ? "Semi-arid Environment" : Swapper.IsProud() ? "Cataclysmic Environment" : "";
            if (RainCyclerPlugin.Instance) { RainCyclerPlugin.Instance.StartCoroutine(Fill()); }
        }

        private static IEnumerator Fill()
        {
            // give the scene time to settle before reading its def
            yield return new WaitForSecondsRealtime(1.2f);
            try
            {
                SceneDef def = SceneCatalog.mostRecentSceneDef;
                // yield break is allowed inside this try because the try has only a catch clause
                // and no finally.
                if (!def) { yield break; }

                string scene = (def.cachedName ?? "").ToLowerInvariant();

                // Name: the display token, then an override, then the prettified scene name.
                Name = Localised(def.nameToken);
                Subtitle = Localised(def.subtitleToken);
                string[] custom;
                // Overrides apply only when the token gave no name. Their subtitle fills in only a
                // subtitle that is still empty.
                if (Name.Length == 0 && overrides.TryGetValue(scene, out custom))
                {
                    Name = custom[0];
                    if (Subtitle.Length == 0) { Subtitle = custom[1]; }
                }
                if (Name.Length == 0 && !string.IsNullOrEmpty(def.cachedName))
                {
                    Name = Pretty(def.cachedName);
                }
                // drop a "qualifier:" prefix from the name
                int colon = Name.LastIndexOf(':');
                // LastIndexOf keeps only the text after the final colon, so "A: B: Name" becomes
                // "Name". A name ending in a colon is left empty, and Ready then stays false.
                if (colon >= 0) { Name = Name.Substring(colon + 1).Trim(); }

                Quote = Localised(def.portalSelectionMessageString);

                ExpansionDef expansion = def.requiredExpansion;
                Icon = PickIcon(def, scene, expansion);
                NameColor = PickColor(scene, expansion);
                // Ready is cleared on entry and set only here, so a failed or skipped fill leaves
                // the card hidden.
                Ready = Name.Length > 0;
                RainCyclerPlugin.Log.LogInfo(
                    "Stage info: scene=" + scene + ", token=" + def.nameToken
                    + ", name=" + Name + ", expansion="
                    + (expansion ? expansion.name : "none")
                    + ", icon=" + (Icon ? Icon.name : "none")
                    + ", quote=" + (Quote.Length > 0));
            }
            catch (Exception e)
            {
                RainCyclerPlugin.Log.LogWarning("Stage info failed: " + e.Message);
            }
        }

        // A display string by its token, falling back to English; empty rather than
        // the token itself when neither language has it.
        private static string Localised(string token)
        {
            if (string.IsNullOrEmpty(token)) { return ""; }
            string text = Language.GetString(token);
            // GetString hands back the token itself when it is missing, so equality is the only
            // sign that the current language has no entry.
            if (text == token)
            {
                try
                {
                    text = Language.GetString(token, "en");
                }
                catch (Exception)
                {
                    text = token;
                }
            }
            // A token missing in English as well yields an empty string. That lets the override
            // and Pretty fallbacks in Fill take over.
            return text == token ? "" : text;
        }

        // The scene name with underscores as spaces and the first letter capitalised.
        private static string Pretty(string scene)
        {
            string s = scene.Replace('_', ' ').Trim();
            return s.Length == 0 ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        private static Sprite FromReference(object owner, string member)
        {
            try
            {
                System.Type type = owner.GetType();
                System.Reflection.FieldInfo field = type.GetField(member);
                // Looks for a public field first, then a property of the same name. Anything that
                // is not an AssetReference becomes null.
                AssetReference reference = (field != null ? field.GetValue(owner) : type.GetProperty(member)?.GetValue(owner, null)) as AssetReference;
                if (reference == null || !reference.RuntimeKeyIsValid()) { return null; }
                // An already-loaded asset is used directly, which skips a blocking load.
                if (reference.Asset is Sprite direct) { return direct; }
                try
                {
                    // WaitForCompletion blocks the main thread until the load finishes. A key that
                    // points to a texture rather than a sprite throws here and falls through to
                    // the Texture2D attempt below.
                    Sprite loaded = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey).WaitForCompletion();
                    if (loaded) { return loaded; }
                }
                catch (Exception) { /* icons can still be Texture2D references */ }
                Texture2D texture = Addressables.LoadAssetAsync<Texture2D>(reference.RuntimeKey).WaitForCompletion();
                // Wraps the whole texture in a new sprite with its pivot at the centre.
                return texture ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Sprite IconOf(ExpansionDef e)
        {
            if (!e) { return null; }
            if (e.iconSprite) { return e.iconSprite; }
            // Kept per expansion like buff icons, so each stage entry does not load the reference
            // and build a sprite again; a miss is tried again next time.
            Sprite cached;
            if (!expansionIcons.TryGetValue(e, out cached) || !cached) { cached = expansionIcons[e] = FromReference(e, "iconSpriteReference"); }
            return cached;
        }

        private static Sprite ItemIcon(string item)
        {
            // Returns null on an unknown item name rather than throwing.
            ItemIndex idx = ItemCatalog.FindItemIndex(item);
            if (idx == ItemIndex.None) { return null; }
            try
            {
                PickupDef pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(idx));
                if (pickup != null && pickup.iconSprite) { return pickup.iconSprite; }
            }
            catch (Exception) { /* pickup catalog not ready */ }
            ItemDef def = ItemCatalog.GetItemDef(idx);
            if (!def) { return null; }
            if (def.pickupIconSprite) { return def.pickupIconSprite; }
            Sprite asset = FromReference(def, "pickupIconReference");
            if (asset) { return asset; }
            try
            {
                // The cast gives null for a texture that is not a Texture2D, and the check below
                // then skips it.
                Texture2D tex = def.pickupIconTexture as Texture2D;
                if (tex) { return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)); }
            }
            catch (Exception) { /* addressable texture not loaded */ }
            return null;
        }

        private static Sprite PickIcon(SceneDef def, string scene, ExpansionDef expansion)
        {
            Rule r = RuleFor(scene);
            if (r != null) { Sprite s = FirstBuffIcon(r.Buffs); if (s) { return s; } }
            Sprite byExpansion = IconOf(expansion);
            if (byExpansion) { return byExpansion; }
            if (scene.StartsWith("ss2_"))
            {
                foreach (ExpansionDef ss2 in ExpansionCatalog.expansionDefs)
                {
                    if (!ss2) { continue; }
                    string exp = (ss2.name ?? "").ToLowerInvariant();
                    if (exp.Contains("starstorm") || exp.Contains("ss2"))
                    {
                        Sprite icon = IconOf(ss2);
                        if (icon) { return icon; }
                    }
                }
            }
            // Must match the neutral-grey test in PickColor, so stages that get the grey colour
            // also get the fixed icon.
            if (expansion || Array.IndexOf(vanilla, scene) >= 0 || (scene.StartsWith("it") && scene.Length > 2))
            {
                return BuffIcon("MidasTouchCooldown");
            }
            // An empty expansion name is passed on purpose, so the icon is keyed on the scene
            // prefix only. PickColor passes the expansion name, but an expansion stage already
            // returned the grey colour before reaching the palette.
            return BuffIcon(ModPalette(scene, "").Buff);
        }

        // A stable palette entry keyed on the expansion name, else the scene's mod prefix.
        private static Entry ModPalette(string scene, string expansionName)
        {
            // The prefix is everything before the first underscore. A scene with no underscore
            // hashes whole, so "mymap" and "mymap_b" fall on different entries.
            string mod = expansionName.Length > 0 ? expansionName : scene.Contains("_") ? scene.Substring(0, scene.IndexOf('_')) : scene;
            int hash = 17;
            // Unchecked int arithmetic, so long prefixes wrap around instead of throwing. The
            // result depends only on the characters, so a given prefix gets the same entry every
            // session.
            foreach (char ch in mod) { hash = hash * 31 + ch; }
            // C# % keeps the dividend's sign, so a hash that wrapped negative gives a remainder in
            // -(Length-1)..0; Abs folds it back to a valid index. Example: palette has 11 entries,
            // so a remainder of -4 picks index 4.
            return palette[Mathf.Abs(hash % palette.Length)];
        }

        private sealed class Entry { public Color Color; public string Buff; public Entry(Color color, string buff) { Color = color; Buff = buff; } }
    }
}
