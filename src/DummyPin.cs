/*
 * Two test helpers for a character body. Pin records the object's starting position and puts the
 * body back there every physics step. Probe writes scripted movement, aim and button states into
 * the body's input bank on each Apply, and drops the attack once a GentleFist state reaches
 * stopAt.
 */
using RoR2;
using UnityEngine;

namespace YoungNeji
{
    /// <summary>Holds the measurement dummy on its starting point each
    /// FixedUpdate, even on uneven ground.</summary>
    public class Pin : MonoBehaviour
    {
        /// <summary>
        /// Captured in Awake; setting it later moves the hold point.
        /// </summary>
        public Vector3 point;

        void Awake() { point = transform.position; }

        void FixedUpdate()
        {
            // KCC pull-downs and gravity ignore external repositioning, so
            // the motor owns the position during the hold.
            CharacterBody b = GetComponent<CharacterBody>();
            if (b.characterMotor)
            {
                b.characterMotor.Motor.SetPosition(point, true);
                // Clearing velocity each step keeps fall speed from building up while the position
                // is held.
                b.characterMotor.velocity = Vector3.zero;
            }
            else transform.position = point;
        }
    }

    /// <summary>Scripted input probe: drives the body's input bank from its
    /// fields, pushing each button as a fresh press on fixed input.</summary>
    public class Probe : MonoBehaviour
    {
        public CharacterBody body;
        public Vector3 move, aim = Vector3.forward;
        public bool sprint, jump, attack, secondary, utility, special;
        public int stopAt = 4;   // cut the hold input once the fist is here
        /// <summary>
        /// The button values from the previous fixed call.
        /// </summary>
        bool pj, pa, ps, pu, pp;

        public void Apply(bool fixedInput)
        {
            body.SetAimTimer(1);
            body.isSprinting = sprint;
            // Same latch test as a held sprint key.
            InputEdges.TestSprint(body.inputBank, sprint);
            body.inputBank.moveVector = move;
            body.inputBank.aimDirection = aim;
            // Every state machine on the body is checked, so a GentleFist in any of them can end
            // the attack hold.
            foreach (EntityStateMachine m in body.GetComponents<EntityStateMachine>())
                if (m.state is GentleFist && ((GentleFist)m.state).step >= stopAt)
                    attack = false;
            // Calls that are not fixed only update sprint, move and aim.
            if (!fixedInput) return;
            // Pushing last call's value, then this one, leaves the button's previous and current
            // states matching the change between calls, so a press registers only when the value
            // goes from false to true.
            body.inputBank.jump.PushState(pj);
            body.inputBank.jump.PushState(jump);
            pj = jump;
            body.inputBank.skill1.PushState(pa);
            body.inputBank.skill1.PushState(attack);
            pa = attack;
            body.inputBank.skill2.PushState(ps);
            body.inputBank.skill2.PushState(secondary);
            ps = secondary;
            body.inputBank.skill3.PushState(pu);
            body.inputBank.skill3.PushState(utility);
            pu = utility;
            body.inputBank.skill4.PushState(pp);
            body.inputBank.skill4.PushState(special);
            pp = special;
        }
    }
}
