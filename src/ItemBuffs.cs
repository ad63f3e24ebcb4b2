/*
 * Keeps buffs on bodies in step with what they carry: buffs tied to held items, a timed two-phase
 * set for the Artifact Key, a once-per-run Stygian buff for hoarding Hex Mountain items, and a
 * reaction to the death affix buff that spawns and prepares a Healing Core. Tick is the only
 * public entry and must be called repeatedly. Each call first releases due chat lines and checks
 * Weak expiry, then at most every half second, and only on the server, walks a copy of all bodies.
 * Per-body state lives in static collections keyed by CharacterBody, which ForgetGone prunes of
 * destroyed bodies at the start of each pass.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using RoR2.Navigation;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace RainCycler
{
    internal static class ItemBuffs
    {
        // Items whose presence should apply specified buffs to the owner while held.
        private sealed class Link
        {
            /// <summary>
            /// Item name handed to Swapper.CountItem; any count above zero makes the link active.
            /// </summary>
            public string Item;
            /// <summary>
            /// Buff names wanted while Item is held. Names repeated across links are merged by
            /// ItemLinks into one set.
            /// </summary>
            public string[] Buffs;
        }

        /// <summary>
        /// Both links list KineticArmor, so holding both items gives it once, and dropping one of
        /// them keeps it while the other is still held.
        /// </summary>
        private static readonly Link[] links = new Link[]
        {
            new Link { Item = "MasterBattery", Buffs = new[] { "KineticArmor" } },
            new Link { Item = "MasterCore", Buffs = new[] { "CollectiveShareBuff", "KineticArmor" } },
        };

        /// <summary>
        /// Per body, the buff names ItemLinks has given and still tracks. ItemLinks only ever takes
        /// away names that are in this set.
        /// </summary>
        private static readonly Dictionary<CharacterBody, HashSet<string>> given = new Dictionary<CharacterBody, HashSet<string>>();

        /// <summary>
        /// Unscaled time of the next allowed pass. Because it is unscaled, passes keep running when
        /// timeScale is zero.
        /// </summary>
        private static float next;

        public static void Tick()
        {
            // Flush and WeakCheck run on every call, before the throttle and the server check, so
            // queued lines print on time and Weak can end within a frame of the hit.
            Flush();
            WeakCheck();
            // Example: a pass at 10.0 sets next to 10.5, so a call at 10.2 returns here and the
            // first call at or after 10.5 runs the pass.
            if (Time.unscaledTime < next || !NetworkServer.active)
            {
                return;
            }
            next = Time.unscaledTime + 0.5f;
            try
            {
                // Entries for destroyed bodies are removed before the loop adds new ones.
                ForgetGone();
                // Enumerates a copy of the live body list, so bodies spawned inside the loop, such
                // as the Healing Core summon, cannot break the enumeration.
                using (var it = new List<CharacterBody>(CharacterBody.readOnlyInstancesList).GetEnumerator())
                    while (it.MoveNext())
                    {
                        CharacterBody body = it.Current;
                        // Unity's bool conversion also rejects destroyed bodies. A body without an
                        // inventory holds no items and is skipped.
                        if (!body || !body.inventory)
                        {
                            continue;
                        }
                        if (RainCyclerPlugin.ModBatteryCore.Value)
                        {
                            ItemLinks(body);
                        }
                        if (RainCyclerPlugin.ModArtifactKey.Value)
                        {
                            KeyBuffs(body);
                        }
                        // Hex messages, the Stygian count and the death affix reaction apply only
                        // to player-controlled bodies.
                        if (body.isPlayerControlled)
                        {
                            if (RainCyclerPlugin.ModHex.Value)
                            {
                                Messages(body);
                                HexCount(body);
                            }
                            if (RainCyclerPlugin.ModHerApproval.Value)
                            {
                                DeathAffix(body);
                            }
                        }
                    }
            }
            catch (Exception e)
            {
                // An exception ends only the rest of this pass. next has already been advanced, so
                // the next attempt comes half a second later.
                RainCyclerPlugin.Log.LogWarning("Item buffs failed: " + e.Message);
            }
        }

        // Hex Mountain items.
        private static readonly string[] hexItems = new string[]
        {
            "SlipperyGround", "Blindness", "LowerHealing", "ShareItemsWithEnemies", "HexHaunting",
            "WeakAssHamstring", "RoamingItemDisable", "Mimicry", "RandomDebuffOnInteract", "BarrierEnemiesOnKill",
            "HexCurse", "OutOfTPRadius", "IncreasedDifficulty", "HexMountain",
        };

        // Healing Core death affix.
        private static readonly HashSet<CharacterBody> affixHandled = new HashSet<CharacterBody>();
        /// <summary>
        /// Run in which the Stygian buff was given. While it matches Run.instance, HexCount does
        /// nothing; a new Run object re-arms it.
        /// </summary>
        private static RoR2.Run hexRun;

        // Once a run, 13 or more Hex Mountain items give the Stygian buff.
        private static void HexCount(CharacterBody body)
        {
            if (!RoR2.Run.instance || hexRun == RoR2.Run.instance)
            {
                return;
            }
            // Adds up the counts for every Hex Mountain item, so 13 stacks of one item count the
            // same as 13 different items.
            int mine = 0;
            foreach (string n in hexItems)
            {
                mine += Swapper.CountItem(body, n);
            }
            if (mine < 13)
            {
                return;
            }
            // hexRun is set only when the buff index resolves, so an unresolved buff means the
            // check repeats on every pass.
            object stygian = Swapper.BuffIndexOf("PromoteStygianWhenHurt");
            if (stygian != null)
            {
                hexRun = RoR2.Run.instance;
                Swapper.GiveBuff(body, stygian);
            }
        }

        // When the death affix buff appears on a body, react once: clear its equipment,
        // laugh, spawn a Healing Core and weaken the body.
        private static void DeathAffix(CharacterBody body)
        {
            // If the affix buff cannot be resolved, nothing here runs and affixHandled is left as
            // it is.
            object affix = Swapper.BuffIndexOf("EliteDeathAffixOnExpire");
            if (affix == null)
            {
                return;
            }
            // Losing the buff clears the handled mark, so if the buff appears again on the same
            // body, the reaction runs again.
            if (!Swapper.HasBuff(body, affix))
            {
                affixHandled.Remove(body);
                return;
            }
            // HashSet.Add returns false for a body that is already marked. This makes the reaction
            // happen once for each appearance of the buff, not on every half-second pass.
            if (!affixHandled.Add(body))
            {
                return;
            }
            // Clear the equipment slot.
            if (!Swapper.CallOn(body.inventory, "SetEquipmentIndex", (EquipmentIndex)(-1)))
            {
                Swapper.CallOn(body.inventory, "SetEquipmentIndex", (EquipmentIndex)(-1), false);
            }
            Fx.Laugh(body.gameObject);
            SpawnHealingCore(body);
            Swapper.GiveBuff(body, Swapper.BuffIndexOf("Weak"));
            // The health and shield recorded right after Weak is given become the threshold that
            // WeakCheck compares against.
            weakUntilHit[body] = HealthOf(body);
        }

        // Weak is kept until the body has less health than when it was given.
        private static readonly Dictionary<CharacterBody, float> weakUntilHit = new Dictionary<CharacterBody, float>();

        /// <summary>
        /// Health plus shield, so damage that only strips shield also counts as a hit. With no
        /// health component this is 0, and a threshold of 0 can never be undercut.
        /// </summary>
        private static float HealthOf(CharacterBody body)
        {
            return body.healthComponent ? body.healthComponent.health + body.healthComponent.shield : 0f;
        }

        /// <summary>
        /// Ends Weak once the body has lost more than 0.01 of combined health and shield since
        /// DeathAffix recorded it. Example: with 200 recorded, Weak stays at 199.995 and is taken
        /// at 199.98. Healing above the mark does not raise it, and destroyed bodies are dropped
        /// without touching buffs.
        /// </summary>
        private static void WeakCheck()
        {
            if (weakUntilHit.Count == 0)
            {
                return;
            }
            // Removals are collected and applied after the loop because a Dictionary cannot be
            // changed while it is enumerated.
            List<CharacterBody> done = null;
            foreach (var pair in weakUntilHit)
            {
                CharacterBody body = pair.Key;
                if (!body)
                {
                    (done ?? (done = new List<CharacterBody>())).Add(body);
                }
                else if (HealthOf(body) < pair.Value - 0.01f)
                {
                    Swapper.TakeBuff(body, Swapper.BuffIndexOf("Weak"));
                    (done ?? (done = new List<CharacterBody>())).Add(body);
                }
            }
            if (done != null)
            {
                foreach (CharacterBody body in done)
                {
                    weakUntilHit.Remove(body);
                }
            }
        }

        private static void SpawnHealingCore(CharacterBody body)
        {
            try
            {
                // Looks up the master by exact name first. If that fails, it takes the first
                // catalog master whose name contains earthhealer, ignoring case.
                GameObject prefab = RoR2.MasterCatalog.FindMasterPrefab("AffixEarthHealerMaster");
                if (!prefab)
                {
                    foreach (CharacterMaster m in RoR2.MasterCatalog.allMasters)
                    {
                        if (m && m.name.ToLowerInvariant().Contains("earthhealer"))
                        {
                            prefab = m.gameObject;
                            break;
                        }
                    }
                }
                if (!prefab)
                {
                    RainCyclerPlugin.Log.LogWarning("Healing Core master not found.");
                    return;
                }
                // Each summon field is set by name through Swapper.SetOn. The core appears 1.5
                // units above the body's centre, names the body as its summoner, ignores the team
                // member limit and uses the ambient level.
                RoR2.MasterSummon ms = new RoR2.MasterSummon();
                Swapper.SetOn(ms, "masterPrefab", prefab);
                Swapper.SetOn(ms, "position", body.corePosition + Vector3.up * 1.5f);
                Swapper.SetOn(ms, "rotation", body.transform.rotation);
                Swapper.SetOn(ms, "summonerBodyObject", body.gameObject);
                Swapper.SetOn(ms, "ignoreTeamMemberLimit", true);
                Swapper.SetOn(ms, "useAmbientLevel", true);
                // The core joins the body's team when the body has a team component; otherwise the
                // team is left to MasterSummon.
                if (body.teamComponent)
                {
                    Swapper.SetOn(ms, "teamIndexOverride", body.teamComponent.teamIndex);
                }
                CharacterMaster master = ms.Perform();
                if (master)
                {
                    // DressCore waits before touching the new master, so it runs as a coroutine on
                    // the plugin instance.
                    RainCyclerPlugin.Instance.StartCoroutine(DressCore(master));
                }
            }
            catch (Exception e)
            {
                RainCyclerPlugin.Log.LogWarning("Healing Core failed: " + e.Message);
            }
        }

        // Gives the spawned core the haunted elite equipment and a few buffs, then sets its health to 1.
        private static IEnumerator DressCore(CharacterMaster master)
        {
            // The master may already be gone 0.3 s after the summon, which the next check covers.
            yield return new WaitForSeconds(0.3f);
            if (!master)
            {
                yield break;
            }
            // Equipment is set only if the name resolves and the master has an inventory. The body
            // still gets its buffs either way.
            EquipmentIndex shell = EquipmentCatalog.FindEquipmentIndex("EliteHauntedEquipment");
            if (shell != EquipmentIndex.None && master.inventory)
            {
                if (!Swapper.CallOn(master.inventory, "SetEquipmentIndex", shell))
                {
                    Swapper.CallOn(master.inventory, "SetEquipmentIndex", shell, false);
                }
            }
            CharacterBody body = master.GetBody();
            if (!body)
            {
                yield break;
            }
            // Each buff index is looked up by name and passed to GiveBuff as returned, even when
            // the lookup gives null.
            foreach (string id in new[] { "ReaperSiphonTarget", "HealingDisabled", "Fruiting" })
            {
                Swapper.GiveBuff(body, Swapper.BuffIndexOf(id));
            }
            // Health is set to 1 a further 0.2 s later, about half a second after the summon,
            // through the Networkhealth property rather than the health field.
            yield return new WaitForSeconds(0.2f);
            if (body && body.healthComponent)
            {
                Swapper.SetOn(body.healthComponent, "Networkhealth", 1f);
            }
        }

        /// <summary>
        /// Collects the buff names wanted by all held linked items, gives any wanted name that is
        /// not yet tracked, and takes away tracked names no longer wanted. Example: holding only
        /// MasterCore wants CollectiveShareBuff and KineticArmor. Swapping it for MasterBattery
        /// takes CollectiveShareBuff away and keeps KineticArmor.
        /// </summary>
        private static void ItemLinks(CharacterBody body)
        {
            HashSet<string> want = new HashSet<string>();
            foreach (Link link in links)
            {
                if (Swapper.CountItem(body, link.Item) > 0)
                {
                    foreach (string b in link.Buffs)
                    {
                        want.Add(b);
                    }
                }
            }
            HashSet<string> done;
            // A body that wants nothing and has no record gets no entry, so the dictionary holds
            // only bodies that have had a linked item.
            if (!given.TryGetValue(body, out done))
            {
                if (want.Count == 0)
                {
                    return;
                }
                done = given[body] = new HashSet<string>();
            }
            foreach (string b in want)
            {
                // A name is recorded only when its buff index resolves. An unknown buff is retried
                // every pass and, never being recorded, is never taken away.
                if (!done.Contains(b))
                {
                    object i = Swapper.BuffIndexOf(b);
                    if (i != null)
                    {
                        Swapper.GiveBuff(body, i);
                        done.Add(b);
                    }
                }
            }
            // Names to drop are collected first because the set cannot change while it is
            // enumerated.
            List<string> lost = null;
            foreach (string b in done)
            {
                if (!want.Contains(b))
                {
                    Swapper.TakeBuff(body, Swapper.BuffIndexOf(b));
                    (lost ?? (lost = new List<string>())).Add(b);
                }
            }
            if (lost != null)
            {
                foreach (string b in lost)
                {
                    done.Remove(b);
                }
            }
        }

        /// <summary>
        /// Drops destroyed bodies from given, affixHandled and keyStates; weakUntilHit is pruned by
        /// WeakCheck instead. Unity's bool conversion is false for destroyed objects, while Remove
        /// still finds those keys by reference.
        /// </summary>
        private static void ForgetGone()
        {
            List<CharacterBody> gone = null;
            foreach (CharacterBody body in given.Keys)
            {
                if (!body)
                {
                    (gone ?? (gone = new List<CharacterBody>())).Add(body);
                }
            }
            if (gone != null)
            {
                foreach (CharacterBody body in gone)
                {
                    given.Remove(body);
                }
            }
            affixHandled.RemoveWhere(delegate (CharacterBody b) { return !b; });
            List<CharacterBody> goneKeys = null;
            foreach (CharacterBody body in keyStates.Keys)
            {
                if (!body)
                {
                    (goneKeys ?? (goneKeys = new List<CharacterBody>())).Add(body);
                }
            }
            if (goneKeys != null)
            {
                foreach (CharacterBody body in goneKeys)
                {
                    keyStates.Remove(body);
                }
            }
        }

        // Artifact Key: Weak at first, then after 1.5 seconds Ethereal and Warbanner instead;
        // all of them go when the key is gone.
        private sealed class KeyState
        {
            /// <summary>
            /// Time.time when the key was first seen. Scaled time stands still while paused, which
            /// holds the 1.5 s countdown.
            /// </summary>
            public float Since;
            /// <summary>
            /// Set once the swap to Ethereal and Warbanner has happened; it does not go back while
            /// the key is held.
            /// </summary>
            public bool Second;
        }

        private static readonly Dictionary<CharacterBody, KeyState> keyStates = new Dictionary<CharacterBody, KeyState>();

        /// <summary>
        /// Example: a key picked up at 20.0 gives Weak, and the first pass at or after 21.5 swaps
        /// to the second phase. Passes are half a second apart, so the swap can land up to that
        /// much later. Holding several keys behaves the same as holding one.
        /// </summary>
        private static void KeyBuffs(CharacterBody body)
        {
            int keys = Swapper.CountItem(body, "ArtifactKey");
            KeyState state;
            keyStates.TryGetValue(body, out state);
            if (keys > 0)
            {
                if (state == null)
                {
                    keyStates[body] = new KeyState { Since = Time.time };
                    Swapper.GiveBuff(body, Swapper.BuffIndexOf("Weak"));
                }
                else if (!state.Second && Time.time - state.Since >= 1.5f)
                {
                    state.Second = true;
                    Swapper.TakeBuff(body, Swapper.BuffIndexOf("Weak"));
                    Swapper.GiveBuff(body, Swapper.BuffIndexOf("Ethereal"));
                    Swapper.GiveBuff(body, Swapper.BuffIndexOf("Warbanner"));
                    if (body.isPlayerControlled)
                    {
                        Swapper.NanoFlash(body, true, true);
                    }
                }
            }
            else if (state != null)
            {
                // Only the buffs of the phase the key was in are taken away, so one it did not
                // give (a ward's Warbanner in the first phase, the death affix's Weak in the
                // second) stays.
                keyStates.Remove(body);
                foreach (string id in state.Second ? new[] { "Ethereal", "Warbanner" } : new[] { "Weak" })
                {
                    Swapper.TakeBuff(body, Swapper.BuffIndexOf(id));
                }
            }
        }

        // Chat colours.
        private const string Green = "#7aff9a";
        private const string Light = "#b9ffce";
        private const string Dark = "#3fb868";

        // When the approval line was said; -1 until then.
        private static float firstAt = -1f;

        /// <summary>
        /// Pending chat lines; Flush sorts them by At before printing.
        /// </summary>
        private static readonly List<Line> queue = new List<Line>();
        /// <summary>
        /// Keys already passed to Say in this run. A key that is in the set is never queued again
        /// until a new run clears it.
        /// </summary>
        private static readonly HashSet<string> said = new HashSet<string>();
        /// <summary>
        /// Run being tracked for messages. A different Run.instance resets said, queue and firstAt.
        /// </summary>
        private static RoR2.Run messageRun;

        private sealed class Line
        {
            /// <summary>
            /// Time.time from which Flush may print the line; scaled time, so pausing holds queued
            /// lines.
            /// </summary>
            public float At;
            public string Text;
            /// <summary>
            /// Group tag. Only imp is used, for the impatience lines that the death affix cancels.
            /// </summary>
            public string Tag;
        }

        /// <summary>
        /// The key is marked as said when the line is queued, not when it prints, so a line later
        /// dropped from the queue still counts as said. The text is wrapped in a rich-text colour
        /// tag.
        /// </summary>
        private static void Say(string key, string text, string color, float delay = 0f, string tag = null)
        {
            if (said.Contains(key))
            {
                return;
            }
            said.Add(key);
            queue.Add(new Line { At = Time.time + delay, Tag = tag, Text = "<color=" + color + ">" + text + "</color>" });
        }

        private static void Flush()
        {
            // Sorting puts the earliest line first, so printing stops at the first line not yet
            // due. Example: with lines at 3.0 and 4.5 and Time.time at 4.0, the first prints and
            // the second waits.
            queue.Sort(delegate (Line x, Line y) { return x.At.CompareTo(y.At); });
            while (queue.Count > 0 && queue[0].At <= Time.time)
            {
                Chat.AddMessage(queue[0].Text);
                queue.RemoveAt(0);
            }
        }

        /// <summary>
        /// Picks the story lines the local player sees from Hex Mountain item counts and two buffs.
        /// The affix check comes before the impatience timer, so once the affix is on, the
        /// impatience lines can no longer be queued.
        /// </summary>
        private static void Messages(CharacterBody body)
        {
            if (!RoR2.Run.instance)
            {
                return;
            }
            // A new run starts the messages over.
            if (messageRun != RoR2.Run.instance)
            {
                messageRun = RoR2.Run.instance;
                said.Clear();
                queue.Clear();
                firstAt = -1f;
            }
            // Only the local player's body gets messages.
            LocalUser local = LocalUserManager.GetFirstLocalUser();
            if (local == null || local.cachedBody != body)
            {
                return;
            }
            int mine = 0;
            foreach (string n in hexItems)
            {
                mine += Swapper.CountItem(body, n);
            }
            // At 7 or more stacks, the two awareness lines are queued once per run, the second 1.5
            // s after the first.
            if (mine >= 7)
            {
                Say("aware", "You feel Her awareness...", Green);
                Say("avarice", "Maintain your avarice.", Dark, 1.5f);
            }
            object firstBit = Swapper.BuffIndexOf("PromoteStygianWhenHurt");
            object affix = Swapper.BuffIndexOf("EliteDeathAffixOnExpire");
            bool taken = affix != null && Swapper.HasBuff(body, affix);
            // The said check keeps firstAt at the moment the Stygian buff was first seen, instead
            // of moving it forward on every pass.
            if (firstBit != null && Swapper.HasBuff(body, firstBit) && !said.Contains("first"))
            {
                Say("first", "You have sufficed Her approval...", Green);
                firstAt = Time.time;
            }
            if (taken)
            {
                // Pending impatience lines are dropped and counted as said.
                queue.RemoveAll(delegate (Line q) { return q.Tag == "imp"; });
                // Marking both impatience keys as said stops the timer branch from queuing them
                // later in the run.
                if (!said.Contains("impatient"))
                {
                    said.Add("impatient");
                    said.Add("weaken");
                }
                Say("hold", "Hold steady for Her grasp.", Dark);
                return;
            }
            // Example: if the Stygian buff is seen at 100.0, the first pass at or after 105.0
            // queues the impatience line, and its second half follows 0.5 s later.
            if (firstAt >= 0f && Time.time - firstAt >= 5f)
            {
                Say("impatient", "Her Impatience is growing,", Green, 0f, "imp");
                Say("weaken", "Weaken your soul.", Light, 0.5f, "imp");
            }
        }
    }
}
