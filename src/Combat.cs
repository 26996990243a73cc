/*
 * Handles the fighter's combat rules: outgoing damage, ranged-hit defense, landing-spot checks,
 * and the skill states that use them. Init installs hooks once. Thread-static depth counters
 * record whether a bullet or golem laser is being fired. The TakeDamage hook reads these counters
 * together with NejiBody flags (rotating, barrage, protectionUntil) to reject or counter incoming
 * hits. The skill states set those flags and call Damage, Melee and the Safe/Approach helpers.
 * Damage marks counter hits in a weak table so the hook never counters its own returned damage.
 */
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji;

public static class Combat {
    /// <summary>
    /// True only while a golem FireLaser.OnEnter hooked below is running on this thread.
    /// </summary>
    public static bool InGolemLaser => laserDepth > 0;
    public static bool countering;
    /// <summary>
    /// Depth counters rather than bools, so nested or re-entrant Fire/ProcessHit calls only clear
    /// the flag once the outermost call returns.
    /// </summary>
    [ThreadStatic] private static int bulletDepth, laserDepth;
    public static bool traceDefense;
    public static Action<string,CharacterBody,HealthComponent,float> OnDamage;
    public const float RotationProc=.5f, CounterProc=.5f;
    static float nextReject;
    /// <summary>
    /// Prefers the body's TeamComponent and falls back to one on the HealthComponent's own object;
    /// with neither, the team is None.
    /// </summary>
    static TeamIndex TeamOf(HealthComponent h){var b=(bool)h.body?h.body.teamComponent:h.GetComponent<TeamComponent>();return b?b.teamIndex:TeamIndex.None;}
    /// <summary>
    /// Does not require the target to be alive; it excludes the owner's own HealthComponent and
    /// anything on the owner's team. A target whose team resolves to None counts as hostile unless
    /// the owner is also None.
    /// </summary>
    public static bool Hostile(CharacterBody owner,HealthComponent h)=>(bool)h&&owner&&owner.teamComponent&&h!=owner.healthComponent&&TeamOf(h)!=owner.teamComponent.teamIndex;
    public static bool Enemy(CharacterBody owner,HealthComponent h)=>(bool)h&&h.alive&&Hostile(owner,h);
    /// <summary>
    /// Converts a desired foot position into a transform position by adding the body's current
    /// transform-to-foot offset, after detaching any wall run so it cannot pin the body back.
    /// </summary>
    public static void TeleportFoot(CharacterBody b,Vector3 foot){var wall=b.GetComponent<WallRun>();if(wall)wall.DetachForTeleport();TeleportHelper.TeleportGameObject(b.gameObject,foot+(b.transform.position-b.footPosition));}
    /// <summary>
    /// Every call subscribes the handlers again, so this must run exactly once.
    /// </summary>
    public static void Init() {
        Refinement04.Init();
        GlobalEventManager.onCharacterDeathGlobal+=r=>{if(r.victimBody)DeathReliability.Begin(r.victimBody);};
        // Read whenever stats are recalculated, which is why Rotation calls RecalculateStats on
        // entry and exit.
        RecalculateStatsAPI.GetStatCoefficients+=(body,args)=>{var nb=body.GetComponent<NejiBody>();if(nb&&nb.rotating)args.moveSpeedReductionMultAdd+=3f;};
        // try/finally keeps the counter balanced even if the original method throws.
        On.RoR2.BulletAttack.Fire+=(orig,self)=>{bulletDepth++;try{orig(self);}finally{bulletDepth--;}};
        On.RoR2.BulletAttack.ProcessHit+=(On.RoR2.BulletAttack.orig_ProcessHit orig,BulletAttack self,ref BulletAttack.BulletHit bulletHit)=>{bulletDepth++;try{return orig(self,ref bulletHit);}finally{bulletDepth--;}};
        On.EntityStates.GolemMonster.FireLaser.OnEnter+=(orig,self)=>{laserDepth++;try{orig(self);}finally{laserDepth--;}};
        On.RoR2.HealthComponent.TakeDamage+=(orig,self,hit)=>{
            var n=self.body?self.body.GetComponent<NejiBody>():null;
            // Defense runs only on the server and only for a living fighter; clients fall through
            // to the normal damage path.
            if(NetworkServer.active&&n&&self.alive){
                // During a barrage or the brief post-teleport window every hit is rejected
                // outright, including DoT ticks.
                if(n.barrage||Time.time<n.protectionUntil){hit.rejected=true;return;}
                // DoT ticks and shock hits are never countered, even while rotating.
                bool dotHit=hit.dotIndex!=DotController.DotIndex.None,shock=(hit.damageType&DamageType.Shock5s)!=0;
                bool projectileHit=(bool)hit.inflictor&&(bool)hit.inflictor.GetComponent<RoR2.Projectile.ProjectileController>();
                // A hit counts as ranged when it happens inside a bullet fire, comes from a
                // projectile, or, with defense02 set, inside a golem laser.
                bool ranged=bulletDepth>0||projectileHit||(defense02&&laserDepth>0);
                if(traceDefense)Plugin.instance.Log.LogInfo("DEFENSE incoming="+hit.damage+" rotating="+n.rotating+" bullet="+bulletDepth+" laser="+laserDepth+" attacker="+(hit.attacker?hit.attacker.name:"none"));
                if(n.rotating&&!hit.rejected&&!countering&&!dotHit&&!shock&&ranged&&hit.attacker&&hit.attacker!=n.gameObject&&Hostile(n.body,hit.attacker.GetComponent<HealthComponent>())){
                    // The hit is always rejected and feedback always plays. A counter is fired
                    // only if this DamageInfo was not created by Damage as a "rotation-counter"
                    // and the projectile carries no PhysicalReturn04, which stops two counters
                    // from bouncing back and forth.
                    hit.rejected=true;if(!returnedHits.TryGetValue(hit,out _)&&!(projectileHit&&hit.inflictor.GetComponent<PhysicalReturn04>()))n.Counter(hit);Feedback.Emit(2,hit.position,n.body.corePosition,.4f);return;
                }
            }
            // Clamped so the stored impulse is at most 1200 long; a force of length 3000 keeps its
            // direction but is scaled to 1200.
            if(n&&!hit.rejected)n.deathImpulse=Vector3.ClampMagnitude(hit.force,1200f);
            ReturnStackRC.Apply(self,hit);
            // Captured before the original runs so the diagnostic below can report actual health
            // lost.
            float oldHealth=self.health;
            orig(self,hit);
            if(n&&!self.alive){
                DeathReliability.Begin(self.body);
                if(NetworkServer.active)Feedback.Death(self.body,n.deathImpulse);
            }
            if(hit.inflictor&&hit.inflictor.GetComponent<PhysicalReturn04>())Diagnostics03.Write("RETURN_HIT victim="+self.name+" incoming="+hit.damage+" actualLoss="+(oldHealth-self.health)+" rejected="+hit.rejected+" owner="+(hit.attacker?hit.attacker.name:"none"));
        };
    }
    /// <summary>
    /// Keyed by DamageInfo reference; entries disappear when the DamageInfo is collected, so
    /// nothing has to remove them.
    /// </summary>
    static readonly ConditionalWeakTable<DamageInfo,object> returnedHits=new ConditionalWeakTable<DamageInfo,object>();

