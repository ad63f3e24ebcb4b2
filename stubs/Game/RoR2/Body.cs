// Stand-in for the game (RoR2): bodies, masters and their parts, only what RainCycler and the host call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        private struct TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
        }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        // The four Heresy items and the skills they put over a slot, by shared name.
        private static readonly string[] heresy =
        {
            "LunarPrimaryReplacement", "LunarSecondaryReplacement", "LunarUtilityReplacement", "LunarSpecialReplacement",
        };

        public string baseNameToken;
        public Color bodyColor = Color.white;
        public float radius = 1f;

        private CharacterMaster owner;
        private int[] buffs;
        private List<TimedBuff> timedBuffs;
        private Inventory listened;

        public CharacterMaster master
        {
            get { return owner; }
        }

        public Inventory inventory
        {
            get { return owner ? owner.inventory : null; }
        }

        public ModelLocator modelLocator
        {
            get { return GetComponent<ModelLocator>(); }
        }

        public HealthComponent healthComponent
        {
            get { return GetComponent<HealthComponent>(); }
        }

        public InputBankTest inputBank
        {
            get { return GetComponent<InputBankTest>(); }
        }

        public EquipmentSlot equipmentSlot
        {
            get { return GetComponent<EquipmentSlot>(); }
        }

        public TeamComponent teamComponent
        {
            get { return GetComponent<TeamComponent>(); }
        }

        public SkillLocator skillLocator
        {
            get { return GetComponent<SkillLocator>(); }
        }

        public bool isPlayerControlled
        {
            get { return owner && owner.playerControlled; }
        }

        // The host is the server, which has authority over every body; a client only over its own.
        public bool hasEffectiveAuthority
        {
            get { return NetworkServer.active || isPlayerControlled; }
        }

        /// <summary>
        /// The body's position raised by its radius. The game's corePosition is the position of the
        /// body's core transform, or the body's own position when it has none.
        /// </summary>
        public Vector3 corePosition
        {
            get { return transform.position + Vector3.up * radius; }
        }

        internal void SetMaster(CharacterMaster master)
        {
            owner = master;
        }

        private void Awake()
        {
            buffs = new int[BuffCatalog.buffCount];
            timedBuffs = new List<TimedBuff>();
        }

        private void Start()
        {
            instancesList.Add(this);
            listened = inventory;
            if (listened)
            {
                listened.onInventoryChanged += OnInventoryChanged;
            }
            // The master's inventory is already filled when the body of a later stage starts.
            OnInventoryChanged();
            onBodyStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            instancesList.Remove(this);
            if (listened)
            {
                listened.onInventoryChanged -= OnInventoryChanged;
            }
        }

        /// <summary>
        /// Timers count down here in Update, by each frame's scaled time. The game's body counts
        /// them down in FixedUpdate.
        /// </summary>
        private void Update()
        {
            // Scaled time, so timed buffs wait while the game is paused.
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff t = timedBuffs[i];
                t.timer -= Time.deltaTime;
                if (t.timer > 0f)
                {
                    timedBuffs[i] = t;
                    continue;
                }
                timedBuffs.RemoveAt(i);
                RemoveBuff(t.buffIndex);
            }
        }

        private bool Valid(BuffIndex index)
        {
            return index >= 0 && (int)index < buffs.Length;
        }

        /// <summary>
        /// There is no server check here. The game's AddBuff does nothing unless the server is
        /// active.
        /// </summary>
        public void AddBuff(BuffIndex index)
        {
            if (!Valid(index))
            {
                return;
            }
            // A buff that does not stack is either there or not.
            if (buffs[(int)index] > 0 && !BuffCatalog.GetBuffDef(index).canStack)
            {
                return;
            }
            buffs[(int)index]++;
        }

        public void RemoveBuff(BuffIndex index)
        {
            if (Valid(index) && buffs[(int)index] > 0)
            {
                buffs[(int)index]--;
            }
        }

        public bool HasBuff(BuffIndex index)
        {
            return GetBuffCount(index) > 0;
        }

        public int GetBuffCount(BuffIndex index)
        {
            return Valid(index) ? buffs[(int)index] : 0;
        }

        public void AddTimedBuff(BuffIndex index, float duration)
        {
            if (!Valid(index))
            {
                return;
            }
            if (!BuffCatalog.GetBuffDef(index).canStack)
            {
                // Giving a running timed buff again only lengthens it.
                for (int i = 0; i < timedBuffs.Count; i++)
                {
                    if (timedBuffs[i].buffIndex == index)
                    {
                        timedBuffs[i] = new TimedBuff { buffIndex = index, timer = Mathf.Max(timedBuffs[i].timer, duration) };
                        return;
                    }
                }
            }
            timedBuffs.Add(new TimedBuff { buffIndex = index, timer = duration });
            AddBuff(index);
        }

        // Every stack and timer of one buff, as the host's "unbuff" asks.
        internal void ClearBuff(BuffIndex index)
        {
            if (!Valid(index))
            {
                return;
            }
            timedBuffs.RemoveAll(t => t.buffIndex == index);
            buffs[(int)index] = 0;
        }

        public BuffIndex[] GetActiveBuffs()
        {
            List<BuffIndex> active = new List<BuffIndex>();
            for (int i = 0; i < buffs.Length; i++)
            {
                if (buffs[i] > 0)
                {
                    active.Add((BuffIndex)i);
                }
            }
            return active.ToArray();
        }

        // Each Heresy item held puts its skill over the matching slot; one no longer held takes
        // it off again.
        public void OnInventoryChanged()
        {
            // Only the Heresy skill overrides follow the inventory here. The game's handler also
            // recalculates the body's stats and its item behaviours.
            Inventory inv = inventory;
            SkillLocator locator = skillLocator;
            if (!inv || !locator)
            {
                return;
            }
            for (int i = 0; i < heresy.Length; i++)
            {
                ItemIndex item = ItemCatalog.FindItemIndex(heresy[i]);
                SkillDef def = SkillCatalog.GetSkillDef(SkillCatalog.FindSkillIndexByName(heresy[i]));
                GenericSkill slot = locator.GetSkill((SkillSlot)i);
                if (item == ItemIndex.None || !def || !slot)
                {
                    continue;
                }
                if (inv.GetItemCount(item) > 0)
                {
                    slot.SetSkillOverride(this, def, GenericSkill.SkillOverridePriority.Replacement);
                }
                else
                {
                    slot.UnsetSkillOverride(this, def, GenericSkill.SkillOverridePriority.Replacement);
                }
            }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float fullHealth = 100f;
        public float fullShield;
        public float health;
        public float shield;

        public bool alive
        {
            get { return health > 0f; }
        }

        public float combinedHealthFraction
        {
            get { return fullHealth + fullShield > 0f ? (health + shield) / (fullHealth + fullShield) : 0f; }
        }

        // The networked health value; setting it sets the health outright.
        public float Networkhealth
        {
            get { return health; }
            set { health = value; }
        }

        public CharacterBody body
        {
            get { return GetComponent<CharacterBody>(); }
        }

        private void Awake()
        {
            health = fullHealth;
            shield = fullShield;
        }

        // Shield takes the damage first, health the rest; at zero health the body is dead.
        public void TakeDamage(float amount)
        {
            // Takes a bare amount, with no armour, barrier or damage source. The game's TakeDamage
            // takes a DamageInfo instead.
            if (!alive || amount <= 0f)
            {
                return;
            }
            float onShield = Mathf.Min(shield, amount);
            shield -= onShield;
            health = Mathf.Max(0f, health - (amount - onShield));
        }
    }

    public class Inventory : MonoBehaviour
    {
        private int[] itemStacks;
        private EquipmentIndex equipment = EquipmentIndex.None;

        public event Action onInventoryChanged;

        public EquipmentIndex currentEquipmentIndex
        {
            get { return equipment; }
        }

        private void Awake()
        {
            itemStacks = new int[ItemCatalog.itemCount];
        }

        private bool Valid(ItemIndex index)
        {
            return index >= 0 && (int)index < itemStacks.Length;
        }

        /// <summary>
        /// There is no server check here. The game's GiveItem does nothing unless the server is
        /// active.
        /// </summary>
        public void GiveItem(ItemIndex index, int count = 1)
        {
            if (!Valid(index) || count <= 0)
            {
                return;
            }
            itemStacks[(int)index] += count;
            onInventoryChanged?.Invoke();
        }

        public void RemoveItem(ItemIndex index, int count = 1)
        {
            if (!Valid(index) || count <= 0 || itemStacks[(int)index] == 0)
            {
                return;
            }
            itemStacks[(int)index] = Mathf.Max(0, itemStacks[(int)index] - count);
            onInventoryChanged?.Invoke();
        }

        // Not inlined, so a Harmony patch on it is seen by every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetItemCount(ItemIndex index)
        {
            return Valid(index) ? itemStacks[(int)index] : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetItemCount(ItemDef itemDef)
        {
            return itemDef && Valid(itemDef.itemIndex) ? itemStacks[(int)itemDef.itemIndex] : 0;
        }

        public void SetEquipmentIndex(EquipmentIndex index)
        {
            if (index != EquipmentIndex.None && !EquipmentCatalog.GetEquipmentDef(index))
            {
                return;
            }
            if (equipment == index)
            {
                return;
            }
            equipment = index;
            onInventoryChanged?.Invoke();
        }

        public EquipmentIndex GetEquipmentIndex()
        {
            return equipment;
        }
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public EquipmentIndex equipmentIndex
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                Inventory inv = body ? body.inventory : null;
                return inv ? inv.currentEquipmentIndex : EquipmentIndex.None;
            }
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    // Just enough movement for a jump: vertical velocity, gravity and a flat ground.
    public class CharacterMotor : MonoBehaviour
    {
        private const float Gravity = 30f;
        public Vector3 velocity;
        public float jumpSpeed = 15f;
        public bool isGrounded = true;
        private float groundHeight;

        private void Start()
        {
            groundHeight = transform.position.y;
        }

        public void Jump()
        {
            if (!isGrounded)
            {
                return;
            }
            velocity.y = jumpSpeed;
            isGrounded = false;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f || isGrounded)
            {
                return;
            }
            velocity.y -= Gravity * dt;
            Vector3 p = transform.position + velocity * dt;
            if (p.y <= groundHeight)
            {
                p.y = groundHeight;
                velocity = Vector3.zero;
                isGrounded = true;
            }
            transform.position = p;
        }
    }

    // The body's buttons. The host presses them for some frames; each end of frame moves them on,
    // so every behaviour of a frame sees the same state.
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;

            public bool justPressed
            {
                get { return down && !wasDown; }
            }
        }

        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState jump;
        private int[] framesLeft;

        // 0-3 are the skills, 4 is jump.
        private ref ButtonState Button(int index)
        {
            switch (index)
            {
                case 0: return ref skill1;
                case 1: return ref skill2;
                case 2: return ref skill3;
                case 3: return ref skill4;
                default: return ref jump;
            }
        }

        private void Awake()
        {
            framesLeft = new int[5];
            StandIn.EndOfFrame += Step;
        }

        private void OnDestroy()
        {
            StandIn.EndOfFrame -= Step;
        }

        // Held down for the next `frames` frames, pressed on the first of them.
        internal void Press(int button, int frames)
        {
            ref ButtonState b = ref Button(button);
            b.wasDown = b.down;
            b.down = true;
            framesLeft[button] = frames - 1;
        }

        private void Step()
        {
            for (int i = 0; i < framesLeft.Length; i++)
            {
                ref ButtonState b = ref Button(i);
                b.wasDown = b.down;
                b.down = framesLeft[i] > 0;
                if (framesLeft[i] > 0)
                {
                    framesLeft[i]--;
                }
            }
        }
    }

    // Something the player can use: a chest, a shrine.
    public class GenericInteraction : MonoBehaviour
    {
    }

    public class InteractionDriver : MonoBehaviour
    {
        public float maxInteractionDistance = 4f;

        // The nearest usable thing within reach, or null.
        public GameObject FindBestInteractableObject()
        {
            // Distance alone decides here. The game's driver also uses the body's aim ray to
            // choose what it interacts with.
            GameObject best = null;
            double bestDistance = maxInteractionDistance;
            Vector3 here = transform.position;
            foreach (GenericInteraction candidate in Object.FindObjectsOfType<GenericInteraction>())
            {
                Vector3 there = candidate.transform.position;
                double dx = there.x - here.x, dy = there.y - here.y, dz = there.z - here.z;
                double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = candidate.gameObject;
                }
            }
            return best;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    // Named transforms of a model; parallel arrays so a copy's references are re-pointed.
    public class ChildLocator : MonoBehaviour
    {
        public string[] names = new string[0];
        public Transform[] transforms = new Transform[0];

        public int FindChildIndex(string childName)
        {
            return Array.IndexOf(names, childName);
        }

        public Transform FindChild(string childName)
        {
            int i = FindChildIndex(childName);
            return i >= 0 && i < transforms.Length ? transforms[i] : null;
        }
    }

    public class SkinDef : Object
    {
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        public void ApplySkin(int skinIndex)
        {
            // Only the index is recorded. The game's ApplySkin also swaps the model's materials
            // and meshes.
            if (skinIndex < 0 || skinIndex >= skins.Length)
            {
                return;
            }
            currentSkinIndex = skinIndex;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        internal bool playerControlled;
        private GameObject bodyInstanceObject;

        public Inventory inventory
        {
            get { return GetComponent<Inventory>(); }
        }

        public CharacterBody GetBody()
        {
            return bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }

        // A copy of the body prefab, owned by this master and on its team.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab)
            {
                return null;
            }
            GameObject go = Object.Instantiate(bodyPrefab);
            go.name = bodyPrefab.name + "(Clone)";
            go.transform.position = position;
            go.transform.rotation = rotation;
            CharacterBody body = go.GetComponent<CharacterBody>();
            body.SetMaster(this);
            TeamComponent team = go.GetComponent<TeamComponent>();
            if (team)
            {
                team.teamIndex = teamIndex;
            }
            bodyInstanceObject = go;
            return body;
        }

        public void DestroyBody()
        {
            if (bodyInstanceObject)
            {
                Object.DestroyImmediate(bodyInstanceObject);
            }
            bodyInstanceObject = null;
        }

        private void OnDestroy()
        {
            // Not immediate: this may run while the engine is flushing its destroy queue.
            if (bodyInstanceObject)
            {
                Object.Destroy(bodyInstanceObject);
            }
        }
    }

    public class MasterSummon
    {
        // How many living members a team may have before summons are refused.
        private const int TeamMemberLimit = 40;

        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public bool ignoreTeamMemberLimit;
        // Levels are not modelled here; the flag is kept for callers that set it.
        public bool useAmbientLevel;
        public TeamIndex? teamIndexOverride;

        public CharacterMaster Perform()
        {
            if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>())
            {
                return null;
            }
            TeamIndex team = masterPrefab.GetComponent<CharacterMaster>().teamIndex;
            TeamComponent summonerTeam = summonerBodyObject ? summonerBodyObject.GetComponent<TeamComponent>() : null;
            if (teamIndexOverride.HasValue)
            {
                team = teamIndexOverride.Value;
            }
            else if (summonerTeam)
            {
                team = summonerTeam.teamIndex;
            }
            if (!ignoreTeamMemberLimit && CountTeam(team) >= TeamMemberLimit)
            {
                return null;
            }
            GameObject go = Object.Instantiate(masterPrefab);
            go.name = masterPrefab.name + "(Clone)";
            go.transform.position = position;
            CharacterMaster master = go.GetComponent<CharacterMaster>();
            master.teamIndex = team;
            master.SpawnBody(position, rotation);
            StandInGame.TrackStageObject(go);
            StandIn.Print("summon: " + masterPrefab.name);
            return master;
        }

        private static int CountTeam(TeamIndex team)
        {
            int n = 0;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body && body.teamComponent && body.teamComponent.teamIndex == team && body.healthComponent && body.healthComponent.alive)
                {
                    n++;
                }
            }
            return n;
        }
    }

    // Runs the body's entity states: the current one updates each frame, a queued one takes
    // over at the start of the next.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public Type mainStateType;
        private EntityState current;
        private EntityState next;

        public EntityState state
        {
            get { return current; }
        }

        private void Awake()
        {
            SetState(NewMainState());
        }

        private EntityState NewMainState()
        {
            return mainStateType != null ? (EntityState)Activator.CreateInstance(mainStateType) : new Idle();
        }

        public void SetNextState(EntityState newState)
        {
            next = newState;
        }

        public void SetNextStateToMain()
        {
            next = NewMainState();
        }

        public void SetState(EntityState newState)
        {
            current?.OnExit();
            current = newState;
            current.outer = this;
            current.OnEnter();
        }

        private void Update()
        {
            if (next != null)
            {
                EntityState s = next;
                next = null;
                SetState(s);
            }
            current?.Update();
        }

        private void OnDestroy()
        {
            current?.OnExit();
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;

        protected GameObject gameObject
        {
            get { return outer ? outer.gameObject : null; }
        }

        protected RoR2.CharacterBody characterBody
        {
            get { return outer ? outer.GetComponent<RoR2.CharacterBody>() : null; }
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        protected internal virtual void Update()
        {
        }
    }

    // Does nothing: a body held in it takes no input.
    public class Idle : EntityState
    {
    }

    // The body's normal state: pressed skill buttons fire their skills, jump jumps.
    public class GenericCharacterMain : EntityState
    {
        protected internal override void Update()
        {
            RoR2.CharacterBody body = characterBody;
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }
            RoR2.InputBankTest bank = body.inputBank;
            RoR2.SkillLocator locator = body.skillLocator;
            if (!bank)
            {
                return;
            }
            if (locator)
            {
                Fire(locator.primary, bank.skill1);
                Fire(locator.secondary, bank.skill2);
                Fire(locator.utility, bank.skill3);
                Fire(locator.special, bank.skill4);
            }
            RoR2.CharacterMotor motor = body.GetComponent<RoR2.CharacterMotor>();
            if (bank.jump.justPressed && motor)
            {
                motor.Jump();
            }
        }

        private static void Fire(RoR2.GenericSkill skill, RoR2.InputBankTest.ButtonState button)
        {
            // A skill fires only on the frame its button goes down. The game's main state tries
            // again every frame the button stays down, unless the skill must be pressed anew.
            if (skill && button.justPressed)
            {
                skill.ExecuteIfReady();
            }
        }
    }
}
