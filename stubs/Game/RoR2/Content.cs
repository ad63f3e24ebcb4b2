// Stand-in for the game (RoR2): its content, kept small - the buffs, items, equipment, skills,
// survivors, masters, expansions and scenes that RainCycler and the host name.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace RoR2
{
    internal sealed class Survivor
    {
        public string Name;
        public GameObject BodyPrefab;
    }

    internal static class Content
    {
        // Buffs RainCycler names, for its effects and for stage card icons.
        private static readonly string[] buffNames =
        {
            "TearGasBerserk", "TeleportOnLowHealthActive", "KnockUpHitEnemies", "EliteVoid", "KineticArmor",
            "CollectiveShareBuff", "PromoteStygianWhenHurt", "EliteDeathAffixOnExpire", "Ethereal", "Warbanner",
            "Fruiting", "LowHealthOrbSpawnerReady", "ElephantArmorBoost", "HiddenInvincibility", "MedkitHeal",
            "AcoAttackSpeed", "LaserTurbineKillCharge", "RevitalizeBuff", "BrotherThroneShield", "WarCryBuff",
            "TonicBuff", "NoCooldowns", "BanditSkull", "EnergizedCore", "AurelioniteBlessing", "SneakyBuff",
            "StimShot", "VoidSurvivorCorruption", "SacrificeRitualMarked", "Contract",
        };

        private static readonly string[] debuffNames =
        {
            "Fracture", "Blight", "KnockbackFinGuaranteedCritDebuff", "KnockUpHitEnemiesJuggleCount", "Entangle",
            "LunarSecondaryRoot", "NanoBug", "NullifyStack", "TransferDebuffOnHit", "Weak", "ReaperSiphonTarget",
            "HealingDisabled", "PheromoneExhaustion", "PermanentCurse", "VoidFogStrong", "ReaperHealthReductionDebuff",
            "SprintDamageCooldown", "LowHealthOrbSpawnerCooldown", "MidasTouchCooldown", "Brittle",
        };

        private static readonly HashSet<string> stacking = new HashSet<string>
        {
            "Fracture", "Blight", "NullifyStack", "KnockUpHitEnemiesJuggleCount", "LaserTurbineKillCharge", "VoidSurvivorCorruption",
        };

        // Hex Mountain items (a mod's curses).
        private static readonly string[] hexItems =
        {
            "SlipperyGround", "Blindness", "LowerHealing", "ShareItemsWithEnemies", "HexHaunting", "WeakAssHamstring",
            "RoamingItemDisable", "Mimicry", "RandomDebuffOnInteract", "BarrierEnemiesOnKill", "HexCurse",
            "OutOfTPRadius", "IncreasedDifficulty", "HexMountain",
        };

        private static Transform prefabRoot;
        private static readonly Dictionary<string, UnlockableDef> unlockables = new Dictionary<string, UnlockableDef>();
        private static readonly List<SkillDef> skills = new List<SkillDef>();
        internal static readonly List<Survivor> Survivors = new List<Survivor>();
        internal static GameObject PlayerMasterPrefab;

        internal static Sprite Blank(string name)
        {
            Texture2D texture = new Texture2D(64, 64);
            texture.name = name;
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        internal static UnlockableDef Unlockable(string name)
        {
            return name != null ? unlockables[name] : null;
        }

        internal static Survivor FindSurvivor(string name)
        {
            foreach (Survivor s in Survivors)
            {
                if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s.BodyPrefab.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return s;
                }
            }
            return null;
        }

        internal static void Build()
        {
            GameObject holder = new GameObject("StandInPrefabs");
            holder.SetActive(false);
            prefabRoot = holder.transform;

            BuildBuffs();
            BuildItems();
            BuildEquipment();
            foreach (string u in new[] { "Skills.Commando.Slide", "Skills.Commando.ThrowGrenade", "Skills.Croco.Blight",
                "Skills.Croco.ChainableLeap", "Skins.Commando.Alt1", "Skins.Commando.Alt2", "Skins.Croco.Alt1" })
            {
                unlockables[u] = new UnlockableDef { name = u, cachedName = u, nameToken = u };
            }
            BuildSurvivors();
            SkillCatalog.SetSkillDefs(skills.ToArray());
            BuildMasters();
            BuildExpansionsAndScenes();
            PickupCatalog.Build();

            // The effect the fake death plays.
            GameObject effect = Prefab("TentabaubleEffect");
            effect.AddComponent<EffectComponent>().duration = 1f;
            Keywords();
        }

        // What the profile starts with; the rest stays locked.
        internal static void GrantDefaults(UserProfile profile)
        {
            foreach (string u in new[] { "Skills.Commando.Slide", "Skills.Croco.Blight", "Skins.Commando.Alt1", "Skins.Croco.Alt1" })
            {
                profile.GrantUnlockable(unlockables[u]);
            }
        }

        private static GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            // Under an inactive root, so prefabs never wake up or update; their copies do.
            go.transform.SetParent(prefabRoot, false);
            return go;
        }

        private static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static void BuildBuffs()
        {
            List<BuffDef> all = new List<BuffDef>();
            foreach (string n in buffNames)
            {
                all.Add(new BuffDef { name = n, iconSprite = Blank("texBuff" + n + "Icon"), canStack = stacking.Contains(n) });
            }
            foreach (string n in debuffNames)
            {
                all.Add(new BuffDef { name = n, iconSprite = Blank("texBuff" + n + "Icon"), isDebuff = true, canStack = stacking.Contains(n) });
            }
            // Like some of the game's buffs, this one has only an addressable texture for its icon.
            BuffDef tonic = all.Find(b => b.name == "TonicBuff");
            string key = "RoR2/Base/Tonic/texBuffTonicIcon.tif";
            Texture2D texture = new Texture2D(64, 64);
            texture.name = "texBuffTonicIcon";
            // Unity's Addressables has no Register call, and a key there resolves only through
            // built asset catalogs, so this registration exists only in these stubs.
            Addressables.Register(key, texture);
            tonic.iconSprite = null;
            tonic.iconSpriteReference = new AssetReference(key);
            BuffCatalog.SetBuffDefs(all.ToArray());
        }

        private static ItemDef Item(string name, ItemTier tier, string english)
        {
            string token = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            Language.Add(token, english ?? Language.Words(name));
            return new ItemDef { name = name, nameToken = token, tier = tier, pickupIconSprite = Blank("tex" + name + "Icon") };
        }

        private static void BuildItems()
        {
            List<ItemDef> all = new List<ItemDef>
            {
                Item("Syringe", ItemTier.Tier1, "Soldier's Syringe"),
                Item("Hoof", ItemTier.Tier1, "Paul's Goat Hoof"),
                Item("MasterBattery", ItemTier.Boss, "Charged Battery"),
                Item("MasterCore", ItemTier.Boss, "Core"),
                Item("Pearl", ItemTier.Boss, "Pearl"),
                Item("ArtifactKey", ItemTier.NoTier, "Artifact Key"),
                Item("LunarDagger", ItemTier.Lunar, "Shaped Glass"),
                Item("LunarPrimaryReplacement", ItemTier.Lunar, "Visions of Heresy"),
                Item("LunarSecondaryReplacement", ItemTier.Lunar, "Hooks of Heresy"),
                Item("LunarUtilityReplacement", ItemTier.Lunar, "Strides of Heresy"),
                Item("LunarSpecialReplacement", ItemTier.Lunar, "Essence of Heresy"),
            };
            foreach (string n in hexItems)
            {
                all.Add(Item(n, ItemTier.NoTier, null));
            }
            ItemCatalog.SetItemDefs(all.ToArray());
        }

        private static void BuildEquipment()
        {
            string[,] table =
            {
                { "GummyClone", "Goobo Jr." },
                { "EliteHauntedEquipment", "Spectral Circlet" },
                { "Fruit", "Foreign Fruit" },
                { "CommandMissile", "Disposable Missile Launcher" },
                { "BFG", "Preon Accumulator" },
            };
            List<EquipmentDef> all = new List<EquipmentDef>();
            for (int i = 0; i < table.GetLength(0); i++)
            {
                string token = "EQUIPMENT_" + table[i, 0].ToUpperInvariant() + "_NAME";
                Language.Add(token, table[i, 1]);
                all.Add(new EquipmentDef { name = table[i, 0], nameToken = token, pickupIconSprite = Blank("tex" + table[i, 0] + "Icon") });
            }
            EquipmentCatalog.SetEquipmentDefs(all.ToArray());
        }

        private static SkillDef Skill(string skillName, string token, string english, string description, int stock, float recharge, params string[] keywords)
        {
            Language.Add(token + "_NAME", english);
            Language.Add(token + "_DESCRIPTION", description);
            SkillDef def = new SkillDef
            {
                name = skillName,
                skillName = skillName,
                skillNameToken = token + "_NAME",
                skillDescriptionToken = token + "_DESCRIPTION",
                icon = Blank("tex" + skillName + "Icon"),
                keywordTokens = keywords,
                baseMaxStock = stock,
                baseRechargeInterval = recharge,
            };
            skills.Add(def);
            return def;
        }

        // A family of variants; an entry may be a SkillDef or a (SkillDef, unlockable name) pair.
        private static SkillFamily Family(string name, params object[] entries)
        {
            List<SkillFamily.Variant> variants = new List<SkillFamily.Variant>();
            foreach (object e in entries)
            {
                if (e is SkillDef def)
                {
                    variants.Add(new SkillFamily.Variant { skillDef = def });
                }
                else
                {
                    (SkillDef d, string unlock) = ((SkillDef, string))e;
                    variants.Add(new SkillFamily.Variant { skillDef = d, unlockableDef = Unlockable(unlock) });
                }
            }
            return new SkillFamily { name = name, variants = variants.ToArray() };
        }

        private static SkinDef Skin(string name, string token, string english, string unlock)
        {
            Language.Add(token, english);
            return new SkinDef { name = name, nameToken = token, icon = Blank("tex" + name + "Icon"), unlockableDef = Unlockable(unlock) };
        }

        private static void Keywords()
        {
            Language.Add("KEYWORD_AGILE", "Agile: the skill can be used while sprinting.");
            Language.Add("KEYWORD_STUNNING", "Stunning: interrupts enemies and stops them for a moment.");
            Language.Add("KEYWORD_POISON", "Poisonous: deals damage equal to 10% of the enemy's health over time.");
            Language.Add("KEYWORD_BLIGHT", "Blight: deals 60% damage per second for 5 seconds; stacks.");
            Language.Add("KEYWORD_RUIN", "Ruin: each stack of Ruin adds 10% damage to the Ruin detonation.");
            Language.Add("KEYWORD_ROOT", "Root: the target cannot move.");
            Language.Add("KEYWORD_REGENERATIVE", "Regenerative: heals over time.");
        }

        private static void BuildSurvivors()
        {
            // The Heresy skills come first: the Heretic owns them, anyone can get them from items.
            SkillDef gaze = Skill("LunarPrimaryReplacement", "SKILL_LUNAR_PRIMARY_REPLACEMENT", "Hungering Gaze",
                "Fire a flurry of tracking shards that detonate after a delay. Hold up to 12.", 12, 0.5f);
            SkillDef maelstrom = Skill("LunarSecondaryReplacement", "SKILL_LUNAR_SECONDARY_REPLACEMENT", "Slicing Maelstrom",
                "Charge up a projectile that roots enemies and explodes after a delay.", 1, 5f, "KEYWORD_ROOT");
            SkillDef shadowfade = Skill("LunarUtilityReplacement", "SKILL_LUNAR_UTILITY_REPLACEMENT", "Shadowfade",
                "Fade away, becoming intangible and healing for 18% of your maximum health.", 1, 8f);
            SkillDef ruin = Skill("LunarSpecialReplacement", "SKILL_LUNAR_SPECIAL_REPLACEMENT", "Ruin",
                "Activating your Secondary skill also detonates all Ruin stacks.", 1, 8f, "KEYWORD_RUIN");

            // Commando: every slot has choices; Frag Grenade and the Marine skin stay locked.
            Survivor commando = new Survivor { Name = "Commando" };
            commando.BodyPrefab = Body("CommandoBody", "COMMANDO_BODY_NAME", "Commando", new Color(0.93f, 0.64f, 0.25f), 110f, "mdlCommando",
                new[]
                {
                    Skin("skinCommandoDefault", "SKIN_COMMANDO_DEFAULT", "Default", null),
                    Skin("skinCommandoAlt1", "SKIN_COMMANDO_ALT1", "Hornet", "Skins.Commando.Alt1"),
                    Skin("skinCommandoAlt2", "SKIN_COMMANDO_ALT2", "Marine", "Skins.Commando.Alt2"),
                });
            SkillSlots(commando.BodyPrefab,
                Family("CommandoPrimaryFamily",
                    Skill("FirePistol", "COMMANDO_PRIMARY", "Double Tap", "Rapidly shoot an enemy for 100% damage.", 1, 0f),
                    Skill("FireSteady", "COMMANDO_PRIMARY_ALT", "Steady Shot", "Take aim and shoot once for 250% damage.", 1, 0.5f)),
                Family("CommandoSecondaryFamily",
                    Skill("FireFMJ", "COMMANDO_SECONDARY", "Phase Round", "Fire a piercing bullet for 300% damage.", 1, 3f),
                    Skill("FireShotgunBlast", "COMMANDO_SECONDARY_ALT", "Phase Blast", "Fire two close-range blasts for 8x200% damage.", 1, 3f)),
                Family("CommandoUtilityFamily",
                    Skill("Roll", "COMMANDO_UTILITY", "Tactical Dive", "Roll a short distance.", 1, 4f),
                    (Skill("Slide", "COMMANDO_UTILITY_ALT", "Tactical Slide", "Slide on the ground for a short distance.", 1, 4f, "KEYWORD_AGILE"), "Skills.Commando.Slide")),
                Family("CommandoSpecialFamily",
                    Skill("Barrage", "COMMANDO_SPECIAL", "Suppressive Fire", "Fire rapidly, stunning and hitting nearby enemies.", 1, 9f, "KEYWORD_STUNNING"),
                    (Skill("ThrowGrenade", "COMMANDO_SPECIAL_ALT", "Frag Grenade", "Throw a grenade that explodes for 700% damage. Hold up to 2.", 2, 5f), "Skills.Commando.ThrowGrenade")));
            Survivors.Add(commando);

            // Acrid: a passive of its own and a passive row (a skill in no slot).
            Survivor acrid = new Survivor { Name = "Acrid" };
            acrid.BodyPrefab = Body("CrocoBody", "CROCO_BODY_NAME", "Acrid", new Color(0.55f, 0.85f, 0.3f), 160f, "mdlCroco",
                new[]
                {
                    Skin("skinCrocoDefault", "SKIN_CROCO_DEFAULT", "Default", null),
                    Skin("skinCrocoAlt1", "SKIN_CROCO_ALT1", "Albino", "Skins.Croco.Alt1"),
                });
            Language.Add("CROCO_PASSIVE_NAME", "Regenerative");
            Language.Add("CROCO_PASSIVE_DESCRIPTION", "Heal 10% of your health over time after hitting a poisoned enemy.");
            acrid.BodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "CROCO_PASSIVE_NAME",
                skillDescriptionToken = "CROCO_PASSIVE_DESCRIPTION",
                keywordToken = "KEYWORD_REGENERATIVE",
                icon = Blank("texCrocoPassiveIcon"),
            };
            SkillSlots(acrid.BodyPrefab,
                Family("CrocoPrimaryFamily",
                    Skill("CrocoSlash", "CROCO_PRIMARY", "Vicious Wounds", "Maul an enemy for 200% damage.", 1, 0f)),
                Family("CrocoSecondaryFamily",
                    Skill("CrocoSpit", "CROCO_SECONDARY", "Neurotoxin", "Spit toxic bile for 240% damage.", 1, 2f, "KEYWORD_POISON"),
                    Skill("CrocoBite", "CROCO_SECONDARY_ALT", "Ravenous Bite", "Bite an enemy for 310% damage.", 1, 2f)),
                Family("CrocoUtilityFamily",
                    Skill("CrocoLeap", "CROCO_UTILITY", "Caustic Leap", "Leap in the air, dealing 320% damage on landing.", 1, 6f),
                    (Skill("CrocoChainableLeap", "CROCO_UTILITY_ALT", "Frenzied Leap", "Leap in the air; kills reduce the cooldown.", 1, 6f), "Skills.Croco.ChainableLeap")),
                Family("CrocoSpecialFamily",
                    Skill("CrocoDisease", "CROCO_SPECIAL", "Epidemic", "Release a deadly disease that spreads between enemies.", 1, 10f)));
            GenericSkill row = acrid.BodyPrefab.AddComponent<GenericSkill>();
            row.skillName = "passive";
            row.skillFamily = Family("CrocoPassiveFamily",
                Skill("CrocoPassivePoison", "CROCO_PASSIVE_POISON", "Poison", "Certain attacks poison enemies.", 1, 0f, "KEYWORD_POISON"),
                (Skill("CrocoPassiveBlight", "CROCO_PASSIVE_BLIGHT", "Blight", "Certain attacks blight enemies.", 1, 0f, "KEYWORD_BLIGHT"), "Skills.Croco.Blight"));
            Survivors.Add(acrid);

            // The Heretic: the four Heresy skills are its own.
            Survivor heretic = new Survivor { Name = "Heretic" };
            heretic.BodyPrefab = Body("HereticBody", "HERETIC_BODY_NAME", "Heretic", new Color(0.45f, 0.35f, 0.78f), 440f, "mdlHeretic",
                new[] { Skin("skinHereticDefault", "SKIN_HERETIC_DEFAULT", "Default", null) });
            SkillSlots(heretic.BodyPrefab,
                Family("HereticPrimaryFamily", gaze),
                Family("HereticSecondaryFamily", maelstrom),
                Family("HereticUtilityFamily", shadowfade),
                Family("HereticSpecialFamily", ruin));
            Survivors.Add(heretic);
        }

        private static void SkillSlots(GameObject body, SkillFamily primary, SkillFamily secondary, SkillFamily utility, SkillFamily special)
        {
            SkillLocator locator = body.GetComponent<SkillLocator>();
            SkillFamily[] families = { primary, secondary, utility, special };
            string[] names = { "Primary", "Secondary", "Utility", "Special" };
            GenericSkill[] slots = new GenericSkill[4];
            for (int i = 0; i < 4; i++)
            {
                slots[i] = body.AddComponent<GenericSkill>();
                slots[i].skillName = names[i];
                slots[i].skillFamily = families[i];
            }
            locator.primary = slots[0];
            locator.secondary = slots[1];
            locator.utility = slots[2];
            locator.special = slots[3];
        }

        // A body prefab with every part a player body has, and a model with a few loose bones.
        private static GameObject Body(string name, string token, string english, Color color, float health, string modelName, SkinDef[] skins)
        {
            Language.Add(token, english);
            GameObject body = Prefab(name);
            CharacterBody cb = body.AddComponent<CharacterBody>();
            cb.baseNameToken = token;
            cb.bodyColor = color;
            body.AddComponent<TeamComponent>();
            body.AddComponent<HealthComponent>().fullHealth = health;
            body.AddComponent<InputBankTest>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<EquipmentSlot>();
            body.AddComponent<InteractionDriver>();
            body.AddComponent<SkillLocator>();
            EntityStateMachine bodyMachine = body.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.mainStateType = typeof(GenericCharacterMain);
            EntityStateMachine weaponMachine = body.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.mainStateType = typeof(Idle);
            body.AddComponent<ModelLocator>().modelTransform = Model(body.transform, modelName, skins);
            return body;
        }

        internal static Transform Model(Transform parent, string modelName, SkinDef[] skins)
        {
            GameObject modelBase = Child(parent, "ModelBase", Vector3.zero);
            GameObject model = Child(modelBase.transform, modelName, Vector3.zero);
            model.AddComponent<Animator>();
            GameObject armature = Child(model.transform, "Armature", Vector3.zero);
            GameObject root = Child(armature.transform, "ROOT", Vector3.zero);
            GameObject pelvis = Child(root.transform, "base", new Vector3(0f, 1f, 0f));
            GameObject stomach = Child(pelvis.transform, "stomach", new Vector3(0f, 0.3f, 0f));
            GameObject chest = Child(stomach.transform, "chest", new Vector3(0f, 0.3f, 0f));
            GameObject head = Child(chest.transform, "head", new Vector3(0f, 0.35f, 0f));
            GameObject thighL = Child(pelvis.transform, "thigh.l", new Vector3(-0.15f, -0.1f, 0f));
            GameObject thighR = Child(pelvis.transform, "thigh.r", new Vector3(0.15f, -0.1f, 0f));
            // Animated bones: kinematic, colliders off until a ragdoll takes them.
            foreach (GameObject bone in new[] { pelvis, chest, head, thighL, thighR })
            {
                bone.AddComponent<Rigidbody>().isKinematic = true;
                // In Unity, Collider is abstract, so AddComponent cannot add it and gives null
                // with an error; this line depends on the engine classes here accepting it.
                bone.AddComponent<Collider>().enabled = false;
            }
            GameObject mesh = Child(model.transform, modelName.Replace("mdl", "") + "Mesh", Vector3.zero);
            mesh.AddComponent<SkinnedMeshRenderer>().rootBone = pelvis.transform;
            ChildLocator locator = model.AddComponent<ChildLocator>();
            locator.names = new[] { "Base", "Chest", "Head" };
            locator.transforms = new[] { pelvis.transform, chest.transform, head.transform };
            ModelSkinController skinController = model.AddComponent<ModelSkinController>();
            skinController.skins = skins;
            skinController.currentSkinIndex = skins.Length > 0 ? 0 : -1;
            return model.transform;
        }

        private static void BuildMasters()
        {
            PlayerMasterPrefab = Prefab("PlayerMaster");
            PlayerMasterPrefab.AddComponent<CharacterMaster>().teamIndex = TeamIndex.Player;
            PlayerMasterPrefab.AddComponent<Inventory>();

            // The Healing Core of the earth elites.
            GameObject healerBody = Prefab("AffixEarthHealerBody");
            Language.Add("AFFIXEARTHHEALER_BODY_NAME", "Healing Core");
            CharacterBody cb = healerBody.AddComponent<CharacterBody>();
            cb.baseNameToken = "AFFIXEARTHHEALER_BODY_NAME";
            cb.bodyColor = new Color(0.4f, 0.9f, 0.45f);
            cb.radius = 0.5f;
            healerBody.AddComponent<TeamComponent>();
            healerBody.AddComponent<HealthComponent>().fullHealth = 200f;
            healerBody.AddComponent<ModelLocator>().modelTransform = Model(healerBody.transform, "mdlAffixEarthHealer", new SkinDef[0]);
            GameObject healerMaster = Prefab("AffixEarthHealerMaster");
            CharacterMaster master = healerMaster.AddComponent<CharacterMaster>();
            master.bodyPrefab = healerBody;
            master.teamIndex = TeamIndex.Monster;
            healerMaster.AddComponent<Inventory>();

            MasterCatalog.SetMasterPrefabs(new[] { PlayerMasterPrefab.GetComponent<CharacterMaster>(), master });
        }

        private static SceneDef Scene(string name, SceneType type, string title, string subtitle, string quote, ExpansionDef expansion = null)
        {
            string prefix = "MAP_" + name.ToUpperInvariant();
            if (title != null)
            {
                Language.Add(prefix + "_TITLE", title);
            }
            if (subtitle != null)
            {
                Language.Add(prefix + "_SUBTITLE", subtitle);
            }
            if (quote != null)
            {
                Language.Add(prefix + "_SEER", quote);
            }
            return new SceneDef
            {
                name = name,
                cachedName = name,
                sceneType = type,
                nameToken = prefix + "_TITLE",
                subtitleToken = prefix + "_SUBTITLE",
                portalSelectionMessageString = type == SceneType.Menu ? "" : prefix + "_SEER",
                requiredExpansion = expansion,
            };
        }

        private static void BuildExpansionsAndScenes()
        {
            Language.Add("DLC1_NAME", "Survivors of the Void");
            ExpansionDef dlc1 = new ExpansionDef { name = "DLC1", nameToken = "DLC1_NAME", iconSprite = Blank("texDLC1Icon") };
            // A mod's expansion whose icon is only an addressable reference.
            Language.Add("SS2_EXPANSION_NAME", "Starstorm 2");
            string key = "Starstorm2/texStarstorm2Icon.png";
            Addressables.Register(key, Blank("texStarstorm2Icon"));
            ExpansionDef starstorm = new ExpansionDef { name = "Starstorm2", nameToken = "SS2_EXPANSION_NAME", iconSpriteReference = new AssetReference(key) };
            ExpansionCatalog.SetExpansionDefs(new[] { dlc1, starstorm });

            SceneDef slateMines = Scene("ss2_slatemines", SceneType.Stage, null, null, "You dream of dark tunnels and grey stone.");
            SceneCatalog.SetSceneDefs(new[]
            {
                Scene("title", SceneType.Menu, "Title", null, null),
                Scene("lobby", SceneType.Menu, "Lobby", null, null),
                Scene("golemplains", SceneType.Stage, "Titanic Plains", "Ancient Ruins", "You dream of open plains and stone giants."),
                Scene("bazaar", SceneType.Intermission, "Bazaar Between Time", "Hidden Realm", "You dream of a shop outside of time."),
                Scene("moon2", SceneType.Stage, "Commencement", "Moon of Petrichor V", "You dream of the moon, and of the one who waits there."),
                Scene("sulfurpools", SceneType.Stage, "Sulfur Pools", "Boiling Springs", "You dream of bubbling yellow pools.", dlc1),
                // A modded stage whose name tokens were never added to the language.
                slateMines,
                Scene("mymod_canyon", SceneType.Stage, "Crimson Canyon", "Dry Riverbed", "You dream of red cliffs and a dry river."),
            });
        }
    }
}