    public static bool defense02=true;
    static readonly Dictionary<RoR2.Projectile.ProjectileController,float> reflected=new Dictionary<RoR2.Projectile.ProjectileController,float>();
    /// <summary>
    /// "primary-2" gives Primary, "rotation", "rotation-counter" or "physical-return" give
    /// Secondary, "palms-…" gives Special, and null or anything else gives 0.
    /// </summary>
    public static DamageSource SourceOf(string kind)=>kind==null?0:kind.StartsWith("primary-")?DamageSource.Primary:kind.StartsWith("rotation")||kind=="physical-return"?DamageSource.Secondary:kind.StartsWith("palms-")?DamageSource.Special:0;
    /// <summary>
    /// Server only, and only against a living hostile. Returns true when the hit was not rejected
    /// and health+shield+barrier actually fell, so a zero-damage or rejected hit returns false.
    /// </summary>
    public static bool Damage(CharacterBody b,HealthComponent h,float value,float proc,Vector3 pos,string kind,bool rollCrit=true){
        if(!NetworkServer.active||!Enemy(b,h))return false;
        // Only the rotation and return kinds scale with the fighter's per-target point multiplier.
        if((kind=="rotation"||kind=="rotation-counter"||kind=="physical-return")&&b.GetComponent<NejiBody>())value*=b.GetComponent<NejiBody>().PointMultiplier(h);
        // Attacker and inflictor are both the fighter, and force is zero, so these hits apply no
        // knockback.
        DamageInfo d=new DamageInfo{attacker=b.gameObject,inflictor=b.gameObject,damage=value,crit=rollCrit&&Util.CheckRoll(b.crit,b.master),position=pos,force=Vector3.zero,procCoefficient=proc,
            damageType=new DamageTypeCombo(DamageType.Generic,DamageTypeExtended.Generic,SourceOf(kind))};
        // Recognize our own counter even if the defense reader cannot rely on a shared inflictor.
        if(kind=="rotation-counter")returnedHits.Add(d,new object());
        float oldHealth=h.health, oldTotal=h.health+h.shield+h.barrier;
        h.TakeDamage(d);
        // Proc events fire only for accepted hits, so rejected hits trigger no on-hit items.
        if(!d.rejected){GlobalEventManager.instance.OnHitEnemy(d,h.gameObject);GlobalEventManager.instance.OnHitAll(d,h.gameObject);}
        // Reports health loss only; damage absorbed by shield or barrier shows up as 0 here.
        OnDamage?.Invoke(kind,b,h,oldHealth-h.health);
        return !d.rejected&&h.health+h.shield+h.barrier<oldTotal;
    }
    public static void Reflect(NejiBody n){PhysicalReturn04.Scan(n);}
    /// <summary>
    /// Passes if either the straight line or a line to a point 0.5 above b misses world geometry,
    /// so a low ledge blocking the direct line does not block the check.
    /// </summary>
    public static bool ClearLine(Vector3 a,Vector3 b)=>!Physics.Linecast(a,b,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||!Physics.Linecast(a,b+Vector3.up*.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
    public static bool Safe(CharacterBody b,Vector3 foot,bool requirePath=true)=>SafeFrom(b,foot,b.footPosition,requirePath);
    public static bool SafeFrom(CharacterBody b,Vector3 foot,Vector3 origin,bool requirePath=true){
        // SyncTransforms makes the queries see bodies moved earlier this frame. With radius 0.5
        // and height 2, lo sits 0.525 and hi 1.5 above the foot.
        Physics.SyncTransforms();var mm=b.characterMotor.Motor.Capsule;float r=mm.radius,h=mm.height;Vector3 lo=foot+Vector3.up*(r+.025f),hi=foot+Vector3.up*Mathf.Max(r,h-r);
        if(Physics.CheckCapsule(lo,hi,r,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))return false;
        if(requirePath){Vector3 delta=foot-origin;float dm=delta.magnitude;
            // The sweep is skipped for moves shorter than about 0.03, where the direction would be
            // meaningless.
            if(delta.sqrMagnitude>.001f&&Physics.CapsuleCast(origin+Vector3.up*(r+.025f),origin+Vector3.up*Mathf.Max(r,h-r),r,delta.normalized,dm,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))return false;}
        // A spot is also unsafe if any other body's hurtbox overlaps the capsule; the fighter's
        // own hurtboxes are ignored.
        return !Physics.OverlapCapsule(lo,hi,r,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).Any(c=>{var x=c.GetComponent<HurtBox>();return x&&x.healthComponent&&x.healthComponent.body!=b;});
    }
    public static bool Approach(CharacterBody b,HealthComponent enemy,out Vector3 foot)=>ApproachFrom(b,enemy,b.footPosition,out foot);
    public static bool ApproachFrom(CharacterBody b,HealthComponent enemy,Vector3 origin,out Vector3 foot)=>Position04.Approach(b,enemy,origin,out foot);
    /// <summary>
    /// Succeeds on the first target that is a living hostile, attackable, inside the inner cylinder
    /// and reachable. An empty list returns false after logging the summary.
    /// </summary>
    public static bool CanBegin(CharacterBody b,List<HealthComponent> targets) {
        var field=new PalmsField(b);
        foreach(var h in targets){var reject=!Enemy(b,h)?"dead-or-hostile-state":!TargetGeometry053.Attackable(h)?"immune-or-no-enabled-hurtbox":!field.Inner(h)?"outside-inner-cylinder":!Approach(b,h,out _)?"obstructed-or-no-safe-offset":null;
            if(reject==null)return true;
            // Logging is throttled: one call logs every rejected target, then further logs wait
            // 0.5 s.
            if(Time.time>=nextReject)Diagnostics03.Write("ACTIVATION target="+h.name+" reject="+reject+" nearest="+(TargetGeometry053.Point(h,b.corePosition)-b.corePosition));}
        if(Time.time>=nextReject)Diagnostics03.Write("ACTIVATION rejected candidates="+targets.Count+" origin="+field.activationCore+" diagram="+field.center+" inner="+Tuning.PalmsInnerRadius.Value+" above="+field.above+" below="+field.below);
        if(Time.time>=nextReject)nextReject=Time.time+.5f;return false;
    }
    public static List<HealthComponent> Targets(CharacterBody b,Vector3 center,bool requireSafe)=>new PalmsField(b).Collect(b);
    /// <summary>
    /// seen is owned by the calling GentleFist state, so each target is hit at most once per combo
    /// step.
    /// </summary>
    public static void Melee(CharacterBody b,int step,HashSet<HealthComponent>seen){
        Vector3 center=b.corePosition,forward=b.inputBank.aimDirection;float radius=Tuning.PrimaryReach.Value;
        foreach(var c in Physics.OverlapSphere(center,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){
            var hb=c.GetComponent<HurtBox>();if(!hb||!Environmental053.ContactTarget(b,hb.healthComponent)||seen.Contains(hb.healthComponent))continue;
            // Keeps only points roughly in front of the aim (dot at least 0.2), except points
            // within about 0.32 of the core, which are accepted from any side.
            Vector3 p=c.ClosestPoint(center);if((p-center).sqrMagnitude>.1f&&Vector3.Dot((p-center).normalized,forward)<.2f)continue;
            if(!ClearLine(center,p)||!ClearLine(center,hb.healthComponent.body.corePosition))continue;
            seen.Add(hb.healthComponent);
            if(Damage(b,hb.healthComponent,b.damage*Tuning.Primary[step].Value, Tuning.PrimaryProc.Value,p,"primary-"+step,true)){
                // A point is added only when damage landed and the target survived it.
                if(Enemy(b,hb.healthComponent))b.GetComponent<NejiBody>().AddPoint(hb.healthComponent);
                Feedback.Emit(0,p,center,.25f);
            }
        }
    }
}

/// <summary>
/// Makes the skill unusable unless CanBegin finds a valid target, so pressing it with no valid
/// target does nothing.
/// </summary>
public class PalmsSkillDef:SkillDef{
    public override bool CanExecute(GenericSkill slot)=>base.CanExecute(slot)&&slot.characterBody&&Combat.CanBegin(slot.characterBody,Combat.Targets(slot.characterBody,slot.characterBody.corePosition,false));
}

public abstract class NejiState : EntityStates.BaseSkillState {
    protected Visual v; protected NejiBody n; protected float rate;
    public override void OnEnter(){
        base.OnEnter();
        var wall=GetComponent<WallRun>();if(wall)wall.Detach(false);
        n=GetComponent<NejiBody>();
        v=base.characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();
        // Attack speed 6 gives rate 4 and 0.3 gives rate 0.5, which bounds how fast clips and
        // combo timing run.
        rate=Mathf.Clamp(attackSpeedStat,.5f,4);
        if(v){
            v.transform.localRotation=Quaternion.identity;v.skillOverride=true;v.combatUntil=Time.time+4f;
        }
        characterBody.SetAimTimer(4);
    }
    /// <summary>
    /// A speed of 0 means the clamped attack rate is used.
    /// </summary>
    protected void Play(string name,float speed=0,float blend=.05f){if(v&&!n.deathStarted)v.Play(name,speed==0?rate:speed,0,true,blend);}

    public override void OnExit(){
        if(v&&!n.deathStarted){
            // If the current clip is an exit or finishing clip, its lock is kept so it can finish;
            // otherwise the lock is cleared and the next animation can take over.
            v.skillOverride=false;var exits=v.current.StartsWith("Exit_")||v.current=="Rotation_End"||v.current=="Palms_Finish";
            if(!exits)v.lockUntil=0;
        }
        base.OnExit();
    }
}

/// <summary>
/// Five-step combo with step 0 to 4; each step becomes a new state, and carried passes leftover
/// time from the previous step.
/// </summary>
public class GentleFist : NejiState {
    public int step; public float carried; public bool chained;
    HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
    OneClick click; bool queued; float last;
    public override void OnEnter(){base.OnEnter();
        if(!healthComponent.alive||n.deathStarted){if(isAuthority)outer.SetNextStateToMain();return;}
        // Only the first step blends in; later steps cut straight in so the chain looks
        // continuous.
        click=new OneClick(chained);step=Mathf.Clamp(step,0,4);Play((characterMotor.isGrounded?"Primary_":"Primary_Air_")+(step+1),0,step==0?.05f:0);
        if(v)v.player[v.current].time=carried;
        Feedback.Emit(8,characterBody.corePosition,characterBody.corePosition,.15f);
    }
    public override void FixedUpdate(){base.FixedUpdate();
        if(!healthComponent.alive){if(isAuthority)outer.SetNextStateToMain();return;}
        // At rate 2 with nothing carried, steps 0 to 3 end after 0.167 s of fixedAge, and step 4
        // after 0.233 s.
        float age=fixedAge*rate+carried,end=step==4?.4f*7/6:.4f*5/6;
        // Presses count only after 0.05 of scaled age, so the press that started this step is not
        // queued again.
        if(click.Queue(inputBank.skill1,age>=.05f))queued=true;
        // Hits are checked while the previous tick's age was at most 0.2, giving a window from
        // 0.08 until just past 0.2.
        if(NetworkServer.active&&age>=.08f&&last<=.2f)Combat.Melee(characterBody,step,victims);
        last=age;
        if(!isAuthority||age<end)return;
        // Overshoot past end, capped at 0.05, carries into the next step so timing does not drift
        // at low frame rates.
        if((queued||click.Held(inputBank.skill1))&&step<4)outer.SetNextState(new GentleFist{chained=true,step=step+1,carried=Mathf.Min(.05f,age-end)});
        else{if(v)v.Play("Exit_"+(step+1),rate,.12f,true,.02f);outer.SetNextStateToMain();}
    }
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority()=>EntityStates.InterruptPriority.PrioritySkill;
    /// <summary>
    /// step and carried must match on both peers because they set clip choice and timing.
    /// </summary>
    public override void OnSerialize(NetworkWriter w){base.OnSerialize(w);w.Write(step);w.Write(carried);}
    public override void OnDeserialize(NetworkReader r){base.OnDeserialize(r);step=r.ReadInt32();carried=r.ReadSingle();}
}

public class Rotation : NejiState {
    float next;bool loop;RotationVisualRC02 fx;
    public override void OnEnter(){base.OnEnter();
        if(!healthComponent.alive||n.deathStarted){if(isAuthority)outer.SetNextStateToMain();return;}
        // Read by the TakeDamage hook for ranged defense and by the stat hook for the speed
        // penalty.
        n.rotating=true;
        var sw=Prof01.Start();characterBody.RecalculateStats();Prof01.End("rot.recalc",sw);
        sw=Prof01.Start();Play("Rotation_Start",1.4f);Prof01.End("rot.play",sw);
        sw=Prof01.Start();NejiAudio.Send(characterBody,0);Prof01.End("rot.voice",sw);
        sw=Prof01.Start();fx=RotationVisualRC02.Begin(characterBody,this);Prof01.End("rot.visual",sw);
    }
    public override void FixedUpdate(){base.FixedUpdate();if(!healthComponent.alive){if(isAuthority)outer.SetNextStateToMain();return;}
        if(fx)fx.Ensure(this);
        // The loop clip starts once, after 0.15 s.
        if(!loop&&fixedAge>.15f){loop=true;Play("Rotation_Loop",1.15f,.06f);}
        if(isAuthority){
            Vector3 v=characterMotor.velocity,m=inputBank.moveVector*characterBody.moveSpeed;
            // Horizontal velocity follows input directly while vertical velocity is kept, so
            // gravity and jumps still apply.
            characterMotor.velocity=new Vector3(m.x,v.y,m.z);
        }
        if(NetworkServer.active&&fixedAge>=next){
            // Ticks stay on a fixed schedule: an interval of 0.25 ticks at 0, 0.25, 0.5 and so on,
            // and intervals below 0.1 are raised to 0.1.
            next+=Mathf.Max(.1f,Tuning.RotationInterval.Value);var hit=new HashSet<HealthComponent>();
            foreach(var c in Physics.OverlapSphere(characterBody.corePosition,Tuning.RotationRadius.Value,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){
                // hit.Add ensures a body with several hurtboxes takes at most one hit per tick.
                var hb=c.GetComponent<HurtBox>();if(hb&&Environmental053.ContactTarget(characterBody,hb.healthComponent)&&!hit.Contains(hb.healthComponent)&&Combat.ClearLine(characterBody.corePosition,hb.transform.position)&&hit.Add(hb.healthComponent))
                    Combat.Damage(characterBody,hb.healthComponent,damageStat*Tuning.RotationDamage.Value,Combat.RotationProc,hb.transform.position,"rotation");
            }
        }
        // Ends when the button is released or the configured duration runs out.
        if(isAuthority&&(!inputBank.skill2.down||fixedAge>=Tuning.RotationDuration.Value))outer.SetNextStateToMain();
    }
    public override void OnExit(){n.rotating=false;characterBody.RecalculateStats();
        if(fx)fx.End(this);
        // Blends over the end clip's length at 1.15 speed, or 0.18 s if the clip is missing.
        if(v&&!n.deathStarted&&healthComponent.alive)v.Play("Rotation_End",1.15f,v.player["Rotation_End"]?v.player["Rotation_End"].length/1.15f:.18f,true,.04f);
        base.OnExit();}
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority()=>EntityStates.InterruptPriority.PrioritySkill;
}

public class Substitution : NejiState {
    public override void OnEnter(){base.OnEnter();
        if(!healthComponent.alive||n.deathStarted){if(isAuthority)outer.SetNextStateToMain();return;}
        Play("Substitution",1,0);
        // Cancels rotation and barrage and opens a 0.15 s window in which the TakeDamage hook
        // rejects everything.
        if(NetworkServer.active){n.rotating=n.barrage=false;n.protectionUntil=Time.time+.15f;}
        if(isAuthority){
            Vector3 move=inputBank.moveVector,aim=inputBank.aimDirection.normalized,flat=Vector3.ProjectOnPlane(aim,Vector3.up).normalized;
            if(flat.sqrMagnitude<.01f)flat=characterDirection.forward;
            // Counts as aimed when the move input points within the forward half of the flat aim
            // (dot above 0.15). Aimed dashes follow the full aim including pitch; otherwise they
            // follow the move input, or go backward with no input.
            bool aimed=move.sqrMagnitude>.01f&&Vector3.Dot(move.normalized,flat)>.15f;
            Vector3 dir=aimed?aim:move.sqrMagnitude>.01f?move.normalized:-characterDirection.forward;
            Vector3 origin=characterBody.footPosition,destination=origin;
            float distance=Mathf.Clamp(Tuning.SubDistance.Value,0,64);
            // The grounded flag is passed only when on the ground and the direction's vertical
            // part lies in a narrow band near horizontal.
            destination=Position04.Substitute(characterBody,origin,dir,distance,characterMotor.isGrounded&&dir.y>=-.25882f&&dir.y<=.13917f);
            // Destinations closer than 0.5 count as no move, so no teleport and no effects happen.
            bool moved=(destination-origin).sqrMagnitude>=.25f;
            if(moved){
                // Every velocity source is zeroed so no momentum carries through the teleport.
                Combat.TeleportFoot(characterBody,destination);characterMotor.velocity=Vector3.zero;characterMotor.lastVelocity=Vector3.zero;characterMotor.rootMotion=Vector3.zero;characterMotor.Motor.BaseVelocity=Vector3.zero;
                if(NetworkServer.active){Feedback.Emit(-1,origin+Vector3.up*.5f,destination,1);Feedback.Emit(1,origin+Vector3.up*.5f,destination,1);Feedback.Emit(-2,destination+Vector3.up*.5f,origin,.6f);}else OwnerRequest07.Send(characterBody,OwnerRequest07.Substitute,origin,destination,0,null,0);
            }
            Diagnostics03.Write("SUB aimed="+aimed+" success="+moved+" distance="+Vector3.Distance(origin,destination)+" delta="+(destination-origin)+" velocity="+characterMotor.velocity+" lastVelocity="+characterMotor.lastVelocity);
        }
    }
    /// <summary>
    /// The state lasts 0.15 s, matching the protection window.
    /// </summary>
    public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&(!healthComponent.alive||fixedAge>=.15f))outer.SetNextStateToMain();}
    /// <summary>
    /// Protection ends on exit even if the state was cut short.
    /// </summary>
    public override void OnExit(){n.protectionUntil=0;if(v&&!n.deathStarted){v.subPending=true;}base.OnExit();}
    /// <summary>
    /// Only death-priority interrupts can cancel the teleport.
    /// </summary>
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority()=>EntityStates.InterruptPriority.Death;
}
