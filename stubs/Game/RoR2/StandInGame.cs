// Stand-in for the game (RoR2): the host's handle on the game - boot, scenes, runs and the
// player's actions. Each call plays the player's or the game's part; the game answers over frames.
using System;
using System.Collections.Generic;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class StandInGame
    {
        // A tap lasts a few frames, as a real key press does.
        private const int SkillPressFrames = 6;
        private const int JumpPressFrames = 15;

        private static bool booted;
        private static HUD hud;
        private static CharacterMaster playerMaster;
        private static GameObject interactable;
        private static GameObject textField;
        // What belongs to the current scene and goes when another one loads.
        private static readonly List<GameObject> stageObjects = new List<GameObject>();

        public static LocalUser User
        {
            get { return LocalUserManager.GetFirstLocalUser(); }
        }

        public static CharacterBody Body
        {
            get { return User != null && User.cachedBody ? User.cachedBody : null; }
        }

        public static HUD Hud
        {
            get { return hud; }
        }

        public static IEnumerable<SimpleDialogBox> Dialogs
        {
            get { return new List<SimpleDialogBox>(SimpleDialogBox.instancesList); }
        }

        // The game's start: content, the application, the local user, the HUD, then the title.
        public static void Boot()
        {
            if (booted)
            {
                return;
            }
            booted = true;
            Content.Build();
            new GameObject("RoR2Application").AddComponent<RoR2Application>();
            LocalUser user = new LocalUser { userProfile = new UserProfile("Player"), inputPlayer = new Rewired.Player() };
            Content.GrantDefaults(user.userProfile);
            LocalUserManager.AddUser(user);
            new GameObject("EventSystem").AddComponent<EventSystem>();
            hud = HudBuilder.Build(Content.Blank);
            SimpleDialogBox.dialogRoot = HudBuilder.ScreenCanvas("DialogCanvas");
            LoadScene("title");
        }

        internal static void TrackStageObject(GameObject go)
        {
            stageObjects.Add(go);
        }

        public static void LoadScene(string name)
        {
            SceneDef def = SceneCatalog.GetSceneDefFromSceneName(name);
            if (!def)
            {
                throw new ArgumentException("no scene named " + name);
            }
            bool stage = def.sceneType != SceneType.Menu;
            if (!stage)
            {
                EndRun();
            }
            ClearStage();
            SceneCatalog.mostRecentSceneDef = def;
            SceneManager.LoadScene(name);
            if (stage && Run.instance)
            {
                SpawnPlayer();
            }
        }

        public static void StartRun(string survivor)
        {
            Survivor s = Content.FindSurvivor(survivor);
            if (s == null)
            {
                throw new ArgumentException("no survivor named " + survivor);
            }
            EndRun();
            Run run = new GameObject("Run").AddComponent<Run>();
            GameObject masterObject = Object.Instantiate(Content.PlayerMasterPrefab);
            masterObject.name = Content.PlayerMasterPrefab.name + "(Clone)";
            playerMaster = masterObject.GetComponent<CharacterMaster>();
            playerMaster.bodyPrefab = s.BodyPrefab;
            playerMaster.playerControlled = true;
            User.cachedMaster = playerMaster;
            run.Begin();
            SceneDef current = SceneCatalog.mostRecentSceneDef;
            if (current && current.sceneType != SceneType.Menu)
            {
                SpawnPlayer();
            }
            else
            {
                LoadScene("golemplains");
            }
        }

        // The old body goes with the old scene; the master and its inventory stay.
        private static void SpawnPlayer()
        {
            playerMaster.DestroyBody();
            CharacterBody body = playerMaster.SpawnBody(Vector3.zero, Quaternion.identity);
            User.cachedBody = body;
            hud.gameObject.SetActive(true);
            hud.targetBodyObject = body.gameObject;
        }

        private static void EndRun()
        {
            if (!Run.instance && !playerMaster)
            {
                return;
            }
            if (playerMaster)
            {
                playerMaster.DestroyBody();
                Object.DestroyImmediate(playerMaster.gameObject);
            }
            playerMaster = null;
            if (Run.instance)
            {
                Object.DestroyImmediate(Run.instance.gameObject);
            }
            LocalUser user = User;
            user.cachedBody = null;
            user.cachedMaster = null;
            hud.targetBodyObject = null;
            hud.gameObject.SetActive(false);
        }

        private static void ClearStage()
        {
            foreach (GameObject go in stageObjects)
            {
                if (!go)
                {
                    continue;
                }
                CharacterMaster master = go.GetComponent<CharacterMaster>();
                if (master)
                {
                    master.DestroyBody();
                }
                Object.DestroyImmediate(go);
            }
            stageObjects.Clear();
            interactable = null;
        }

        private static CharacterBody NeedBody()
        {
            CharacterBody body = Body;
            if (!body)
            {
                throw new InvalidOperationException("there is no body: start a run first");
            }
            return body;
        }

        private static Inventory NeedInventory()
        {
            if (!playerMaster)
            {
                throw new InvalidOperationException("there is no run: start one first");
            }
            return playerMaster.inventory;
        }

        private static ItemIndex NeedItem(string item)
        {
            ItemIndex index = ItemCatalog.FindItemIndex(item);
            if (index == ItemIndex.None)
            {
                throw new ArgumentException("no item named " + item);
            }
            return index;
        }

        private static BuffIndex NeedBuff(string name)
        {
            BuffIndex index = BuffCatalog.FindBuffIndex(name);
            if (index == BuffIndex.None)
            {
                throw new ArgumentException("no buff named " + name);
            }
            return index;
        }

        public static void Give(string item, int n)
        {
            NeedInventory().GiveItem(NeedItem(item), n);
        }

        public static void Take(string item, int n)
        {
            NeedInventory().RemoveItem(NeedItem(item), n);
        }

        public static void Buff(string name, float seconds)
        {
            if (seconds > 0f)
            {
                NeedBody().AddTimedBuff(NeedBuff(name), seconds);
            }
            else
            {
                NeedBody().AddBuff(NeedBuff(name));
            }
        }

        public static void Unbuff(string name)
        {
            NeedBody().ClearBuff(NeedBuff(name));
        }

        public static void Damage(float n)
        {
            NeedBody().healthComponent.TakeDamage(n);
        }

        // "none" empties the equipment slot.
        public static void Equip(string name)
        {
            EquipmentIndex index = EquipmentIndex.None;
            if (!string.Equals(name, "none", StringComparison.OrdinalIgnoreCase))
            {
                index = EquipmentCatalog.FindEquipmentIndex(name);
                if (index == EquipmentIndex.None)
                {
                    throw new ArgumentException("no equipment named " + name);
                }
            }
            NeedInventory().SetEquipmentIndex(index);
        }

        // Presses the slot's skill button; the body's main state fires the skill next frame.
        public static void Use(int slot)
        {
            if (slot < 0 || slot > 3)
            {
                throw new ArgumentOutOfRangeException(nameof(slot), "slots are 0-3");
            }
            NeedBody().inputBank.Press(slot, SkillPressFrames);
        }

        public static void Jump()
        {
            NeedBody().inputBank.Press(4, JumpPressFrames);
        }

        // Something usable just in front of the body, or gone again.
        public static void Target(bool on)
        {
            if (interactable)
            {
                interactable.SetActive(false);
                Object.Destroy(interactable);
                interactable = null;
            }
            if (!on)
            {
                return;
            }
            CharacterBody body = NeedBody();
            interactable = new GameObject("Chest1");
            interactable.AddComponent<GenericInteraction>();
            interactable.transform.position = body.transform.position + body.transform.rotation * new Vector3(0f, 0f, 1.5f);
            stageObjects.Add(interactable);
        }

        // A text field selected (the chat box), or nothing selected.
        public static void Type(bool on)
        {
            if (!textField)
            {
                RectTransform rt = HudBuilder.Ui("ChatInputField", SimpleDialogBox.dialogRoot);
                rt.gameObject.AddComponent<TMPro.TMP_InputField>();
                textField = rt.gameObject;
            }
            EventSystem.current.SetSelectedGameObject(on ? textField : null);
        }

        // The body steps into a cleansing pool, which takes its lunar items.
        public static void Cleanse()
        {
            Inventory inventory = NeedInventory();
            GameObject shrine = new GameObject("ShrineCleanse");
            stageObjects.Add(shrine);
            shrine.AddComponent<ShrineCleanseBehavior>().CleanseInventory(inventory);
        }

        // The lobby with the difficulty chosen and two survivors on display.
        public static void Lobby(string difficulty)
        {
            DifficultyIndex index = ParseDifficulty(difficulty);
            LoadScene("lobby");
            GameObject controller = new GameObject("PreGameController");
            stageObjects.Add(controller);
            controller.AddComponent<PreGameController>().SetDifficulty(index);
            for (int i = 0; i < 2 && i < Content.Survivors.Count; i++)
            {
                GameObject slot = new GameObject("SurvivorMannequinSlot" + i);
                stageObjects.Add(slot);
                slot.transform.position = new Vector3(2f * i, 0f, 0f);
                Transform prefabModel = Content.Survivors[i].BodyPrefab.GetComponent<ModelLocator>().modelTransform;
                GameObject display = Object.Instantiate(prefabModel.gameObject, slot.transform);
                display.name = prefabModel.name + "(Display)";
                slot.AddComponent<SurvivorMannequinSlotController>().mannequinInstanceTransform = display.transform;
            }
        }

        private static DifficultyIndex ParseDifficulty(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "easy":
                case "drizzle":
                    return DifficultyIndex.Easy;
                case "normal":
                case "rainstorm":
                    return DifficultyIndex.Normal;
                case "hard":
                case "monsoon":
                    return DifficultyIndex.Hard;
                default:
                    throw new ArgumentException("no difficulty named " + name);
            }
        }
    }
}
