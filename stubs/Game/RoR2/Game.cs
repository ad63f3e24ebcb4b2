// Stand-in for the game (RoR2): the run, users, lobby and the game's services, only what RainCycler and the host call.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;

        private float startTime;

        private void Awake()
        {
            instance = this;
            startTime = Time.time;
        }

        // Raised by whoever starts the run, before its first stage loads.
        internal void Begin()
        {
            onRunStartGlobal?.Invoke(this);
        }

        // Seconds of game time since the run began; a pause stops it.
        public float GetRunStopwatch()
        {
            return Time.time - startTime;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    public class UserProfile
    {
        private readonly HashSet<string> unlocked = new HashSet<string>();
        public string name;

        public UserProfile(string name)
        {
            this.name = name;
        }

        // Content with no unlockable is always available.
        public bool HasUnlockable(UnlockableDef unlockableDef)
        {
            return !unlockableDef || unlocked.Contains(unlockableDef.cachedName);
        }

        public void GrantUnlockable(UnlockableDef unlockableDef)
        {
            if (unlockableDef)
            {
                unlocked.Add(unlockableDef.cachedName);
            }
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public Rewired.Player inputPlayer;
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser()
        {
            return users.Count > 0 ? users[0] : null;
        }

        internal static void AddUser(LocalUser user)
        {
            users.Add(user);
        }
    }

    public class RuleBook
    {
        private DifficultyIndex difficulty = DifficultyIndex.Normal;

        public DifficultyIndex FindDifficulty()
        {
            return difficulty;
        }

        internal void SetDifficulty(DifficultyIndex index)
        {
            difficulty = index;
        }
    }

    // The lobby's controller; lives while the lobby is open.
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        private RuleBook ruleBook;

        public RuleBook readOnlyRuleBook
        {
            get { return ruleBook; }
        }

        private void Awake()
        {
            ruleBook = new RuleBook();
            instance = this;
        }

        internal void SetDifficulty(DifficultyIndex index)
        {
            ruleBook.SetDifficulty(index);
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    // One place of the lobby's lineup, holding the chosen survivor's display model.
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public Transform mannequinInstanceTransform;
    }

    public static class Util
    {
        private static uint lastId;

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString))
            {
                return 0;
            }
            // No sound plays and gameObject is ignored, and the returned id only counts calls from
            // 1 upward; the game instead posts the event to the sound engine on that object and
            // returns its playing id.
            StandIn.Print("sound: " + soundString);
            return ++lastId;
        }
    }

    public static class Chat
    {
        public static void AddMessage(string message)
        {
            // The message is only printed; the game adds it to the chat log shown in the chat box.
            StandIn.Print("chat: " + message);
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    // An effect instance that goes away by itself after its duration.
    public class EffectComponent : MonoBehaviour
    {
        public float duration = 2f;
        private float age;

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= duration)
            {
                Object.Destroy(gameObject);
            }
        }
    }

    public static class EffectManager
    {
        /// <summary>
        /// The transmit flag is ignored and the effect spawns only locally; in the game, a true
        /// value also sends the effect to the other clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab)
            {
                return;
            }
            StandIn.Print("effect: " + effectPrefab.name);
            GameObject go = Object.Instantiate(effectPrefab);
            if (effectData != null)
            {
                go.transform.position = effectData.origin;
                go.transform.rotation = effectData.rotation;
                go.transform.localScale = Vector3.one * effectData.scale;
            }
        }
    }

    // The cleansing pool: takes every lunar item and gives a pearl for each.
    public class ShrineCleanseBehavior : MonoBehaviour
    {
        public int CleanseInventory(Inventory inventory)
        {
            if (!inventory)
            {
                return 0;
            }
            int taken = 0;
            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                if (item.tier != ItemTier.Lunar)
                {
                    continue;
                }
                int count = inventory.GetItemCount(item.itemIndex);
                if (count > 0)
                {
                    inventory.RemoveItem(item.itemIndex, count);
                    taken += count;
                }
            }
            ItemIndex pearl = ItemCatalog.FindItemIndex("Pearl");
            if (taken > 0 && pearl != ItemIndex.None)
            {
                inventory.GiveItem(pearl, taken);
            }
            return taken;
        }
    }
}
