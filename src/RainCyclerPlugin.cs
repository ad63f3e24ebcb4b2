/*
 * This is the BepInEx entry point. Awake binds every config entry into static fields that other
 * classes read, and hooks the HUD, body-start, scene-change and run-start events; Start registers
 * the options menu and switches off another plugin's overlapping passive display. Those events
 * feed other modules: a SkillBarUi is attached to each HUD, saved choices are applied to the local
 * player's body two frames after it starts, and scene changes raise one-shot flags on SkillBarUi.
 * Update drives Floppy and ItemBuffs every frame, and drives Swapper every frame plus a
 * quarter-second tick, while LateUpdate keeps puppet ragdolls pinned. Log and Instance are static
 * so that static helpers can log and start coroutines.
 */
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RainCycler
{
    /// <summary>
    /// The first string is the plugin's unique id; the two soft dependencies load first when
    /// present but are not required.
    /// </summary>
    [BepInPlugin("local.garletia", "Priviza SkillCycler", "0.9.5")]
    [BepInDependency("ntshtng.PassiveSkillHud", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public class RainCyclerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both are set first thing in Awake; a static helper that logs or starts a coroutine
        /// before then would find null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static RainCyclerPlugin Instance;

        internal static ConfigEntry<bool> ShowPassives;
        internal static ConfigEntry<bool> UseWheel;
        internal static ConfigEntry<bool> ChatMessage;
        internal static ConfigEntry<string> PeacefulStages;
        internal static ConfigEntry<string> ProudStages;
        internal static ConfigEntry<float> ProudPassiveSeconds;
        internal static ConfigEntry<float> SkinCooldown;
        internal static ConfigEntry<bool> UseKeys;
        internal static ConfigEntry<bool> ShowKeyHints;
        internal static ConfigEntry<bool> FloppyEnabled;

        // Modules: each toggles one feature.
        internal static ConfigEntry<bool> ModSkillCycler;
        internal static ConfigEntry<bool> ModPassiveSwap;
        internal static ConfigEntry<bool> ModSkinSwap;
        internal static ConfigEntry<bool> ModPassivesSafe;
        internal static ConfigEntry<bool> ModPassivesProud;
        internal static ConfigEntry<bool> ModHeresyAnims;
        internal static ConfigEntry<bool> ModStageNames;

        /// <summary>
        /// Holds a constant behind the same .Value spelling as a ConfigEntry, so these values read
        /// like settings but never appear in the config file.
        /// </summary>
        internal sealed class Fixed<T>
        {
            public readonly T Value;
            public Fixed(T value) { Value = value; }
        }
        internal static ConfigEntry<bool> ModBatteryCore;
        internal static ConfigEntry<bool> ModArtifactKey;
        internal static ConfigEntry<bool> ModHex;

        // kept names from older places
        internal static ConfigEntry<bool> ModSeerQuotes { get { return ModStageNames; } }
        internal static ConfigEntry<bool> ModHerApproval { get { return ModHex; } }

        // fixed values, not in the config
        internal static readonly Fixed<bool> ModFakeDeath = new Fixed<bool>(true);
        internal static readonly Fixed<string> SwapSound = new Fixed<string>("");
        internal static readonly Fixed<bool> ModSwapSounds = new Fixed<bool>(true);
        internal static readonly Fixed<bool> ReverseJump = new Fixed<bool>(true);

        internal static ConfigEntry<bool> FirstRunDone;

        internal static ConfigEntry<KeyboardShortcut>[] SkillKeys;
        internal static ConfigEntry<KeyboardShortcut> PassiveKey;

        /// <summary>
        /// Only changes to Show Passives bump it, once per change, so a reader can spot a new value
        /// by comparing counters.
        /// </summary>
        internal static int SettingsVersion;

        /// <summary>
        /// The unscaled time at which Update next runs the slow Swapper tick. It starts at 0, so
        /// the first frame with a body ticks at once.
        /// </summary>
        float nextTick;
        /// <summary>
        /// The run whose first Semi-arid stage has already raised the highlight flag.
        /// </summary>
        static RoR2.Run highlightedRun;

        void Awake()
        {
            Log = Logger;
            Instance = this;

            // BepInEx identifies each entry by its section and key text; renaming either creates a
            // new entry with the default value and loses the user's saved value.
            ShowPassives = Config.Bind("SkillCycler - UI", "Show Passive Row", true,
                "Show the survivor's passive above the skill bar.");
            ShowPassives.SettingChanged += delegate { SettingsVersion++; };

            UseWheel = Config.Bind("SkillCycler - Input", "Mouse Wheel Scrolls Menus", true,
                "Scroll the mouse wheel to browse the options of the hovered skill, passive or skin.");

            ChatMessage = Config.Bind("SkillCycler - UI", "Chat Messages", true,
                "Print what happened (skill, passive or skin changed) in chat.");

            PeacefulStages = Config.Bind("SkillCycler - Rules", "Semi-arid Stages (Safe)",
                "bazaar,computationalexchange,ss2_voidshop,mysteryspace",
                "Comma separated words. A stage whose internal name contains one of them is a Semi-arid (safe) stage: free switching, passives and skins can be changed.");
            ProudStages = Config.Bind("SkillCycler - Rules", "Cataclysmic Environment (Proud)",
                "moon2,moon,voidraid,solutionalhaunt,solusweb,soulbound threshold,soulboundthreshold,ultima,limbo,artifactworld,goldshores,meridian,bulwarkshaunt_ghostwave,enemiesreturns_outoftime",
                "Final boss stages (same kind of list). Passives can be changed here, but only once every 'Passive Cooldown' seconds.");
            ProudPassiveSeconds = Config.Bind("SkillCycler - Rules", "Passive Cooldown in Cataclysmic Stages (seconds)",
                120f, "Seconds between passive changes in the Cataclysmic Environment (Proud) stages.");
            SkinCooldown = Config.Bind("SkillCycler - Rules", "Skin Change Cooldown (seconds)", 1.5f,
                "Seconds before the skin can be changed again (a lock shows on the skin button meanwhile).");

            ModSkillCycler = Config.Bind("SkillCycler - Modules", "Enable SkillCycler (skill, passive and skin swapping)", true,
                "The whole swapping feature (skill, passive and skin menus). Needs a new stage to fully apply.");

            ModPassiveSwap = Config.Bind("SkillCycler - Modules", "Passive Swapping", true,
                "Passive swapping (where the stage options below allow it).");
            ModSkinSwap = Config.Bind("SkillCycler - Modules", "Skin Swapping", true,
                "Skin swapping (in Semi-arid stages).");
            ModPassivesSafe = Config.Bind("SkillCycler - Modules", "Passive and Skin Swapping in Semi-arid Stages (Safe)", true,
                "Passives and skins can be changed in Semi-arid (safe) stages.");
            ModPassivesProud = Config.Bind("SkillCycler - Modules", "Passive Swapping in Cataclysmic Environment (Proud)", true,
                "Passives can be changed in Cataclysmic Environment (Proud, final boss) stages, with a cooldown.");

            // This value is read only here in Awake, where it decides whether HeresyAnim.Install
            // is called, so a change takes effect only after a restart.
            ModHeresyAnims = Config.Bind("SkillCycler - Modules", "Heresy Skills Slightly Floppy", true,
                "Using Heresy skills makes your bones very slightly floppy (Ruin: as floppy as usual). Not for the Heretic. Needs a game restart.");
            ModStageNames = Config.Bind("SkillCycler - Modules", "Stage Names and Seer Quotes", true,
                "The Semi-arid / Cataclysmic text, the stage name with its icon on top of the timer, and the Lunar Seer's line under the skills (both extra lines show with the scoreboard open).");

            ModBatteryCore = Config.Bind("Priviza - Modules", "Core and Battery Items Give Buffs", false,
                "Charged Battery and Core items give their buff (Kinetic Armor, Collective Share) while held.");
            ModArtifactKey = Config.Bind("Priviza - Modules", "Artifact Key Gives Buffs", false,
                "The Artifact Key weakens you, then after 1.5 s Ethereal and Warbanner They go away with the item.");
            ModHex = Config.Bind("Priviza - Modules", "Her Approval", false,
                "\"Collect my hexes\"");
            FloppyEnabled = Config.Bind("Priviza - Modules", "Floppy Bones", false,
                "Loose, floppy bones (like the Floppy Survivors mod) on certain occasions: debuffs like Blight, Collapse or Fracture, Slippery Ground, Goobo Jr., and after becoming Void elite.");

            UseKeys = Config.Bind("SkillCycler - Keybinds", "Enable Number Key Menus", true,
                "Open the swap menus with the keys below while playing (Interact picks).");
            ShowKeyHints = Config.Bind("SkillCycler - Keybinds", "Show Key Hints Over Skills", true,
                "Show the keys over the skills for a few seconds (after the first Interact press, and on first entering a safe stage).");
            SkillKeys = new[]
            {
                Config.Bind("SkillCycler - Keybinds", "Primary Skill Menu Key", new KeyboardShortcut(KeyCode.Alpha1), "Opens the primary skill menu."),
                Config.Bind("SkillCycler - Keybinds", "Secondary Skill Menu Key", new KeyboardShortcut(KeyCode.Alpha2), "Opens the secondary skill menu."),
                Config.Bind("SkillCycler - Keybinds", "Utility Skill Menu Key", new KeyboardShortcut(KeyCode.Alpha3), "Opens the utility skill menu."),
                Config.Bind("SkillCycler - Keybinds", "Special Skill Menu Key", new KeyboardShortcut(KeyCode.Alpha4), "Opens the special skill menu.")
            };
            PassiveKey = Config.Bind("SkillCycler - Keybinds", "Passive Menu Key", new KeyboardShortcut(KeyCode.Alpha5),
                "Opens the passive menu (Semi-arid stages, and Cataclysmic ones when allowed).");

            FirstRunDone = Config.Bind("Setup", "FirstRunQuestionAnswered", false,
                "Internal: the first-start question about the Priviza features was answered.");

            // All four subscriptions are undone in OnDestroy; ItemCountFix installs on every load,
            // while HeresyAnim installs only when its module is on.
            HUD.onHudTargetChangedGlobal += OnHud;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            SceneManager.activeSceneChanged += OnScene;
            Run.onRunStartGlobal += OnRunStart;
            ItemCountFix.Install();
            if (ModHeresyAnims.Value) HeresyAnim.Install();
        }

        void Start()
        {
            try
            {
                // Inside a try because the options library is only a soft dependency; if its setup
                // throws, a warning is logged and the plugin keeps running.
                OptionsMenu.Register(Config);
            }
            catch (System.Exception ex)
            {
                Log.LogWarning("Risk of Options setup failed: " + ex.Message);
            }

            // PassiveSkillHud draws the passive too. Quietly switch its display off if
            // its config is there and still on.
            BepInEx.PluginInfo psh;
            // The plugin is looked up by its GUID among loaded plugins; nothing happens when it
            // isn't loaded or has no such entry.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("ntshtng.PassiveSkillHud", out psh)
                && psh.Instance != null)
            {
                BepInEx.Configuration.ConfigFile cfg = psh.Instance.Config;
                BepInEx.Configuration.ConfigEntry<bool> show;
                if (cfg.TryGetEntry<bool>("General", "Show passives", out show))
                {
                    // Saving is paused while the value is set, so the change lives only in memory
                    // and the other plugin's file on disk keeps the user's choice; the previous
                    // save flag is then put back.
                    bool save = cfg.SaveOnConfigSet; cfg.SaveOnConfigSet = false;
                    show.Value = false; cfg.SaveOnConfigSet = save;
                    Log.LogWarning("PassiveSkillHud is installed: its passive display was switched off, Rain Cycler shows passives itself. You can uninstall PassiveSkillHud.");
                }
            }
        }

        void OnDestroy()
        {
            HUD.onHudTargetChangedGlobal -= OnHud;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            SceneManager.activeSceneChanged -= OnScene;
            Run.onRunStartGlobal -= OnRunStart;
        }

        static void OnHud(HUD hud)
        {
            // Runs on each HUD target change, and the GetComponent test keeps one SkillBarUi per
            // HUD. Turning the module off stops new bars from being added but doesn't remove
            // existing ones.
            if (ModSkillCycler.Value && !hud.GetComponent<SkillBarUi>())
                hud.gameObject.AddComponent<SkillBarUi>();
        }

        static void OnRunStart(Run run)
        {
            // Clears Swapper's per-run state at the start of each new run.
            Swapper.ResetRun();
        }

        static void OnScene(Scene from, Scene to)
        {
            if (to.name == "title") FirstRun.Check();
            if (Run.instance) StageInfo.OnSceneEntered();
            // highlightedRun makes the highlight fire only on the first Semi-arid stage of each
            // run, whereas ProudPending is raised on every Cataclysmic scene.
            if (Swapper.IsPeaceful() && Run.instance && highlightedRun != Run.instance)
            {
                highlightedRun = Run.instance;
                SkillBarUi.HighlightPending = true;
            }
            if (Swapper.IsProud()) SkillBarUi.ProudPending = true;
        }

        void OnBodyStart(CharacterBody body)
        {
            // Only player-controlled bodies this instance has authority over; enemies and other
            // players' bodies are skipped.
            if (!body || !body.isPlayerControlled || !body.hasEffectiveAuthority) return;
            StartCoroutine(ApplyLater(body));
        }

        IEnumerator ApplyLater(CharacterBody body)
        {
            // let other mods add their skill variants first
            yield return null;
            yield return null;
            // After two frames the body may already be destroyed or may lack a skill locator, so
            // it is checked again before applying.
            if (!body || !body.skillLocator) yield break;

            // Saved choices come from the first local user only.
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (user == null) yield break;

            Swapper.ApplySaved(user, body);
        }

        void LateUpdate()
        {
            Ragdoll.Pin(); // keep pinned body bones glued after the character has moved
        }

        void Update()
        {
            // Floppy and ItemBuffs run every frame even when the SkillCycler module is off; only
            // the Swapper calls below depend on it.
            Floppy.Tick();
            Floppy.Frame();
            ItemBuffs.Tick();

            if (!ModSkillCycler.Value) return;

            LocalUser user = LocalUserManager.GetFirstLocalUser();
            CharacterBody body = user != null ? user.cachedBody : null;
            if (!body) return;

            Swapper.Frame(body);

            // Timed with unscaled time so that pausing or slow motion doesn't delay it. For
            // example, a tick at 10.00 sets nextTick to 10.25; frames at 10.10 and 10.20 return
            // here, and a frame at 10.26 ticks again.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.25f;
            Swapper.Tick(body);
        }
    }
}
