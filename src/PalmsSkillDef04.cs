/*
 * Skill states for the fighter, built on NejiState, which on entry finds the body's NejiBody and
 * model Visual, turns attack speed into rate and marks the visual as skill-driven. GentleFist
 * chains into a five-step combo, with each step a new state that carries its leftover time
 * forward. Rotation lasts while the secondary is held: it steers the body and, on the server,
 * deals area damage. PalmsSkillDef lets its skill run only when Combat.CanBegin accepts the
 * targets found around the body's core.
 */
using RoR2;
using RoR2.Skills;
using EntityStates;
using EntityStates.GolemMonster;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Object = UnityEngine.Object;

namespace YoungNeji
{
    /// <summary>Allows execution only when a valid, reachable target is present.</summary>
    public class PalmsSkillDef:SkillDef
    {
        public override bool CanExecute(GenericSkill slot)
            =>base.CanExecute(slot)&&slot.characterBody&&Combat.CanBegin(slot.characterBody,Combat.Targets(slot.characterBody,slot.characterBody.corePosition,false));
    }

    public abstract class NejiState:BaseSkillState
    {
        protected Visual v;protected NejiBody n;protected float rate;
        /// <summary>
        /// rate is attack speed clamped to 0.5–4, so a speed of 6 still plays clips and times steps
        /// at 4×. Play uses it whenever speed is left at 0.
        /// </summary>
        public override void OnEnter(){base.OnEnter();n=GetComponent<NejiBody>();v=characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();rate=Mathf.Clamp(attackSpeedStat,.5f,4);if(v){v.skillOverride=true;v.combatUntil=Time.time+4;}characterBody.SetAimTimer(4);}
        protected void Play(string name,float speed=0,float blend=.05f){if(v&&!n.deathStarted)v.Play(name,speed==0?rate:speed,0,true,blend);}
        /// <summary>
        /// lockUntil is cleared only when the current clip is not an Exit_, Rotation_End or
        /// Palms_Finish clip, so those closing clips keep their lock.
        /// </summary>
        public override void OnExit(){if(v&&!n.deathStarted){v.skillOverride=false;if(!v.current.StartsWith("Exit_")&&v.current!="Rotation_End"&&v.current!="Palms_Finish")v.lockUntil=0;}base.OnExit();}
    }

    public class GentleFist:NejiState
    {
        /// <summary>
        /// step runs from 0 to 4 and picks clips Primary_1 to Primary_5. carried is the time
        /// already spent in this step, handed on by the previous step.
        /// </summary>
        public int step;public float carried;bool queued;
        readonly HashSet<HealthComponent> victims=new HashSet<HealthComponent>();
        float last;
        public override void OnEnter()
        {base.OnEnter();if(!healthComponent.alive||n.deathStarted){if(isAuthority)outer.SetNextStateToMain();return;}step=Mathf.Clamp(step,0,4);Play((characterMotor.isGrounded?"Primary_":"Primary_Air_")+(step+1),0,step==0?.05f:0);if(v)v.player[v.current].time=carried;Feedback.Emit(8,characterBody.corePosition,characterBody.corePosition,.15f);}
        /// <summary>
        /// Once age reaches 0.08, Melee is called on every tick for which the previous age was at
        /// most 0.2.
        /// </summary>
        public override void FixedUpdate()
        {base.FixedUpdate();if(!healthComponent.alive){if(isAuthority)outer.SetNextStateToMain();return;}float age=fixedAge*rate+carried,len=step==4?.46666667f:.33333334f;if(age>=.05f&&inputBank.skill1.down)queued=true;if(NetworkServer.active&&age>=.08f&&last<=.2f)Combat.Melee(characterBody,step,victims);last=age;
            // Example at rate 2: fixedAge 0.18 gives age 0.36, which is at least 0.333, so a
            // queued step follows with carried = min(0.05, 0.027) = 0.027. After step 4, or with
            // no queued press, the Exit_ clip plays.
            if(isAuthority&&age>=len){if(queued&&step<4)outer.SetNextState(new GentleFist{step=step+1,carried=Mathf.Min(.05f,age-len)});else{if(v)v.Play("Exit_"+(step+1),rate,.12f,true,.02f);outer.SetNextStateToMain();}}}
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
        /// <summary>
        /// step and carried are written so the receiving side enters the same step at the same
        /// offset.
        /// </summary>
        public override void OnSerialize(NetworkWriter w){base.OnSerialize(w);w.Write(step);w.Write(carried);}
        public override void OnDeserialize(NetworkReader r){base.OnDeserialize(r);step=r.ReadInt32();carried=r.ReadSingle();}
    }

    public class Rotation:NejiState
    {
        float next;bool loop;RotationVisualRC02 fx;
        /// <summary>
        /// rotating is set before RecalculateStats so the stat pass can see it. OnExit undoes both
        /// in the same order.
        /// </summary>
        public override void OnEnter(){base.OnEnter();if(!healthComponent.alive||n.deathStarted){if(isAuthority)outer.SetNextStateToMain();return;}n.rotating=true;characterBody.RecalculateStats();Play("Rotation_Start",1,.05f);NejiAudio.Send(characterBody,0);fx=RotationVisualRC02.Begin(characterBody,this);}
        /// <summary>
        /// The authority replaces horizontal velocity with move input times moveSpeed and keeps the
        /// vertical part. The server pulses every max(0.1, RotationInterval) seconds. seen limits a
        /// target with several hurt boxes to one hit per pulse, and ClearLine must pass.
        /// </summary>
        public override void FixedUpdate()
        {base.FixedUpdate();if(!healthComponent.alive){if(isAuthority)outer.SetNextStateToMain();return;}if(fx)fx.Ensure(this);if(!loop&&fixedAge>.1f){loop=true;Play("Rotation_Loop",1.15f,.06f);}if(isAuthority){Vector3 vv=characterMotor.velocity,mv=inputBank.moveVector*characterBody.moveSpeed;characterMotor.velocity=new Vector3(mv.x,vv.y,mv.z);}if(NetworkServer.active&&fixedAge>=next){next+=Mathf.Max(.1f,Tuning.RotationInterval.Value);var seen=new HashSet<HealthComponent>();foreach(var c in Physics.OverlapSphere(characterBody.corePosition,Tuning.RotationRadius.Value,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){var hb=c.GetComponent<HurtBox>();if(hb&&Environmental053.ContactTarget(characterBody,hb.healthComponent)&&!seen.Contains(hb.healthComponent)&&Combat.ClearLine(characterBody.corePosition,hb.transform.position)&&seen.Add(hb.healthComponent))Combat.Damage(characterBody,hb.healthComponent,damageStat*Tuning.RotationDamage.Value,.2f,hb.transform.position,"rotation");}}if(isAuthority&&(!inputBank.skill2.down||fixedAge>=Tuning.RotationDuration.Value))outer.SetNextStateToMain();}
        public override void OnExit(){n.rotating=false;characterBody.RecalculateStats();if(fx)fx.End(this);if(v&&!n.deathStarted&&healthComponent.alive)v.Play("Rotation_End",1,.18f,true,.04f);base.OnExit();}
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
    }
}
