// Stand-in for the game's skills (RoR2.Skills.SkillDef and SkillFamily, RoR2.GenericSkill, SkillLocator):
// the game cannot be had here, and the mod's four abilities are skill defs in families on the body's
// slots. They work for real and simply: a slot's skill is its family's default variant, it holds stock and
// recharges it each fixed step, and executing it puts the skill's activation state on the body's state
// machine of the skill's machine name, respecting interrupt priority.
using System;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName = "", skillNameToken = "", skillDescriptionToken = "";
        public Sprite icon;
        public string activationStateMachineName = "";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, dontAllowPastMaxStocks, beginSkillCooldownOnSkillEnd;
        public bool isCombatSkill = true, cancelSprintingOnActivation = true, canceledFromSprinting, mustKeyPress;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var state = activationState.Instantiate();
            if (state == null || !skillSlot.stateMachine.SetInterruptState(state, interruptPriority)) return;
            skillSlot.stock -= stockToConsume;
            var body = skillSlot.characterBody;
            if (body && cancelSprintingOnActivation) body.isSprinting = false;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    /// <summary>One skill slot of a body.</summary>
    public class GenericSkill : MonoBehaviour
    {
        public string skillName = "", loadoutTitleToken = "";
        public bool hideInCharacterSelect;
        public SkillFamily _skillFamily;
        [NonSerialized] public int stock;
        [NonSerialized] public float rechargeStopwatch;
        SkillDef baseSkill_, stockedFor;

        public SkillFamily skillFamily => _skillFamily;
        /// <summary>The chosen variant: the family's default unless one was set.</summary>
        public SkillDef baseSkill { get => baseSkill_ ? baseSkill_ : _skillFamily ? _skillFamily.defaultSkillDef : null; set => baseSkill_ = value; }
        public SkillDef skillDef { get { var d = baseSkill; if (d && d != stockedFor) { stockedFor = d; stock = d.baseMaxStock; rechargeStopwatch = 0f; } return d; } }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        /// <summary>
        /// Max stock here is only the skill def's base value; in the game, bonus stock from the
        /// body's items is added on top.
        /// </summary>
        public int maxStock { get { var d = skillDef; return d ? d.baseMaxStock : 0; } }
        /// <summary>
        /// Only the skill def's base interval, floored at zero, is used here; in the game, the
        /// body's cooldown reduction also shortens it.
        /// </summary>
        public float finalRechargeInterval { get { var d = skillDef; return d ? Mathf.Max(0f, d.baseRechargeInterval) : 0f; } }
        public bool mustKeyPress { get { var d = skillDef; return d && d.mustKeyPress; } }
        public EntityStateMachine stateMachine
        {
            get
            {
                var d = skillDef;
                return d ? GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == d.activationStateMachineName) : null;
            }
        }

        public bool ExecuteIfReady()
        {
            var d = skillDef;
            if (!d || !d.CanExecute(this)) return false;
            d.OnExecute(this);
            return true;
        }

        public void AddOneStock() { if (skillDef) stock = Mathf.Min(stock + 1, maxStock); }
        internal void ResetStock() { if (skillDef) { stock = maxStock; rechargeStopwatch = 0f; } }

        void FixedUpdate()
        {
            var d = skillDef;
            if (!d || stock >= maxStock) return;
            var machine = stateMachine;
            bool inSkill = d.beginSkillCooldownOnSkillEnd && machine && machine.state != null && machine.state.GetType() == d.activationState.stateType;
            if (!inSkill) rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            stock = Mathf.Min(stock + d.rechargeStock, maxStock);
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }
    }

    /// <summary>The body's four skill slots and its passive.</summary>
    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        public GenericSkill[] allSkills => GetComponents<GenericSkill>();
        public void ResetSkills() { foreach (var s in allSkills) s.ResetStock(); }
    }
}
