using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RainCycler
{
    /// <summary>
    /// Clothes hang loose while the body is affected by certain buffs, items or
    /// held skills: a DynamicBone is put on the model while the effect is active
    /// and faded out and removed when it ends. Lobby mannequins can get the same.
    ///
    /// Whether anything jiggles is read from the game's own buff and item lists,
    /// so any way the effect appears counts. It stays on while one of them is
    /// present and only goes when all have gone.
    /// </summary>
    internal static class Floppy
    {
        private static readonly string[] buffs = new[]
        {
            "TearGasBerserk", "Fracture", "Blight",
            "TeleportOnLowHealthActive", "KnockbackFinGuaranteedCritDebuff",
            "KnockUpHitEnemiesJuggleCount", "KnockUpHitEnemies",
            "Entangle", "LunarSecondaryRoot", "NanoBug", "NullifyStack",
            "TransferDebuffOnHit",
        };
        private static float next;
        private static MethodInfo setWeight;
        private static bool setWeightSearched;
        // Void elite buff: counted only when it turns on after a body has been
        // around for a while, and then held for 1.5 seconds.
        private static readonly Dictionary<CharacterBody, float> voidUntil = new Dictionary<CharacterBody, float>();
        private static readonly Dictionary<CharacterBody, bool> hadVoid = new Dictionary<CharacterBody, bool>();
        private static readonly Dictionary<CharacterBody, float> firstSeen = new Dictionary<CharacterBody, float>();
        // What is jiggling right now, and how far through arriving or leaving it is.
        private static readonly Dictionary<Object, Bone> bones = new Dictionary<Object, Bone>();
        private static readonly Dictionary<CharacterBody, float> lastHealth = new Dictionary<CharacterBody, float>();
        private static readonly Dictionary<CharacterBody, float> hitUntil = new Dictionary<CharacterBody, float>();

        public static void Tick()
        {
            // With both features off, every bone starts fading out instead of being removed at
            // once.
            if (!RainCyclerPlugin.FloppyEnabled.Value && !RainCyclerPlugin.ModHeresyAnims.Value)
            {
                if (bones.Count > 0) ReleaseAll();
                return;
            }
            if (Time.unscaledTime < next) return;
            // Body checks run ten times a second; weights are still moved every frame in Frame.
            next = Time.unscaledTime + 0.1f;
            try
            {
                Forget();
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                {
                    if (!body || !body.modelLocator) continue;
                    // Effect-driven jiggle needs a live, standing body and FloppyEnabled; skill
                    // holds are worked out separately below.
                    bool wanted = body.healthComponent && body.healthComponent.alive
                        && !Ragdoll.IsFallen(body) && RainCyclerPlugin.FloppyEnabled.Value && Wanted(body);
                    bool quick = false;
                    float hb = body.healthComponent && body.healthComponent.alive && !Ragdoll.IsFallen(body)
                        ? HeresyStrength(body, out quick) : 0f;
                    // A short skill hold on its own fades in and out quickly.
                    bool tail = hb > 0f && !wanted && quick;
                    bool want = wanted || hb > 0f;
                    bool has = bones.ContainsKey(body);
                    if (want && has)
                    {
                        // Max is full strength for an effect, otherwise the hold's strength; Fade
                        // of 0.15 makes a quick hold leave fast.
                        Bone h = bones[body]; h.Max = wanted ? 1f : hb; h.Fade = tail ? 0.15f : 1f;
                        StopFading(body);
                    }
                    else if (want)
                    {
                        // A quick hold fades in over 0.1s, anything else over 0.5s.
                        AddBones(body, body.modelLocator.modelTransform ? body.modelLocator.modelTransform.gameObject : null, tail ? 0.1f : 0.5f);
                        if (bones.TryGetValue(body, out Bone nb)) { nb.Max = wanted ? 1f : hb; nb.Fade = tail ? 0.15f : 1f; }
                    }
                    else if (has) RemoveBones(body);
                }
            }
            catch (System.Exception e)
            {
                RainCyclerPlugin.Log.LogWarning("Floppy failed: " + e.Message);
            }
            try { LobbyTick(); } catch (System.Exception) { }
        }

        private static void AddBones(Object key, GameObject model, float fadeIn)
        {
            Transform root = model ? TryFindRoot(model) : null;
            // With no root bone an empty Bone is stored, so the body counts as handled and Frame
            // drops it on its next pass.
            if (!root) { bones[key] = new Bone(); return; }
            DynamicBone d = root.gameObject.AddComponent<DynamicBone>();
            d.m_Root = root;
            d.m_UpdateRate = 60f; d.m_UpdateMode = DynamicBone.UpdateMode.Normal;
            d.m_Damping = 0.344f; d.m_DampingDistrib = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            d.m_Elasticity = 0.1f; d.m_ElasticityDistrib = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            Bone bone = new Bone { Db = d, Born = Time.time, In = fadeIn };
            bones[key] = bone;
            // With a fade-in, the bone starts at zero weight so it does not pop on.
            Apply(bone, fadeIn > 0f ? 0f : 1f);
        }

        private static float WeightOf(Bone b)
        {
            if (b.OutAt >= 0f)
                return Mathf.Clamp01(b.OutFrom * (1f - (Time.time - b.OutAt) / b.Fade)) * b.Max;
            // Fading in grows from zero to Max over In seconds; e.g. In 0.5 and 0.25s since Born
            // gives half of Max.
            return (b.In > 0f ? Mathf.Clamp01((Time.time - b.Born) / b.In) : 1f) * b.Max;
        }

        private static void Apply(Bone b, float w)
        {
            // Changes under 0.004 are skipped to avoid touching the component every frame for
            // nothing.
            if (!b.Db || Mathf.Abs(w - b.Last) < 0.004f) return;
            b.Last = w;
            // Use DynamicBone's own weight where it has one, otherwise loosen the elasticity.
            try
            {
                // The method is looked up once and the result, found or not, is kept.
                if (!setWeightSearched) { setWeightSearched = true; setWeight = typeof(DynamicBone).GetMethod("SetWeight", new[] { typeof(float) }); }
                if (setWeight != null) setWeight.Invoke(b.Db, new object[] { w });
                else b.Db.m_Elasticity = Mathf.Lerp(1f, 0.1f, w);
            }
            catch (System.Exception) { b.Db.m_Elasticity = Mathf.Lerp(1f, 0.1f, w); }
        }

        private static void RemoveBones(Object key)
        {
            if (!bones.TryGetValue(key, out Bone b)) return;
            if (!b.Db) { bones.Remove(key); return; }
            // Already fading; restarting would reset the fade and make the weight jump.
            if (b.OutAt >= 0f) return;
            // Stored as a fraction of Max so the fade-out starts from the weight already reached.
            b.OutFrom = b.Max > 0f ? WeightOf(b) / b.Max : 0f;
            b.OutAt = Time.time;
        }

        /// <summary>Bring a fading bone back, carrying on from the weight it
        /// has reached so it does not jump.</summary>
        private static void StopFading(Object key)
        {
            if (!bones.TryGetValue(key, out Bone b) || b.OutAt < 0f) return;
            float k = b.Max > 0f ? WeightOf(b) / b.Max : 0f;
            b.OutAt = -1f;
            // A short fade-out means a quick hold, so it comes back with the short fade-in too.
            b.In = b.Fade < 0.5f ? 0.1f : 0.5f;
            // Born is moved back so WeightOf starts at the reached fraction; e.g. k 0.4 and In 0.5
            // puts Born 0.2s in the past.
            b.Born = Time.time - k * b.In;
        }

        /// <summary>Every frame: move each bone's weight along and drop the
        /// ones that have faded out or whose owner is gone.</summary>
        public static void Frame()
        {
            if (bones.Count == 0) return;
            List<Object> gone = null;
            foreach (KeyValuePair<Object, Bone> kv in bones)
            {
                Bone b = kv.Value;
                // Destroyed owners or components are collected and removed after the loop, since
                // the dictionary cannot change while it is being walked.
                if (!kv.Key || !b.Db) { (gone ?? (gone = new List<Object>())).Add(kv.Key); continue; }
                float w = WeightOf(b);
                if (b.OutAt >= 0f && w <= 0.001f)
                {
                    Object.Destroy(b.Db);
                    (gone ?? (gone = new List<Object>())).Add(kv.Key);
                    continue;
                }
                Apply(b, w);
            }
            if (gone != null) foreach (Object k in gone) bones.Remove(k);
        }

        private static float nextLobby;
        private static System.Type slotType;
        private static bool slotSearched;

        private static void LobbyTick()
        {
            bool lobby = SceneManager.GetActiveScene().name == "lobby";
            HashSet<Transform> want = new HashSet<Transform>();
            // The lineup is checked twice a second; in between, the lobby is left alone.
            if (lobby && Time.unscaledTime >= nextLobby)
            {
                nextLobby = Time.unscaledTime + 0.5f;
                bool front = false;
                // Mannequins only jiggle when the chosen difficulty is Easy; any failure reading
                // the rulebook counts as no.
                try { front = PreGameController.instance && PreGameController.instance.readOnlyRuleBook.FindDifficulty() == DifficultyIndex.Easy; } catch (System.Exception) { }
                if (front) foreach (Object slot in FindSlots())
                {
                    Transform m = MannequinOf(slot);
                    if (m) want.Add(m);
                }
            }
            else if (lobby) return;
            // Outside the lobby the set is empty, so every mannequin bone below is faded out.
            foreach (Transform m in want)
            {
                if (!bones.ContainsKey(m)) AddBones(m, m.gameObject, 2f);
                else StopFading(m);
            }
            foreach (Object key in new List<Object>(bones.Keys))
            {
                // Only mannequins are keyed by transform; bodies are left to Tick.
                if (key is Transform t && !want.Contains(t)) RemoveBones(key);
            }
        }

        /// <summary>The lobby lineup slots, found by type name in the game's assembly.</summary>
        private static Object[] FindSlots()
        {
            if (!slotSearched)
            {
                slotSearched = true;
                foreach (System.Type t in typeof(CharacterBody).Assembly.GetTypes())
                    if (t.Name == "SurvivorMannequinSlotController") { slotType = t; break; }
                if (slotType == null) RainCyclerPlugin.Log.LogInfo("Lobby display slots not found; lobby floppy is off.");
            }
            // When the type is missing an empty array is returned, so the lobby lineup simply gets
            // no bones.
            return slotType != null ? Object.FindObjectsOfType(slotType) as Object[] : new Object[0];
        }

        private static Transform MannequinOf(Object slot)
        {
            System.Type t = slot.GetType();
            // Read as a field first and then as a property, so either form of the member is found.
            FieldInfo fi = t.GetField("mannequinInstanceTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (fi != null) return fi.GetValue(slot) as Transform;
            PropertyInfo pi = t.GetProperty("mannequinInstanceTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return pi != null ? pi.GetValue(slot, null) as Transform : null;
        }

        /// <summary>The model's root bone: a named child of its ChildLocator, or
        /// else the root bone of its skinned mesh.</summary>
        private static Transform TryFindRoot(GameObject prefab)
        {
            ChildLocator locator = prefab.GetComponentInChildren<ChildLocator>();
            if (locator)
            {
                // Names are tried in this order; the first child found wins.
                Transform t = locator.FindChild("Base");
                if (t) return t;
                t = locator.FindChild("Root");
                if (t) return t;
                t = locator.FindChild("ROOT");
                if (t) return t;
            }
            SkinnedMeshRenderer smr = prefab.GetComponentInChildren<SkinnedMeshRenderer>();
            return smr ? smr.rootBone : null;
        }

        public static void HeresyUsed(RoR2.CharacterBody body, RoR2.SkillSlot slot, RoR2.GenericSkill skill)
        {
            if (!body || !RainCyclerPlugin.ModHeresyAnims.Value) return;
            float now = Time.time;
            Hold h = new Hold { Slot = slot, Skill = skill, Last = now };
            // Special holds 1.5s, Utility 0.35s and any other slot 0.2s from the moment of use.
            h.Until = slot == RoR2.SkillSlot.Special ? now + 1.5f
                : slot == RoR2.SkillSlot.Utility ? now + 0.35f
                : now + 0.2f;
            // One hold per body; a new skill use replaces the previous one.
            holds[body] = h;
        }

        private static float HeresyStrength(RoR2.CharacterBody body, out bool quick)
        {
            quick = true;
            if (!holds.TryGetValue(body, out Hold h)) return 0f;
            float now = Time.time;
            bool live;
            switch (h.Slot)
            {
                // A primary stays live while it has stock and was used within the last half
                // second.
                case RoR2.SkillSlot.Primary: live = h.Skill && h.Skill.stock > 0 && now < h.Last + 0.5f; break;
                // The secondary lasts while its key is held, and at least until its own end time.
                case RoR2.SkillSlot.Secondary: live = body.inputBank && body.inputBank.skill2.down && now < h.Last + 8f;
                    if (!live) live = now < h.Until; break;
                default: live = now < h.Until; break;
            }
            // An ended hold is removed here, so strength is worked out from scratch on the next
            // use.
            if (!live) { holds.Remove(body); return 0f; }
            // Only the special counts as a long hold; all others fade as quick ones.
            if (h.Slot == RoR2.SkillSlot.Special) { quick = false; return 0.3f; }
            if (h.Slot == RoR2.SkillSlot.Secondary) return 0.2f;
            if (h.Slot == RoR2.SkillSlot.Primary && h.Skill)
            {
                // Grows as stock is spent: (maxStock - stock) over (maxStock - 1),
                // scaled up once the skill holds more than twelve.
                int ms = Mathf.Max(2, h.Skill.maxStock);
                // With at least two as maxStock the divisor is never zero; e.g. maxStock 4 and
                // stock 1 gives 3/3 = 1.
                float grow = Mathf.Clamp01((ms - h.Skill.stock) / (float)(ms - 1));
                // Above twelve stock the strength scales up; e.g. maxStock 24 doubles 0.24 to 0.48
                // at full grow.
                return 0.24f * Mathf.Max(1f, ms / 12f) * grow;
            }
            return 0.12f;
        }

        private static bool Wanted(CharacterBody body)
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            bool isPlayer = user != null && user.cachedBody == body;
            // The void elite buff counts only when it turns on more than 1.5s
            // after the body was first seen, and then for 1.5s. Tracked before the other checks
            // can return, so a switch made while one of them holds is not seen again later.
            float now = Time.time;
            var voidBf = Swapper.BuffIndexOf("EliteVoid");
            bool v = Swapper.HasBuff(body, voidBf);
            // A body not seen before counts as having had no void buff.
            hadVoid.TryGetValue(body, out bool was);
            hadVoid[body] = v;
            if (!firstSeen.ContainsKey(body)) firstSeen[body] = now;
            // Only the switch from off to on counts, so a body that spawns with the buff never
            // triggers it.
            if (v && !was && now - firstSeen[body] > 1.5f) voidUntil[body] = now + 1.5f;
            // The Goobo hit is read here too, so a jump made while another effect holds is seen.
            bool gooboHit = body.inventory && HasGoobo(body) && Time.time < HitUntil(body);
            // Any one of the buffs is enough.
            foreach (string name in buffs)
            {
                // NanoBug is ignored for the local player while Swapper.FlashUntil has not passed.
                if (name == "NanoBug" && isPlayer && Time.time < Swapper.FlashUntil) continue;
                if (Swapper.HasBuff(body, Swapper.BuffIndexOf(name))) return true;
            }
            if (body.inventory)
            {
                if (Swapper.CountItem(body, "SlipperyGround") > 0) return true;
                if (gooboHit) return true;
            }
            // A Goobo clone at half health or less.
            if (IsGooboClone(body) && body.healthComponent && body.healthComponent.combinedHealthFraction < 0.5f) return true;
            if (voidUntil.TryGetValue(body, out float u) && now < u) return true;
            return false;
        }

        /// <summary>The hit is a drop in health plus shield. For a player the
        /// mark holds until a jump clears it; for anyone else it lasts half a
        /// second.</summary>
        private static float HitUntil(CharacterBody body)
        {
            HealthComponent hc = body.healthComponent;
            if (!hc) return 0f;
            float cur = hc.health + hc.shield;
            bool isPlayer = body.isPlayerControlled;
            if (lastHealth.TryGetValue(body, out float was) && cur < was - 0.01f)
                hitUntil[body] = isPlayer ? float.MaxValue : Time.time + 0.5f;
            if (isPlayer && hitUntil.TryGetValue(body, out float t) && t > Time.time
                && body.inputBank && body.inputBank.jump.down) hitUntil[body] = 0f; // lift off and it comes off
            // Stored every time so each call compares against the previous reading.
            lastHealth[body] = cur;
            return hitUntil.TryGetValue(body, out float u) ? u : 0f;
        }

        private static bool HasGoobo(CharacterBody body)
        {
            EquipmentSlot eq = body.equipmentSlot;
            if (!eq) return false;
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(eq.equipmentIndex);
            return def && def.name == "GummyClone";
        }

        /// <summary>A Goobo clone, told by its master's name, lower-cased
        /// before matching.</summary>
        private static bool IsGooboClone(CharacterBody body)
        {
            CharacterMaster m = body.master;
            // Lower-cased first so the match ignores case.
            return m && m.name.ToLowerInvariant().Contains("gummyclone");
        }

        /// <summary>
        /// OutAt of -1 means not fading; Last of -1 makes sure the first Apply always writes.
        /// </summary>
        private sealed class Bone { public DynamicBone Db; public float Born, In, OutAt = -1f, OutFrom = 1f, Last = -1f, Max = 1f, Fade = 1f; }
        private sealed class Hold { public RoR2.SkillSlot Slot; public RoR2.GenericSkill Skill; public float Until, Last; }
        private static readonly Dictionary<RoR2.CharacterBody, Hold> holds = new Dictionary<RoR2.CharacterBody, Hold>();

        private static void ReleaseAll()
        {
            foreach (Object key in new List<Object>(bones.Keys)) RemoveBones(key);
        }

        /// <summary>Drop the tracking entries of bodies that no longer exist.</summary>
        private static void Forget()
        {
            List<CharacterBody> dead = null;
            foreach (CharacterBody b in lastHealth.Keys) if (!b) (dead ?? (dead = new List<CharacterBody>())).Add(b);
            // Bodies already collected are skipped so each one is removed only once.
            foreach (CharacterBody b in hitUntil.Keys) if (!b && (dead == null || !dead.Contains(b))) (dead ?? (dead = new List<CharacterBody>())).Add(b);
            if (dead != null) foreach (CharacterBody b in dead) { lastHealth.Remove(b); hitUntil.Remove(b); }

            List<CharacterBody> deadVoid = null;
            foreach (CharacterBody b in voidUntil.Keys) if (!b) (deadVoid ?? (deadVoid = new List<CharacterBody>())).Add(b);
            foreach (CharacterBody b in hadVoid.Keys) if (!b && (deadVoid == null || !deadVoid.Contains(b))) (deadVoid ?? (deadVoid = new List<CharacterBody>())).Add(b);
            foreach (CharacterBody b in firstSeen.Keys) if (!b && (deadVoid == null || !deadVoid.Contains(b))) (deadVoid ?? (deadVoid = new List<CharacterBody>())).Add(b);
            if (deadVoid != null) foreach (CharacterBody b in deadVoid) { voidUntil.Remove(b); hadVoid.Remove(b); firstSeen.Remove(b); }
            // Holds too: HeresyStrength only sees live bodies, so a gone body's hold would stay.
            foreach (CharacterBody b in new List<CharacterBody>(holds.Keys)) if (!b) holds.Remove(b);
        }
    }
}
