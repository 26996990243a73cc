/*
 * The Byakugan passive's wall run: "Hold Jump while moving into a wall to run along its surface." Install
 * hooks the motor's PreMove once; while a body's run is on, its WallRun sets the motor's velocity instead of
 * walking and gravity. A run starts when Jump is held and the move input presses into a near-vertical world
 * surface in front of the body. The part of the input that presses into the surface climbs it, the sideways
 * part runs along it, tilted up or down by the aim, never steeper down than Tuning.WallMinimumAngle on
 * upright walls, at Tuning.WallSpeed scaled by movement speed. With no move input the body stands on the
 * wall. Releasing Jump, losing the surface for longer than a short grace, a skill (Detach) or a teleport
 * (DetachForTeleport) ends the run, and Jump must be released before another can start.
 */
using RoR2;
using UnityEngine;

namespace YoungNeji
{
    public class WallRun : MonoBehaviour
    {
        /// <summary>How far past the capsule the surface is looked for, and how long it may be lost.</summary>
        const float Reach = .5f, Grace = .1f, Stick = 1f, MostTilt = .5f;
        CharacterBody body;
        CharacterMotor motor;
        bool needRelease;
        float lastContact;
        public bool Running { get; private set; }
        /// <summary>On the wall with no move input: the body holds its place.</summary>
        public bool Standing { get; private set; }
        /// <summary>The surface was found on the last step; false during the grace after losing it.</summary>
        public bool Attached { get; private set; }
        public Vector3 TravelDirection { get; private set; }
        public Vector3 Normal { get; private set; } = Vector3.up;
        public Vector3 Contact { get; private set; }
        public string SurfaceName { get; private set; } = "";
        public bool ViewRunning => Running;
        public bool ViewStanding => Running && Standing;
        public Vector3 ViewTravel => TravelDirection;
        public Vector3 ViewNormal => Normal;
        public Vector3 ViewContact => Contact;

        public static void Install()
        {
            On.RoR2.CharacterMotor.PreMove += (orig, m, dt) => { var wall = m.GetComponent<WallRun>(); if (!wall || !wall.Step()) orig(m, dt); };
        }

        void Awake() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); }

        /// <summary>Ends the run; with jump, the body leaps off the surface, else it stops where it is.</summary>
        public void Detach(bool jump)
        {
            if (!Running) return;
            Vector3 away = Normal;
            End();
            if (motor) motor.velocity = jump ? (away + Vector3.up).normalized * body.jumpPower : Vector3.zero;
        }

        /// <summary>Ends the run and leaves the velocity to the teleport.</summary>
        public void DetachForTeleport() { if (Running) End(); }

        void End() { Running = Standing = Attached = false; needRelease = true; }

        bool Surface(Vector3 direction, out RaycastHit hit) =>
            Physics.Raycast(body.corePosition, direction, out hit, motor.capsuleRadius + Reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.normal.y) <= .5f;

        /// <summary>Runs each motor step; true when the run set the velocity.</summary>
        bool Step()
        {
            var bank = body ? body.inputBank : null;
            if (!bank || !bank.jump.down || !body.healthComponent || !body.healthComponent.alive)
            {
                if (Running) End();
                if (bank && !bank.jump.down) needRelease = false;
                return false;
            }
            if (needRelease) return false;
            Vector3 move = Vector3.ProjectOnPlane(bank.moveVector, Vector3.up);
            RaycastHit hit;
            if (!Running)
            {
                if (move.sqrMagnitude < .01f || !Surface(move.normalized, out hit) || Vector3.Dot(move.normalized, -Vector3.ProjectOnPlane(hit.normal, Vector3.up).normalized) < .2f) return false;
                Running = true;
                Take(hit);
            }
            else if (Surface(-Normal, out hit)) Take(hit);
            else if (Time.fixedTime - lastContact > Grace) { End(); return false; }
            else Attached = false;

            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, Normal).normalized;
            float into = Mathf.Max(0f, Vector3.Dot(move, -Vector3.ProjectOnPlane(Normal, Vector3.up).normalized));
            Vector3 side = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(move, Normal), up);
            Vector3 travel = side + up * (into + Mathf.Clamp(bank.aimDirection.y, -MostTilt, MostTilt) * side.magnitude);
            Standing = travel.sqrMagnitude < .01f;
            if (Standing) { motor.velocity = -Normal * Stick; return true; }
            travel = travel.normalized;
            float lowest = Tuning.WallMinimumAngle.Value;
            if (Mathf.Abs(Normal.y) < .2f && Mathf.Asin(Mathf.Clamp(travel.y, -1f, 1f)) * Mathf.Rad2Deg < lowest)
                travel = Vector3.ProjectOnPlane(travel, Vector3.up).normalized * Mathf.Cos(lowest * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(lowest * Mathf.Deg2Rad);
            TravelDirection = travel;
            if (travel.y > 0f && motor.isGrounded) motor.Motor.ForceUnground();
            motor.velocity = travel * Tuning.WallSpeed.Value * body.moveSpeed / Mathf.Max(body.baseMoveSpeed, .01f) - Normal * Stick;
            return true;
        }

        void Take(RaycastHit hit)
        {
            Attached = true; lastContact = Time.fixedTime;
            Normal = hit.normal; Contact = hit.point; SurfaceName = hit.collider ? hit.collider.name : "";
        }
    }
}
