/*
 * Turns a character model's existing Rigidbody bones into a temporary physics ragdoll, then puts
 * every saved setting back. Begin records each bone's physics flags, layer, colliders and local
 * pose in an Active entry keyed by the CharacterBody, then frees the bones. End removes that entry
 * and restores them. Pin runs each LateUpdate and keeps an optional kinematic top bone following
 * the model. FakeDeath wraps all of this in a coroutine that locks the state machines, ragdolls,
 * spawns an effect, waits, and undoes everything, using the fallen set to refuse overlapping runs;
 * both collections are static and shared by all characters.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RainCycler
{
    /// <summary>
    /// Ragdoll for enemies and the survivors. For a few seconds the model's bones become
    /// loose Rigidbodies. Nothing is parented: the bones are Rigidbodies on their own
    /// transforms, so Transform.parent is never touched.
    /// </summary>
    internal static class Ragdoll
    {
        /// <summary>
        /// One bone's settings as they were before Begin changed them, so End can put back exactly
        /// those values.
        /// </summary>
        private sealed class Saved
        {
            public Rigidbody Body;
            public bool Kinematic;
            public bool DetectCollisions;
            public int Layer;
            /// <summary>
            /// Only the colliders on the bone's own GameObject; ColliderOn holds their enabled
            /// flags at the same indexes.
            /// </summary>
            public Collider[] Colliders;
            public bool[] ColliderOn;
            public Transform Transform;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
        }

        /// <summary>
        /// Everything one ragdolled character needs for End and Pin; it lives in the active
        /// dictionary from a successful Begin until End, or until Pin drops a destroyed body.
        /// </summary>
        private sealed class Active
        {
            public readonly List<Saved> Parts = new List<Saved>();
            public Animator Animator;
            public bool AnimatorWasOn;
            public Transform Model;
            public Rigidbody Pin;         // the ragdolled bone kept on the character
            public Vector3 PinLocalPosition;   // its offset from the model origin
            public Quaternion PinLocalRotation;
        }

        /// <summary>
        /// An entry here means the character is ragdolled, and Begin refuses a second ragdoll for
        /// the same body.
        /// </summary>
        private static readonly Dictionary<CharacterBody, Active> active =
            new Dictionary<CharacterBody, Active>();

        // who is in the Fake Death pause right now
        static readonly HashSet<CharacterBody> fallen = new HashSet<CharacterBody>();

        /// <summary>
        /// Unity's bool conversion makes a destroyed body count as false, so a destroyed body
        /// always gives false here.
        /// </summary>
        public static bool IsActive(CharacterBody body) =>
            body && active.ContainsKey(body);

        public static bool IsFallen(CharacterBody body) =>
            body && fallen.Contains(body);

        public static bool Begin(CharacterBody body, bool puppet)
        {
            try
            {
                // A destroyed or already ragdolled body is left unchanged and the caller gets
                // false.
                if (!body || active.ContainsKey(body)) return false;

                Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
                if (!model) return false;
                Rigidbody[] bodies = model.GetComponentsInChildren<Rigidbody>(true);
                // A model with zero or one Rigidbody has nothing to ragdoll, so it is left alone.
                if (bodies.Length < 2) return false;

                Active act = new Active
                {
                    Model = model,
                    Animator = model.GetComponentInChildren<Animator>()
                };
                // NameToLayer gives -1 when no such layer exists; the layer change below is then
                // skipped and each bone keeps its own layer.
                int ragdollLayer = LayerMask.NameToLayer("Ragdoll");
                Rigidbody anchor = null;
                int anchorDepth = int.MaxValue;

                foreach (Rigidbody r in bodies)
                {
                    Collider[] cols = r.GetComponents<Collider>();
                    Saved s = new Saved
                    {
                        Body = r,
                        Kinematic = r.isKinematic,
                        DetectCollisions = r.detectCollisions,
                        Layer = r.gameObject.layer,
                        Colliders = cols,
                        ColliderOn = new bool[cols.Length],
                        Transform = r.transform,
                        LocalPosition = r.transform.localPosition,
                        LocalRotation = r.transform.localRotation
                    };
                    for (int i = 0; i < cols.Length; i++) s.ColliderOn[i] = cols[i].enabled;
                    act.Parts.Add(s);

                    // the highest bone in the skeleton holds the rest of it up
                    int depth = 0;
                    // Depth counts transforms from the bone up to, but not including, the model,
                    // so a bone at model/Armature/Pelvis gives 2 (Pelvis, Armature). Only a
                    // strictly smaller depth replaces the anchor, so among equally high bones the
                    // first one found wins.
                    for (Transform t = r.transform; t && t != model; t = t.parent) depth++;
                    if (depth < anchorDepth) { anchorDepth = depth; anchor = r; }
                }

                // A running Animator would keep posing the bones each frame against the physics;
                // its previous flag is saved so End turns it back on only if it was on.
                if (act.Animator)
                {
                    act.AnimatorWasOn = act.Animator.enabled;
                    act.Animator.enabled = false;
                }

                Vector3 velocity = Vector3.zero;
                // Looked up by type name; without a motor the velocity stays zero. Puppet ragdolls
                // never read it, and they leave each body's velocity as it is.
                Component motor = body.GetComponent("CharacterMotor");
                if (motor != null && !puppet) velocity = Swapper.ReadVelocity(motor);

                // Every bone gets the same velocity, so the limp body carries on with the
                // character's motion.
                foreach (Saved s in act.Parts)
                {
                    s.Body.isKinematic = false;
                    s.Body.detectCollisions = true;
                    if (!puppet) s.Body.velocity = velocity;

                    if (ragdollLayer >= 0) s.Body.gameObject.layer = ragdollLayer;
                    foreach (Collider col in s.Colliders)
                        if (col) col.enabled = true;
                }

                // Keep the top bone on the character: kinematic, and moved with the
                // character's position and rotation each LateUpdate, while the rest
                // ragdolls under it.
                if (puppet && anchor)
                {
                    act.Pin = anchor;
                    // The offset is stored in model space so that Pin can rebuild the bone's world
                    // pose after the model moves or turns.
                    act.PinLocalPosition = model.InverseTransformPoint(anchor.position);
                    act.PinLocalRotation = Quaternion.Inverse(model.rotation) * anchor.rotation;
                    // Kinematic, so physics no longer moves this bone while every other bone stays
                    // dynamic.
                    anchor.isKinematic = true;
                }

                // The body is registered only after every step above succeeded; an exception lands
                // in the catch and returns false without an entry.
                active[body] = act;
                return true;
            }
            catch (System.Exception ex)
            {
                RainCyclerPlugin.Log.LogWarning("Ragdoll failed: " + ex.Message);
                return false;
            }
        }

        public static void End(CharacterBody body)
        {
            Active act;
            // The entry is removed before restoring, so even a failure while restoring leaves the
            // character no longer counted as ragdolled.
            if (!body || !active.TryGetValue(body, out act)) return;
            active.Remove(body);

            try
            {
                foreach (Saved s in act.Parts)
                {
                    if (!s.Body) continue;
                    // The bone is held kinematic while its collisions, layer and colliders are put
                    // back, and its saved kinematic flag is applied last.
                    s.Body.isKinematic = true;
                    s.Body.detectCollisions = s.DetectCollisions;
                    s.Body.gameObject.layer = s.Layer;
                    for (int i = 0; i < s.Colliders.Length; i++)
                        if (s.Colliders[i]) s.Colliders[i].enabled = s.ColliderOn[i];
                    s.Body.isKinematic = s.Kinematic;
                    // Moves the bone back to the local pose saved in Begin, undoing wherever
                    // physics left it.
                    if (s.Transform)
                    {
                        s.Transform.localPosition = s.LocalPosition;
                        s.Transform.localRotation = s.LocalRotation;
                    }
                }
                // The Animator is re-enabled only if it was on at Begin; one that was already off
                // stays off.
                if (act.Animator && act.AnimatorWasOn) act.Animator.enabled = true;
            }
            catch (System.Exception ex)
            {
                RainCyclerPlugin.Log.LogWarning("Ending ragdoll failed: " + ex.Message);
            }
        }

        /// <summary>LateUpdate, after the character has moved: keep the pinned
        /// body bone glued to the character.</summary>
        public static void Pin()
        {
            if (active.Count == 0) return;
            List<CharacterBody> dead = null;
            foreach (KeyValuePair<CharacterBody, Active> kv in active)
            {
                // Entries can't be removed while the dictionary is being enumerated, so destroyed
                // keys are collected and removed after the loop. The list is allocated only when
                // needed.
                if (!kv.Key) { (dead ?? (dead = new List<CharacterBody>())).Add(kv.Key); continue; }
                Active act = kv.Value;
                // Only puppet ragdolls have a Pin; other entries are just checked for destruction.
                if (act.Pin && act.Model)
                {
                    // This reverses the conversion done in Begin. For example, with an offset of
                    // (0,1,0) and an unrotated model at (5,0,5), the bone is placed at (5,1,5).
                    act.Pin.position = act.Model.TransformPoint(act.PinLocalPosition);
                    act.Pin.rotation = act.Model.rotation * act.PinLocalRotation;
                }
            }
            if (dead != null) foreach (CharacterBody b in dead) active.Remove(b);
        }

        /// <summary>
        /// Makes the character fall for a moment: locked, limp, then it gets back up
        /// and is free to act.
        /// </summary>
        public static void FakeDeath(CharacterBody body, float seconds = 1.5f)
        {
            // Skips destroyed bodies, a fake death already in progress, and a character already
            // ragdolled another way, so two fake deaths never overlap.
            if (!body || fallen.Contains(body) || active.ContainsKey(body)) return;
            RainCyclerPlugin.Instance.StartCoroutine(FakeDeathRoutine(body, seconds));
        }

        /// <summary>
        /// Runs on the plugin instance; the body stays in fallen for the whole duration and is
        /// removed only in the finally block.
        /// </summary>
        static System.Collections.IEnumerator FakeDeathRoutine(CharacterBody body,
                                                               float seconds)
        {
            fallen.Add(body);
            try
            {
                // The state machines are held first, then the ragdoll starts with the character's
                // velocity and no pin, then the effect plays. Begin's result is not checked; if it
                // made no entry, End simply returns.
                Lock(body, true);
                Begin(body, false);
                Tentabauble(body);
                // Uses scaled game time, so the wait stretches when the time scale drops; the loop
                // also ends early once the body is destroyed.
                float end = Time.time + seconds;
                while (Time.time < end && body) yield return null;
            }
            finally
            {
                // Runs when the wait ends or an exception leaves the try. The bones are restored
                // before Lock releases the state machines, and the release and effects are skipped
                // for a destroyed body.
                End(body);
                if (body)
                {
                    Lock(body, false);
                    Swapper.PlayEffect(body, false);
                    Swapper.NanoFlash(body, true, false);
                }
                fallen.Remove(body);
            }
        }

        /// <summary>
        /// The cached prefab and whether it was searched for. A failed search is never retried,
        /// because the flag stays true.
        /// </summary>
        static GameObject tentabauble;
        static bool tentabaubleSearched;

        static void Tentabauble(CharacterBody body)
        {
            try
            {
                if (!tentabaubleSearched)
                {
                    tentabaubleSearched = true;
                    // Scans every loaded GameObject, including assets outside the scene, for a
                    // name containing "tentabauble" in any case that also has an EffectComponent;
                    // the first match is kept.
                    foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                    {
                        if (!go) continue;
                        string n = go.name.ToLowerInvariant();
                        if (n.Contains("tentabauble") && go.GetComponent<EffectComponent>()) { tentabauble = go; break; }
                    }
                    if (!tentabauble) RainCyclerPlugin.Log.LogInfo("No Tentabauble effect prefab found.");
                }
                if (!tentabauble || !body) return;
                // Spawned at the body's centre and scaled to its radius; the transmit flag is true
                // only when this instance runs a network server.
                EffectManager.SpawnEffect(tentabauble,
                    new EffectData { origin = body.corePosition, scale = body.radius },
                    NetworkServer.active);
            }
            catch (System.Exception ex)
            {
                RainCyclerPlugin.Log.LogWarning("Tentabauble failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Holds or releases the character's state machines so it really stays down.
        /// </summary>
        static void Lock(CharacterBody body, bool locked)
        {
            try
            {
                // Only the state machines on the body's own GameObject are affected.
                EntityStateMachine[] machines = body.GetComponents<EntityStateMachine>();
                foreach (EntityStateMachine esm in machines)
                {
                    if (!esm) continue;
                    // While locked, the "Body" machine goes to Idle; on release it goes back to
                    // its main state. Every other machine is reset to its main state when locking,
                    // which cuts short whatever it was doing, and is left alone on release.
                    if (esm.customName == "Body")
                    {
                        if (locked) esm.SetNextState(new Idle());
                        else esm.SetNextStateToMain();
                    }
                    else if (locked)
                    {
                        esm.SetNextStateToMain();
                    }
                }
            }
            catch (System.Exception ex)
            {
                RainCyclerPlugin.Log.LogWarning("Locking the body failed: " + ex.Message);
            }
        }
    }
}
