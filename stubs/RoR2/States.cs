// Stand-in for the game's entity states (RoR2.EntityStateMachine and namespace EntityStates): the game
// cannot be had here, and every skill of the mod is a state run by a machine. The life cycle is real: a
// machine enters its main state at Start, each fixed step switches to a pending next state (OnExit, then
// OnEnter) and runs the state's FixedUpdate, and Update runs the state's Update. A state's fixedAge and age
// advance in its base FixedUpdate and Update. GenericCharacterMain walks, jumps and turns pressed skill
// buttons into skill execution; GenericCharacterDeath removes the body after a while.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public EntityStates.SerializableEntityStateType mainStateType;
        [NonSerialized] public EntityStates.EntityState nextState;
        public EntityStates.EntityState state { get; private set; }

        void Start()
        {
            if (state == null) SetState(mainStateType.stateType != null ? mainStateType.Instantiate() : new EntityStates.Idle());
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() { state?.Update(); }

        void OnDestroy() { if (state != null) { var s = state; state = null; s.OnExit(); } }

        /// <summary>Switches now: the current state exits, the new one enters.</summary>
        public void SetState(EntityStates.EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            var old = state;
            state = null;
            old?.OnExit();
            state = newState;
            newState.OnEnter();
        }

        /// <summary>Switches at the start of the next fixed step.</summary>
        public void SetNextState(EntityStates.EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.stateType != null ? mainStateType.Instantiate() : new EntityStates.Idle());

        public bool CanInterruptState(EntityStates.InterruptPriority interruptPriority) =>
            (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;

        public bool SetInterruptState(EntityStates.EntityState newNextState, EntityStates.InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Death }

    /// <summary>A state type kept in a prefab or skill.</summary>
    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] Type _stateType;
        public SerializableEntityStateType(Type stateType) { _stateType = stateType; }
        public Type stateType
        {
            get => _stateType != null && typeof(EntityState).IsAssignableFrom(_stateType) ? _stateType : null;
            set => _stateType = value;
        }
        internal EntityState Instantiate() => stateType != null ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float age { get; protected set; }
        public float fixedAge { get; protected set; }

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public bool isAuthority => outer && RoR2.Util.HasEffectiveAuthority(outer.gameObject);
        public RoR2.CharacterBody characterBody => GetComponent<RoR2.CharacterBody>();
        public RoR2.CharacterMotor characterMotor => GetComponent<RoR2.CharacterMotor>();
        public RoR2.CharacterDirection characterDirection => GetComponent<RoR2.CharacterDirection>();
        public RoR2.InputBankTest inputBank => GetComponent<RoR2.InputBankTest>();
        public RoR2.HealthComponent healthComponent => GetComponent<RoR2.HealthComponent>();
        public RoR2.SkillLocator skillLocator => GetComponent<RoR2.SkillLocator>();
        public RoR2.TeamComponent teamComponent => GetComponent<RoR2.TeamComponent>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    /// <summary>Placeholder at rest: does nothing.</summary>
    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat = 1f, critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var b = characterBody;
            if (!b) return;
            damageStat = b.damage; attackSpeedStat = b.attackSpeed; critStat = b.crit;
        }

        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected bool RollCrit() { var b = characterBody; return b && RoR2.Util.CheckRoll(critStat, b.master); }
    }

    /// <summary>A state a skill starts.</summary>
    public class BaseSkillState : BaseState { }

    /// <summary>A body's main state: walks toward its move input, jumps, faces the aim while aiming, and runs the skills whose buttons are pressed.</summary>
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            var bank = inputBank; var motor = characterMotor; var body = characterBody;
            if (!bank) return;
            if (motor) motor.moveDirection = bank.moveVector;
            var direction = characterDirection;
            if (direction) direction.moveVector = body && body.aimTimer > 0f ? bank.aimDirection : bank.moveVector;
            if (motor && body && bank.jump.justPressed && motor.jumpCount < body.maxJumpCount)
            {
                motor.Motor.ForceUnground();
                motor.velocity.y = body.jumpPower;
                motor.jumpCount++;
            }
            var l = skillLocator;
            if (!l) return;
            HandleSkill(l.primary, ref bank.skill1);
            HandleSkill(l.secondary, ref bank.skill2);
            HandleSkill(l.utility, ref bank.skill3);
            HandleSkill(l.special, ref bank.skill4);
        }

        static void HandleSkill(RoR2.GenericSkill skill, ref RoR2.InputBankTest.ButtonState button)
        {
            if (!skill || !button.down || skill.skillDef == null) return;
            if (skill.mustKeyPress && button.hasPressBeenClaimed) return;
            if (skill.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }
    }

    /// <summary>A dead body's state: plays the death animation, then removes the body when shouldAutoDestroy allows.</summary>
    public class GenericCharacterDeath : BaseState
    {
        public virtual bool shouldAutoDestroy => true;
        const float DestroyAfter = 2f;

        public override void OnEnter()
        {
            base.OnEnter();
            var motor = characterMotor;
            if (motor) motor.moveDirection = Vector3.zero;
            PlayDeathAnimation();
        }

        /// <summary>Animation is not played by the stand-in.</summary>
        public virtual void PlayDeathAnimation(float crossfadeDuration = .1f) { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= DestroyAfter && shouldAutoDestroy) Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
