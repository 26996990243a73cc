/*
 * Builds a cosmetic ragdoll when the fighter dies. Spawn clones the live visual, freezes its
 * animation, adds rigidbodies, colliders and joints to fifteen named bones, gives every piece the
 * body's capped velocity, hides the original, and then applies the death impulse once.
 * NejiBody.corpse ensures only one ragdoll per body. A static queue keeps at most six corpses
 * alive, and each corpse also destroys itself after twelve seconds.
 */
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace YoungNeji {
    // MP-03 fatal-only cosmetic physics presentation. No component is authoritative.
    // The death impulse is scaled down and entered as a velocity change.
    public class RagdollRC : MonoBehaviour {
        public Rigidbody[] pieces;
        public bool impulseApplied;
        float expires;
        static readonly Queue<RagdollRC> live = new Queue<RagdollRC>();
        /// <summary>
        /// Does nothing when the body has no NejiBody, already has a corpse, or has no visual.
        /// Setting corpse early makes a second call for the same death a no-op.
        /// </summary>
        public static void Spawn(CharacterBody body, Visual visual) {
            NejiBody state = body.GetComponent<NejiBody>();
            if (!state || state.corpse || !visual) return;
            state.deathStarted = true;
            DeathReliability.Cleanup(body);
            NejiVoice v = body.GetComponent<NejiVoice>(); if (v) v.enabled = false;
            OwnedFx fx = body.GetComponent<OwnedFx>(); if (fx) fx.Clear();
            // Carried-over speed is capped at 9: a velocity of 20 upward becomes 9 upward.
            Vector3 cappedVelocity = body.characterMotor ? Vector3.ClampMagnitude(body.characterMotor.velocity, 9f) : Vector3.zero;
            visual.player.Stop(); visual.player.enabled = false; visual.enabled = false;
            GameObject go = Instantiate(visual.gameObject, visual.transform.position, visual.transform.rotation);
            go.name = "Young Neji cosmetic ragdoll";
            go.transform.localScale = visual.transform.lossyScale;
            Visual v2 = go.GetComponent<Visual>(); v2.enabled = false;
            UnityEngine.Animation legacy = go.GetComponent<UnityEngine.Animation>(); legacy.Stop(); legacy.enabled = false;
            var r = go.AddComponent<RagdollRC>(); state.corpse = r; r.expires = Time.time + 12f;
            // A newly instantiated model respects the original template's renderer setting.
            // A deactivated template should not produce an uncleaned bind-pose corpse.
            go.SetActive(true);
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true)) { rend.enabled = true; rend.forceRenderingOff = false; }
            foreach (var sm in body.GetComponents<EntityStateMachine>()) if (sm.customName == "Weapon") sm.SetNextStateToMain();
            // Lookups such as bones[n] throw if the visual lacks any of the listed bone names.
            var bones = v2.bones.ToDictionary(t => t.name, t => t);
            Dictionary<string, Rigidbody> map = new Dictionary<string, Rigidbody>();
            foreach (var n in new[] { "pelvis", "chest", "head", "upper_arm.L", "forearm.L", "hand.L", "upper_arm.R", "forearm.R", "hand.R", "thigh.L", "shin.L", "foot.L", "thigh.R", "shin.R", "foot.R" }) {
                Transform t = bones[n];
                t.gameObject.layer = LayerIndex.debris.intVal;
                Rigidbody rb = t.gameObject.AddComponent<Rigidbody>();
                // Torso pieces weigh 10, the head 4, and limbs 2.
                rb.mass = (n == "pelvis" || n == "chest") ? 10 : (n == "head" ? 4 : 2);
                rb.drag = .15f; rb.angularDrag = 1f; rb.maxAngularVelocity = 9f; rb.maxDepenetrationVelocity = 3f;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                rb.solverIterations = 12; rb.solverVelocityIterations = 4;
                map[n] = rb;
                // Each bone's next bone in its chain: upper arm to forearm to hand, thigh to shin
                // to foot, pelvis to chest, chest to neck. Head, hands and feet have none and get
                // a sphere instead of a capsule.
                string next = n.StartsWith("upper_arm") ? n.Replace("upper_arm", "forearm") : n.StartsWith("forearm") ? n.Replace("forearm", "hand") : n.StartsWith("thigh") ? n.Replace("thigh", "shin") : n.StartsWith("shin") ? n.Replace("shin", "foot") : n == "pelvis" ? "chest" : n == "chest" ? "neck" : null;
                // Keep cosmetic terrain collision away from parent-bone joint motion.
                GameObject contactCapsule = new GameObject("Cosmetic terrain collider");
                contactCapsule.layer = LayerIndex.debris.intVal;
                contactCapsule.transform.SetParent(t, false);
                float contactRadius = n == "head" ? .13f : n == "chest" ? .15f : n == "pelvis" ? .13f : n.StartsWith("thigh") ? .085f : .06f;
                if (next != null) {
                    Vector3 connected = t.InverseTransformPoint(bones[next].position);
                    // The capsule sits halfway to the next bone and points at it.
                    contactCapsule.transform.localPosition = connected * .5f;
                    contactCapsule.transform.localRotation = Quaternion.FromToRotation(Vector3.up, connected.normalized);
                    CapsuleCollider c = contactCapsule.AddComponent<CapsuleCollider>();
                    // Height is 94% of the bone length but never less than the diameter. For a 0.4
                    // m forearm with radius 0.06, that is max(0.12, 0.376) = 0.376.
                    c.direction = 1; c.radius = contactRadius; c.height = Mathf.Max(contactRadius * 2f, connected.magnitude * .94f);
                } else {
                    contactCapsule.AddComponent<SphereCollider>().radius = contactRadius;
                }
            }
            foreach (var kv in map) {
                if (kv.Key == "pelvis") continue;
                Transform parent = kv.Value.transform.parent;
                while (parent && !map.Values.Any(l => l.transform == parent)) parent = parent.parent;
                if (!parent) parent = bones["pelvis"];
                CharacterJoint j = kv.Value.gameObject.AddComponent<CharacterJoint>();
                j.connectedBody = parent.GetComponent<Rigidbody>();
                j.anchor = Vector3.zero; j.autoConfigureConnectedAnchor = true;
                j.enableCollision = false; j.enablePreprocessing = false;
                j.enableProjection = true; j.projectionDistance = .03f; j.projectionAngle = 8f;
                j.axis = Vector3.right; j.swingAxis = Vector3.forward;
                j.lowTwistLimit = new SoftJointLimit { limit = -30f };
                j.highTwistLimit = new SoftJointLimit { limit = 30f };
                // Shins swing up to 70° on one axis but only 8° on the other. Other joints get 45°
                // and 30°, with ±30° twist.
                j.swing1Limit = new SoftJointLimit { limit = kv.Key.StartsWith("shin") ? 70f : 45f };
                j.swing2Limit = new SoftJointLimit { limit = kv.Key.StartsWith("shin") ? 8f : 30f };
            }
            Collider[] local = go.GetComponentsInChildren<Collider>();
            // The pieces never collide with each other. They also ignore every live character's
            // colliders, including the dying body's own.
            foreach (Collider a in local) foreach (Collider b in local) if (a != b) Physics.IgnoreCollision(a, b, true);
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList) if (other)
                foreach (Collider col in other.GetComponentsInChildren<Collider>()) foreach (Collider mine in local) Physics.IgnoreCollision(mine, col, true);
            r.pieces = map.Values.ToArray();
            foreach (Rigidbody rb in r.pieces) rb.velocity = cappedVelocity;
            foreach (var rend in visual.GetComponentsInChildren<Renderer>()) rend.enabled = false;
            // The queue keeps six corpses. Adding a seventh destroys the oldest. Entries that
            // already expired are null and are only dequeued.
            r.ApplyImpulse(state.deathImpulse); live.Enqueue(r); while (live.Count > 6) { var old = live.Dequeue(); if (old) Destroy(old.gameObject); }
            Diagnostics03.Write("RAGDOLL created bodies=" + r.pieces.Length + " impulse=" + state.deathImpulse + " gravity=" + (body.characterMotor ? body.characterMotor.gravityParameters.channeledAntiGravityGranterCount : 0) + " barrage=" + state.barrage + " rotation=" + state.rotating);
        }
        public void ApplyImpulse(Vector3 impulse) {
            // The impulse applies once. An impulse under 0.1 in length is ignored and does not set
            // the flag, so a later call can still apply one.
            if (impulseApplied || impulse.sqrMagnitude < .01f || pieces == null) return;
            impulseApplied = true;
            // The impulse is divided by 60 and capped at 12 as a velocity change. For example, (0,
            // 0, 1200) gives 20, which is clamped to 12.
            Vector3 velocityImpulse = Vector3.ClampMagnitude(impulse / 60f, 12f);
            foreach (Rigidbody rb in pieces) rb.AddForce(velocityImpulse, ForceMode.VelocityChange);
            Diagnostics03.Write("RAGDOLL velocityImpulse=" + velocityImpulse + " speed=" + velocityImpulse.magnitude);
        }
        /// <summary>
        /// Lifetime is twelve seconds from Spawn.
        /// </summary>
        void Update() { if (Time.time > expires) Destroy(gameObject); }
    }
}
