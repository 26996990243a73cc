// Stand-in for the game's character motor (RoR2.CharacterMotor over KinematicCharacterController's
// KinematicCharacterMotor): neither can be had here, and the mod moves, stops, teleports and lifts bodies
// through them. A simple deterministic motor: each fixed step runs PreMove (through the On.* hook chain:
// gravity when airborne, horizontal velocity approaching moveDirection * moveSpeed), then moves the capsule
// by velocity * dt sliding along world colliders (UnityEngine.Physics casts on LayerIndex.world), then
// probes for ground a short way below the feet.
using System;
using UnityEngine;

namespace KinematicCharacterController
{
    /// <summary>The capsule the motor moves; its position is the body's transform.</summary>
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        [NonSerialized] public Vector3 BaseVelocity;
        [NonSerialized] internal float ungroundUntil = -1f;
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
        /// <summary>Keeps the motor off the ground for the given seconds, so it can leave it.</summary>
        public void ForceUnground(float time = .1f)
        {
            ungroundUntil = Time.fixedTime + time;
            var m = GetComponent<RoR2.CharacterMotor>();
            if (m) m.isGrounded = false;
        }
    }

    public class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }
}

namespace RoR2
{
    /// <summary>Counts of what holds a body up: while any channeled anti-gravity is granted, gravity does not pull it.</summary>
    [Serializable]
    public struct CharacterGravityParameters { public int channeledAntiGravityGranterCount; }

    public class CharacterMotor : KinematicCharacterController.BaseCharacterController
    {
        /// <summary>The game's project settings: gravity of 30 units/s².</summary>
        static CharacterMotor() { Physics.gravity = new Vector3(0f, -30f, 0f); }

        const float Skin = .05f, GroundProbe = .05f, GroundSnap = .3f;
        public float mass = 100f, airControl = .25f;
        public CharacterGravityParameters gravityParameters;
        [NonSerialized] public Vector3 velocity, lastVelocity, rootMotion, moveDirection;
        [NonSerialized] public bool isGrounded;
        [NonSerialized] public int jumpCount;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public float capsuleHeight { get { var m = Motor; return m && m.Capsule ? m.Capsule.height : 1.82f; } }
        public float capsuleRadius { get { var m = Motor; return m && m.Capsule ? m.Capsule.radius : .5f; } }

        public void ApplyForce(Vector3 force)
        {
            if (mass <= 0f) return;
            velocity += force / mass;
            if (force.y > 0f && Motor) Motor.ForceUnground();
        }

        void FixedUpdate()
        {
            var motor = Motor;
            if (!motor || !hasEffectiveAuthority) return;
            float dt = Time.fixedDeltaTime;
            PreMove(dt);
            motor.BaseVelocity = velocity;
            Vector3 delta = motor.BaseVelocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            Move(delta);
            DetectGround(motor);
            lastVelocity = velocity;
        }

        /// <summary>Sets this step's velocity: gravity when airborne, and the walk toward moveDirection.</summary>
        public void PreMove(float deltaTime) => On.RoR2.CharacterMotor.PreMoveChain((s, d) => s.PreMoveOrig(d))(this, deltaTime);

        void PreMoveOrig(float deltaTime)
        {
            var b = body;
            float speed = b ? b.moveSpeed : 7f, accel = b ? b.acceleration : 80f;
            if (!isGrounded) accel *= airControl;
            Vector3 target = new Vector3(moveDirection.x, 0f, moveDirection.z) * speed, flat = new Vector3(velocity.x, 0f, velocity.z);
            flat = Vector3.MoveTowards(flat, target, accel * deltaTime);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (!isGrounded && gravityParameters.channeledAntiGravityGranterCount <= 0) velocity += Physics.gravity * deltaTime;
        }

        void Capsule(Vector3 position, float shrink, out Vector3 bottom, out Vector3 top, out float r)
        {
            float h = capsuleHeight;
            r = capsuleRadius - shrink;
            Vector3 center = position + (Motor.Capsule ? transform.rotation * Motor.Capsule.center : Vector3.zero);
            float half = Mathf.Max(0f, h * .5f - capsuleRadius);
            bottom = center - Vector3.up * half; top = center + Vector3.up * half;
        }

        /// <summary>Moves the capsule by delta, stopping at world surfaces and sliding along them.</summary>
        void Move(Vector3 delta)
        {
            Vector3 position = transform.position;
            for (int i = 0; i < 3 && delta.sqrMagnitude > 1E-10f; i++)
            {
                float distance = delta.magnitude;
                Vector3 dir = delta / distance;
                Capsule(position, Skin, out var bottom, out var top, out float r);
                if (!Physics.CapsuleCast(bottom, top, r, dir, out var hit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    position += delta;
                    break;
                }
                float travel = Mathf.Max(0f, hit.distance - .001f);
                position += dir * travel;
                delta = Vector3.ProjectOnPlane(delta - dir * travel, hit.normal);
                if (Vector3.Dot(velocity, hit.normal) < 0f) velocity = Vector3.ProjectOnPlane(velocity, hit.normal);
            }
            transform.position = position;
        }

        /// <summary>Grounded when a floor lies within a short probe below the feet and the body is not rising.</summary>
        void DetectGround(KinematicCharacterController.KinematicCharacterMotor motor)
        {
            bool was = isGrounded;
            isGrounded = false;
            if (Time.fixedTime < motor.ungroundUntil || velocity.y > .01f && !was) { if (was && jumpCount == 0) jumpCount = 1; return; }
            float r = capsuleRadius, probeRadius = r * .8f;
            Capsule(transform.position, 0f, out var bottom, out _, out _);
            float reach = (r - probeRadius) + (was ? GroundSnap : GroundProbe);
            if (Physics.SphereCast(bottom, probeRadius, Vector3.down, out var hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.normal.y > .5f)
            {
                float gap = hit.distance - (r - probeRadius);
                transform.position += Vector3.down * gap;
                isGrounded = true;
                if (velocity.y < 0f) velocity.y = 0f;
                jumpCount = 0;
            }
            else if (was && jumpCount == 0) jumpCount = 1;
        }
    }
}
