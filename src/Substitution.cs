using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    /// <summary>
    /// A short dodge state that lasts 0.15 s. On the server it picks a direction from movement and
    /// aim input and relocates the body up to a clamped distance along it. It also opens a brief
    /// protection window. FixedUpdate hands control back to the main state.
    /// </summary>
    public class Substitution : NejiState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // A dead body, or one whose death sequence has begun, does nothing; only the authority
            // requests the main state, and every instance returns before animating.
            if (!healthComponent.alive || n.deathStarted) { if (isAuthority) outer.SetNextStateToMain(); return; }
            Play("Substitution", 1f, 0);
            if (NetworkServer.active)
            {
                // The 0.15 s protection window matches the FixedUpdate exit time, and OnExit
                // clears it back to 0.
                n.rotating=n.barrage=false; n.protectionUntil=Time.time+.15f;
                Vector3 local=inputBank.moveVector, aim=inputBank.aimDirection.normalized;
                // The aim is flattened onto the horizontal plane; when aiming almost straight up
                // or down the flattened vector is near zero, so the character's facing is used
                // instead.
                Vector3 forward=Vector3.ProjectOnPlane(aim,Vector3.up).normalized; if(forward.sqrMagnitude<.01f) forward=characterDirection.forward;
                // Movement counts as aimed only when it is nonzero and leans toward the flattened
                // aim: pressing straight forward gives a dot of 1 (aimed), while a pure sideways
                // strafe gives 0 and does not pass the 0.15 threshold.
                bool aimed=local.sqrMagnitude>.01f && Vector3.Dot(local.normalized,forward)>.15f;
                // Aimed movement uses the full 3D aim direction, other movement uses the input
                // direction, and no input at all moves backward from the facing.
                Vector3 direction=aimed?aim:(local.sqrMagnitude>.01f?local.normalized:-characterDirection.forward);
                Vector3 start=characterBody.footPosition,best=start; float distance=Mathf.Clamp(Tuning.SubDistance.Value,0f,64f);
                // The final flag is true only when grounded and the direction's vertical component
                // lies between -0.25882 and 0.13917.
                best=Position04.Substitute(characterBody,start,direction,distance,characterMotor.isGrounded&&direction.y>=-.25882f&&direction.y<=.13917f);
                // A move shorter than 0.5 units (squared length 0.25) counts as failure, and no
                // teleport or effects happen.
                bool ok=(best-start).sqrMagnitude>=.25f;
                if(ok)
                {
                    // Every velocity source on the motor is zeroed so no momentum carries over
                    // from before the relocation.
                    Combat.TeleportFoot(characterBody,best); characterMotor.velocity=characterMotor.lastVelocity=characterMotor.rootMotion=Vector3.zero;
                    characterMotor.Motor.BaseVelocity=Vector3.zero;
                    Feedback.Emit(-1,start+Vector3.up*.5f,best);
                    Feedback.Emit(1,start+Vector3.up*.5f,best); Feedback.Emit(-2,best+Vector3.up*.5f,start,.6f);
                }
                // Logged whether or not the move succeeded, on the server only.
                Diagnostics03.Write("SUB aimed="+aimed+" success="+ok+" distance="+Vector3.Distance(start,best)+" delta="+(best-start)+" velocity="+characterMotor.velocity+" lastVelocity="+characterMotor.lastVelocity);
            }
        }
        /// <summary>
        /// Only the authority ends the state, on death or once 0.15 s have passed.
        /// </summary>
        public override void FixedUpdate() { base.FixedUpdate(); if ((isAuthority && (!healthComponent.alive || fixedAge >= .15f))) outer.SetNextStateToMain(); }
        public override void OnExit() { n.protectionUntil=0f; base.OnExit(); }
        /// <summary>
        /// Nothing below Death priority can interrupt the dodge, so the protection window runs its
        /// full length.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Death;
    }
    /// <summary>
    /// A 64-strike barrage on a skin-dependent timeline. The server gathers targets from a field
    /// and chooses or teleports to one. It follows that target and lands each strike when the
    /// technique clock reaches its scheduled time. The timeline pauses while no target is
    /// reachable.
    /// </summary>
    public class SixtyFourPalms : NejiState
    {
        /// <summary>
        /// Grown by Refresh but never past 256 entries; destroyed or dead members are pruned on
        /// each refresh.
        /// </summary>
        private System.Collections.Generic.List<HealthComponent> targets=new System.Collections.Generic.List<HealthComponent>();
        /// <summary>
        /// Damage multiplier per target, fixed the first time that target is seen; every strike
        /// indexes it, so a target must pass through Refresh before it can be hit.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<HealthComponent,float> bonus=new System.Collections.Generic.Dictionary<HealthComponent,float>();
        /// <summary>
        /// Strikes landed per target; Choose prefers the least-visited target to spread strikes
        /// across the group.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<HealthComponent,int> visits=new System.Collections.Generic.Dictionary<HealthComponent,int>();
        private readonly System.Collections.Generic.HashSet<HealthComponent> observed=new System.Collections.Generic.HashSet<HealthComponent>();
        private readonly System.Collections.Generic.HashSet<HealthComponent> defeated=new System.Collections.Generic.HashSet<HealthComponent>();
        /// <summary>
        /// Cumulative strike counts at the end of each of the six timeline stages, so the stages
        /// hold 2, 2, 4, 8, 16 and 32 strikes.
        /// </summary>
        private static readonly int[] milestones={2,4,8,16,32,64};
        private Collider targetPart; private uint voiceToken; private PalmsField field;
        private Vector3 anchorFoot, targetOffset; private HealthComponent target,aimCandidate,aimRequest;
        private int count=0,lastChosen=-1; private float duration,nextRefresh=0,retrySince=-1,aimSince=0; private bool pendingArrival=false,valid=false,started=false,previousJump=false,previousSprint=false,finished=false;
        private string endReason="interrupted";
        private float[] ends;
        private BarrageSuspend04 suspension;
        public static bool legacyTargetFilter=false;

        public override void OnEnter()
        {
            base.OnEnter(); if(!healthComponent.alive||n.deathStarted) {if(isAuthority) outer.SetNextStateToMain();return;}
            // Held jump or sprint is recorded here so that a button already down on entry is not
            // read as a fresh cancel press.
            previousJump=inputBank.jump.down; previousSprint=InputEdges.Sprint(inputBank);
            field=new PalmsField(characterBody);
            anchorFoot=characterBody.footPosition; rate=1f;
            // The ends array is read up to index 5, one end time per stage.
            duration=PalmsTimelineRC02.End(characterBody.skinIndex); ends=PalmsTimelineRC02.Ends(characterBody.skinIndex);
            targets=field.Collect(characterBody); valid=Combat.CanBegin(characterBody,targets);
            // Only the authority refunds the stock and leaves; elsewhere valid stays false and the
            // !valid branch of FixedUpdate handles the exit.
            if (!valid) { endReason=targets.Count==0?"empty-activation-field":"no-reachable-inner-target"; Diagnostics03.Write("PALMS reject="+endReason); if (isAuthority) { skillLocator.special.AddOneStock(); outer.SetNextStateToMain(); return; } }
            else
            {
                // An existing suspension component on the object is reused rather than duplicated.
                started=true; n.barrage=true; suspension=gameObject.GetComponent<BarrageSuspend04>()??gameObject.AddComponent<BarrageSuspend04>(); suspension.Begin(v);
                // Unsubscribed in OnExit.
                RoR2.GlobalEventManager.onCharacterDeathGlobal+=OnTargetDeath;
                Play("Palms_Stage0");
                if(NetworkServer.active){
                    voiceToken=++Feedback.serial; VictoryPool041 pool=GetComponent<VictoryPool041>(); if(pool) ++pool.pending;
                    // The forced Refresh fills the bonus and visits tables before the first strike
                    // can index them.
                    Refresh(true); Feedback.Owned(characterBody,5,duration+1.25f,field.center+Vector3.up*.025f);
                    Feedback.Voice(characterBody,2,voiceToken);
                }
                Diagnostics03.Write("PALMS begin candidates="+targets.Count+" center="+field.center.ToString("F3")+" gameplayOrigin="+field.activationCore.ToString("F3")+" radius="+field.radius+" above="+field.above+" below="+field.below+" duration="+duration+" language="+characterBody.skinIndex);
            }
        }
        /// <summary>
        /// Technique time comes from the suspension, which can pause it; without one it is plain
        /// state age.
        /// </summary>
        private float Clock=>suspension?suspension.TechniqueTime(fixedAge):fixedAge;
        /// <summary>
        /// The final animation starts 0.56666666 s before the last stage end.
        /// </summary>
        private float Windup=>ends[5]-.56666666f;
        /// <summary>
        /// Each stage spreads its strikes evenly up to that stage's end. Index 2 falls in stage 1
        /// (indices 2-3), giving Lerp(ends[0], ends[1], 1/2), the midpoint. Stage 5 spreads indices
        /// 32-62 over 31 slots, so index 62 lands at Windup-0.04. Index 63, the final strike, lands
        /// exactly at ends[5].
        /// </summary>
        private float StrikeAt(int index)
        {
            if(index==63) return ends[5]; int lo=0; float t0=0; for(int i=0;i<6;i++)
            { int hi=milestones[i]; if(index<hi){ if(i==5) return Mathf.Lerp(t0,Windup-.04f,(index-lo+1f)/31f); return Mathf.Lerp(t0,ends[i],(index-lo+1f)/(hi-lo)); } lo=hi;t0=ends[i]; } return ends[5];
        }
        private bool Eligible(HealthComponent h)=>Combat.Enemy(characterBody,h)&&TargetGeometry053.Attackable(h) && field.Pursuit(h);
        private bool InReach(HealthComponent h)=>Eligible(h)&&Position04.Reach(characterBody,h);
        private void Refresh(bool force=false)
        {
            // Unforced calls run at most every 0.1 s of state age.
            if(!force&&fixedAge<nextRefresh) return;nextRefresh=fixedAge+.1f; targets.RemoveAll(h=>!h||!h.alive);
            foreach(HealthComponent h in field.Collect(characterBody)) if(!targets.Contains(h)&&targets.Count<256) targets.Add(h);
            // The bonus is 1 plus the value n.Consume returns times StackBonus. The ContainsKey
            // guard means it is computed once per target.
            foreach(HealthComponent h in targets){observed.Add(h);if(!bonus.ContainsKey(h)){bonus[h]=1f+n.Consume(h)*Tuning.StackBonus.Value;visits[h]=0;Diagnostics03.Write("PALMS member="+h.GetInstanceID()+" pointBonus="+bonus[h]+" center="+field.center.ToString("F3"));}}
        }
        private void AimPriority()
        {
            // A target must line up within a dot of 0.9945 of the aim, and any better-aligned
            // target raises the bar.
            HealthComponent best=null; float bestDot=.9945f; Vector3 aim=inputBank.aimDirection.normalized;
            foreach(HealthComponent h in targets)
            {
                if(!Eligible(h)) continue;
                // The test point is the spot on the target's bounds closest to the aim ray at the
                // target's core distance, so large bodies can be aimed at anywhere on their
                // extent.
                Vector3 point=Position04.Bounds(h.body).ClosestPoint(inputBank.aimOrigin+aim*Vector3.Distance(inputBank.aimOrigin,h.body.corePosition));
                Vector3 test=point-inputBank.aimOrigin;float d=Vector3.Dot(test.normalized,aim);
                if(d>bestDot&&Combat.ClearLine(inputBank.aimOrigin,point)){best=h;bestDot=d;}
            }
            // The same candidate must stay under the crosshair for 0.16 s before it becomes a
            // request. A change of candidate restarts that timer, and the current target is never
            // requested.
            if(best!=aimCandidate){aimCandidate=best;aimSince=fixedAge;}else if(best&&best!=target&&fixedAge-aimSince>=.16f)aimRequest=best;
            if(aimRequest&&!Eligible(aimRequest))aimRequest=null;
        }
        private bool Choose()
        {
            // Order: the aim request first, then fewest strikes received, then anyone other than
            // the current target, then nearest by core distance.
            foreach(HealthComponent h in targets.Where(Eligible).OrderByDescending(h=>h==aimRequest).ThenBy(h=>visits.ContainsKey(h)?visits[h]:0).ThenBy(h=>h==target?1:0).ThenBy(h=>(h.body.corePosition-characterBody.corePosition).sqrMagnitude))
            {
                // A target already in reach is taken without moving; the offset from its nearest
                // part is stored so Follow can keep the same relative position.
                if(InReach(h)){target=h;targetPart=TargetGeometry053.Nearest(h,characterBody.corePosition);targetOffset=characterBody.footPosition-TargetGeometry053.Nearest(h,characterBody.corePosition).transform.position;aimRequest=null;Face();return true;}
                bool viaOrigin;Vector3 goal;
                // If no approach exists from the current spot, a route from the activation anchor
                // is tried, but only when the anchor itself is safe.
                if(!Combat.Approach(characterBody,h,out goal)) { if(!(Combat.Safe(characterBody,anchorFoot,true)&&Combat.ApproachFrom(characterBody,h,anchorFoot,out goal))){Diagnostics03.Write("PALMS rejectTarget="+h.GetInstanceID()+" reason=placement-or-obstruction remaining="+(64-count));continue;} viaOrigin=true; }
                else viaOrigin=false;
                Vector3 from=characterBody.footPosition;
                // A route through the anchor teleports there first, and a separate trail is drawn
                // for that leg.
                if(viaOrigin) { Combat.TeleportFoot(characterBody,anchorFoot);Feedback.Trail(characterBody,from+Vector3.up,anchorFoot+Vector3.up);from=anchorFoot;}
                // Transforms are synced so later physics queries this tick see the new position;
                // pendingArrival makes the strike loop wait a tick before hitting.
                Combat.TeleportFoot(characterBody,goal);BarrageSuspend04.Zero(characterMotor);Physics.SyncTransforms();pendingArrival=true;
                target=h;targetPart=TargetGeometry053.Nearest(h,characterBody.corePosition);targetOffset=goal-TargetGeometry053.Nearest(h,characterBody.corePosition).transform.position;aimRequest=null;
                Face();Feedback.Trail(characterBody,from+Vector3.up,goal+Vector3.up);Diagnostics03.Write("PALMS target="+h.GetInstanceID()+" count="+targets.Count+" used="+count+" viaOrigin="+viaOrigin);
                return true;
            }
            // Clearing the target on failure lets callers detect the miss through the null target.
            target=null;return false;
        }
        private bool Acquire()
        {
            // A failed choice gets one forced refresh before the timeline pauses.
            if(!Choose()){Refresh(true);
                if(!Choose()){
                    // The timeline stays paused while no target can be reached.
                    suspension.PauseTimeline(true);
                    if(retrySince<0){retrySince=fixedAge;Diagnostics03.Write("PALMS reacquire used="+count+" candidates="+targets.Count);}
                    // After the retry window, refresh once more before ending the technique.
                    else if(fixedAge-retrySince>=.35f){Refresh(true);if(!Choose()){End(targets.Count==0?"confirmed-empty-field":"no-safe-route-after-reacquisition");return false;}}
                    else return false;
                    // Reached after the first miss opens the retry window, where the target is
                    // null, or after the final Choose succeeds.
                    if(!target)return false;
                }
            }
            // lastChosen records the strike count so the every-fourth-strike forced reacquire
            // fires only once for that count.
            suspension.PauseTimeline(false);retrySince=-1f;lastChosen=count;return true;
        }
        /// <summary>
        /// Only deaths of targets that have been in the field are recorded.
        /// </summary>
        private void OnTargetDeath(RoR2.DamageReport d){if(d.victim&&observed.Contains(d.victim))defeated.Add(d.victim);}
        private void Follow()
        {
            if(!target)return;
            if(!Eligible(target)){Diagnostics03.Write("PALMS lostTarget="+target.GetInstanceID()+" reason=dead-immune-or-pursuit-limit");target=null;return;}
            Vector3 wanted=(targetPart?targetPart.transform.position:TargetGeometry053.Point(target,characterBody.corePosition))+targetOffset,current=characterBody.footPosition;
            // Drift under 0.02 units (squared 0.0004) is ignored, which avoids a teleport every
            // tick.
            if((wanted-current).sqrMagnitude>.0004f)
            {
                if(!TargetGeometry053.Safe(characterBody,target,wanted,current)){Diagnostics03.Write("PALMS lostTarget="+target.GetInstanceID()+" reason=follow-obstructed");target=null;return;}
                Combat.TeleportFoot(characterBody,wanted);BarrageSuspend04.Zero(characterMotor);
            }
            Face();
        }
        /// <summary>
        /// Facing stays horizontal and is left unchanged when the target is almost directly above
        /// or below.
        /// </summary>
        private void Face(){if(target){Vector3 d=Vector3.ProjectOnPlane(TargetGeometry053.Point(target,characterBody.corePosition)-characterBody.corePosition,Vector3.up);if(d.sqrMagnitude>.01f)characterDirection.forward=d.normalized;}}
        private void Present()
        {
            if(!v||n.deathStarted)return; float t=Clock;
            v.skillOverride=true;
            // Stage i is the first whose end time is still ahead. For a time between ends[0] and
            // ends[1], i is 1 and Palms_Stage1 is seeked at its normalized progress times its clip
            // length. Stage 5 ends at Windup-0.04, and the final clip's time is clamped to
            // 0.76666665.
            if(t>=Windup) v.Seek("Palms_FinalRC02",Mathf.Clamp(t-Windup,0,.76666665f));
            else{int i=0;while(i<5&&t>=ends[i])i++;float t0=i==0?0:ends[i-1],t1=i==5?Windup-.04f:ends[i];v.Seek("Palms_Stage"+i,Mathf.Clamp01((t-t0)/Mathf.Max(.01f,t1-t0))*v.player["Palms_Stage"+i].length);}
        }
        private void End(string reason)
        {
            // The finished flag makes End run once; OnExit calls it again with the stored reason.
            if(finished)return;finished=true;valid=false;endReason=reason;n.barrage=false;
            if(suspension)suspension.End();
            // The victory line and queue fire only when the barrage began, ended short of 64
            // strikes and the body is alive outside a death.
            if(started&&count<64&&healthComponent&&healthComponent.alive&&!n.deathStarted&&reason!="death"&&RoR2.Run.instance&&characterBody.isActiveAndEnabled){Feedback.Voice(characterBody,99,voiceToken);Victory04.Queue(characterBody);}
            Feedback.Owned(characterBody,4);
            Diagnostics03.Write("PALMS end="+endReason+" strikes="+count+" remaining="+(64-count)+" candidates="+targets.Count+" eligible="+targets.Count(Eligible)+" center="+(field==null?"none":field.center.ToString("F3")));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); if(!healthComponent.alive||n.deathStarted){End("death");if(isAuthority)outer.SetNextStateToMain();return;}
            // After a full 64-strike finish the final animation keeps playing until the clock
            // passes ends[5] plus 0.2 s; any other ended or rejected state leaves at once on the
            // authority.
            if(!valid){if(finished&&count==64)Present();if(isAuthority&&(!(finished&&count==64)||Clock>=ends[5]+.2f))outer.SetNextStateToMain();return;}
            bool jump=inputBank.jump.down, sprint=InputEdges.Sprint(inputBank);
            // Only a fresh press of jump or sprint cancels the technique.
            bool freshJump=jump&&!previousJump, freshSprint=sprint&&!previousSprint;
            previousJump=jump;previousSprint=sprint;
            // A sprint cancel sets sprinting so the main state continues the sprint.
            if(isAuthority&&(freshJump||freshSprint)){if(freshSprint)characterBody.isSprinting=true;End(freshJump?"fresh-jump":"fresh-sprint");outer.SetNextStateToMain();return;}
            Present();
            if(NetworkServer.active)
            {
                Refresh();AimPriority(); Follow(); if(!InReach(target))Acquire();
                // The loop catches up every strike whose time has passed this tick, and the g
                // counter stops it after 68 passes.
                int g=0;for(;valid&&!suspension.timelinePaused&&count<64&&Clock>=StrikeAt(count)&&g++<68;)
                {
                    // Counts 0, 4, 8 and so on force a new choice, spreading the barrage across
                    // targets.
                    bool forceAcquire=count%4==0&&lastChosen!=count&&count<63;
                    if((forceAcquire||aimRequest||!InReach(target))&&!Acquire()){
                        break;
                    }
                    // After a teleport to a new target the strike waits for the next tick.
                    if(pendingArrival){pendingArrival=false;break;}
                    // Skipping without counting makes the next pass reacquire, since the target is
                    // now null.
                    if(!InReach(target)){target=null;continue;}
                    HealthComponent hit=target;Vector3 contact=TargetGeometry053.Point(hit,characterBody.corePosition);
                    // The final-impact object is built before damage for strike 63; damage scales
                    // with the character's damage stat, the tuning value and the target's bonus.
                    FinalImpact053 finalHit=count==63?new FinalImpact053(characterBody,hit,contact):null; bool occupied=Combat.Damage(characterBody,hit,damageStat*Tuning.PalmsDamage.Value*bonus[hit],Tuning.PalmsProc.Value,contact,"palms-"+(count+1),true);
                    ++count;++visits[hit];
                    // The 64th strike runs the final impact with the bonus table; other strikes
                    // emit the effect only when Damage reports true.
                    if(count==64&&finalHit!=null) finalHit.Execute(bonus); else if(occupied) Feedback.Emit(0,contact,characterBody.corePosition,.4f);
                    if(milestones.Contains(count))Diagnostics03.Write("PALMS milestone="+count+" elapsed="+fixedAge+" techniqueTime="+Clock);
                    if(!hit||!hit.alive) target=null;
                }
                if(count==64) End("budget-complete");
            }
            // The deadline uses state age rather than the technique clock, so paused time counts
            // toward duration plus 1 s.
            if(isAuthority && (!(valid||count==64) || fixedAge>=duration+1f)) { if(valid) End("bounded-execution-deadline"); outer.SetNextStateToMain(); }
        }
        public override void OnExit()
        {
            // End does nothing here if it already ran.
            End(endReason); RoR2.GlobalEventManager.onCharacterDeathGlobal-=OnTargetDeath;
            if(suspension)suspension.End(); n.barrage=false;target=null;targets.Clear();bonus.Clear();if(started)Feedback.Voice(characterBody,99,voiceToken);
            Feedback.Owned(characterBody,4);if(v&&!n.deathStarted)v.ReleaseSeek();
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
    }
    /// <summary>
    /// Server-side mover for a projectile turned back at its shooter. It drives the projectile by
    /// hand each physics tick and resolves on the first enemy, world hit or timeout.
    /// </summary>
    public class ControlledReturn053 : MonoBehaviour
    {
        private RoR2.CharacterBody owner,attacker;private Vector3 direction;private float speed,damage,proc,until;private bool resolved;private Rigidbody rb;
        // Takes over a projectile, cancels its damage and sends it back at its source with doubled speed and five times the damage.
        public static void Begin(RoR2.Projectile.ProjectileController p,NejiBody n,RoR2.CharacterBody source,Vector3 contact,float incomingSpeed)
        {
            RoR2.Projectile.ProjectileDamage d=p.GetComponent<RoR2.Projectile.ProjectileDamage>();ControlledReturn053 r=p.gameObject.AddComponent<ControlledReturn053>();
            // The return lasts at most 4 s.
            r.owner=n.body;r.attacker=source;r.speed=incomingSpeed*2f;r.damage=d.damage*5f;r.proc=p.procCoefficient;r.until=Time.time+4f;r.rb=p.GetComponent<Rigidbody>();
            // Zeroing the original damage stops the projectile's own components from dealing any;
            // the old value is kept for the log.
            float cancelled=d.damage;d.damage=0;
            // Colliders and the listed motion, impact and homing components are switched off so
            // only this component moves and resolves the projectile.
            foreach(Collider c in p.GetComponents<Collider>())c.enabled=false;
            foreach(MonoBehaviour m in p.GetComponents<MonoBehaviour>())if(m is RoR2.Projectile.ProjectileSimple||m is RoR2.Projectile.ProjectileStickOnImpact||m is RoR2.Projectile.ProjectileOverlapAttack||m is RoR2.Projectile.ProjectileImpactExplosion||m is RoR2.Projectile.ProjectileSteerTowardTarget||m is RoR2.Projectile.ProjectileDirectionalTargetFinder)m.enabled=false;
            p.IgnoreCollisionsWithOwner(false);
            // SetOwner is called through reflection when present; otherwise the owner field is set
            // directly.
            var mi=typeof(RoR2.Projectile.ProjectileController).GetMethod("SetOwner");if(mi!=null)mi.Invoke(p,new object[]{n.gameObject});else p.owner=n.gameObject;
            p.teamFilter.teamIndex=n.body.teamComponent.teamIndex;
            var st=p.GetComponent<RoR2.Projectile.ProjectileStickOnImpact>();if(st)st.Detach();
            p.transform.SetParent(null,true);p.transform.position=contact;
            // A kinematic, gravity-free body keeps physics from moving it, since FixedUpdate
            // writes positions directly.
            if(r.rb){r.rb.useGravity=false;r.rb.velocity=Vector3.zero;r.rb.isKinematic=true;r.rb.position=contact;}
            r.Aim(); Feedback.Emit(2,contact,source.corePosition,.6f);
            Diagnostics03.Write("BRASS_RETURN projectile="+p.name+" speed="+incomingSpeed+"->"+r.speed+" damage="+cancelled+"->"+r.damage+" source="+source.GetInstanceID());
        }
        /// <summary>
        /// Leads the target by its velocity over the estimated flight time, capped at 0.25 s, with
        /// the offset capped at 2.5 units. At distance 20 and speed 100 the time is 0.2 s, so a
        /// velocity of 10 shifts the aim 2 units.
        /// </summary>
        private void Aim(){if(!attacker)return;Vector3 center=attacker.mainHurtBox?attacker.mainHurtBox.transform.position:attacker.corePosition,vel=attacker.characterMotor?attacker.characterMotor.velocity:attacker.GetComponent<Rigidbody>()?attacker.GetComponent<Rigidbody>().velocity:Vector3.zero;center+=Vector3.ClampMagnitude(vel*Mathf.Min(.25f,Vector3.Distance(transform.position,center)/speed),2.5f);direction=(center-transform.position).normalized;transform.rotation=RoR2.Util.QuaternionSafeLookRotation(direction);}
        private void FixedUpdate()
        {
            if(!NetworkServer.active||resolved)return;
            // The return ends without damage when the owner or attacker is gone, the attacker has
            // died or the 4 s limit has passed.
            if(!owner||!attacker||!attacker.healthComponent.alive||Time.time>=until){Finish();return;}
            // Hit an enemy already overlapping the projectile before moving it.
            foreach(Collider c in Physics.OverlapSphere(transform.position,.28f,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
            {
                RoR2.HurtBox h=c.GetComponent<RoR2.HurtBox>();if(h&&Combat.Enemy(owner,h.healthComponent)){Combat.Damage(owner,h.healthComponent,damage,proc,transform.position,"physical-return",true);Feedback.Emit(2,transform.position,owner.corePosition,.5f);Diagnostics03.Write("BRASS_RETURN overlapHit="+h.healthComponent.name+" damage="+damage);Finish();return;}
            }
            Aim();
            // Only this tick's travel distance is swept, sorted nearest first so the first
            // blocking collider decides the outcome.
            float travel=speed*Time.fixedDeltaTime;var hits=Physics.SphereCastAll(transform.position,.28f,direction,travel,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).OrderBy(x=>x.distance);
            foreach(RaycastHit hit in hits)
            {
                RoR2.HurtBox h=hit.collider.GetComponent<RoR2.HurtBox>();
                if(h)
                {
                    // Non-enemy hurtboxes are skipped, so allies do not stop the projectile.
                    if(!Combat.Enemy(owner,h.healthComponent))continue;
                    Combat.Damage(owner,h.healthComponent,damage,proc,hit.point,"physical-return",true);
                    Feedback.Emit(2,hit.point,transform.position,.5f);Diagnostics03.Write("BRASS_RETURN hit="+h.healthComponent.name+" damage="+damage+" proc="+proc);Finish();return;
                }
                // World geometry ends the return without damage.
                if(hit.collider.gameObject.layer==LayerIndex.world.intVal){Diagnostics03.Write("BRASS_RETURN blocked-world object="+hit.collider.name+" point="+hit.point+" source="+transform.position+" aim="+direction);Finish();return;}
            }
            // Movement happens only when nothing in the sweep resolved it.
            Vector3 next=transform.position+direction*travel;if(rb)rb.position=next;transform.position=next;
        }
        /// <summary>
        /// The resolved flag makes the network destroy happen once.
        /// </summary>
        private void Finish(){if(resolved)return;resolved=true;NetworkServer.Destroy(gameObject);}
    }
}
