/*
 * Runs damage rules for the Neji body, its counter-attacks, and the placement and line-of-sight
 * checks used by its skills. Init installs hooks once. Thread-local depth counters rise while
 * bullets fire or a golem laser enters, so the TakeDamage hook can tell physical hits from other
 * damage. A rotating, alive Neji on the server rejects those hits and hands them to
 * NejiBody.Counter. Damage produced by a counter is marked in a weak table, and the countering
 * flag is set around it, so it is never countered in turn. SafeFrom and ApproachFrom check capsule
 * fit and sweep, then pick a foot position next to an enemy.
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
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;

namespace YoungNeji
{
    /// <summary>Damage hooks, counters, and placement and line-of-sight checks.</summary>
    public static class Combat
    {
        /// <summary>
        /// countering is true only while NejiBody.Counter deals its return damage. The two depth
        /// counters are per thread and count nesting levels rather than acting as a flag, so a
        /// nested Fire or ProcessHit call cannot clear the state early.
        /// </summary>
        public static bool countering;[System.ThreadStatic]static int bulletDepth,laserDepth;
        public static bool traceDefense;
        /// <summary>
        /// Marks DamageInfo objects created with kind "rotation-counter" so the TakeDamage hook
        /// rejects them without countering again. The table holds its keys weakly, so an entry goes
        /// away once its hit is collected.
        /// </summary>
        static readonly ConditionalWeakTable<DamageInfo,object> returnedHits=new ConditionalWeakTable<DamageInfo,object>();
        public static bool InGolemLaser=>laserDepth>0;
        /// <summary>
        /// Requires a body with a team component on a team other than the owner's and not Neutral.
        /// The owner's health is not checked. Enemy adds the alive check.
        /// </summary>
        public static bool Hostile(CharacterBody owner,HealthComponent h)=>h&&h.body&&h.body.teamComponent&&h.body.teamComponent.teamIndex!=owner.teamComponent.teamIndex&&h.body.teamComponent.teamIndex!=TeamIndex.Neutral;
        public static bool Enemy(CharacterBody owner,HealthComponent h)=>h&&h.alive&&Hostile(owner,h);
        /// <summary>
        /// Adds the gap between the transform and the foot so the feet land at foot. For example, a
        /// transform 1 unit above the feet and foot (0,0,0) puts the object at (0,1,0).
        /// </summary>
        public static void TeleportFoot(CharacterBody b,Vector3 foot)=>TeleportHelper.TeleportGameObject(b.gameObject,foot+(b.transform.position-b.footPosition));
        public static void Init()
        {
            // Any character death, including non-Neji deaths, starts DeathReliability for the
            // victim.
            Refinement04.Init();GlobalEventManager.onCharacterDeathGlobal+=r=>{if(r.victimBody)DeathReliability.Begin(r.victimBody);};
            // Slows the body for as long as its rotating flag is set.
            RecalculateStatsAPI.GetStatCoefficients += (body,args)=>{var n=body.GetComponent<NejiBody>();if(n&&n.rotating)args.moveSpeedReductionMultAdd+=3;};
            // try/finally restores the counters even if the original throws. Otherwise every later
            // hit would count as physical.
            On.RoR2.BulletAttack.Fire+= (orig,self)=>{bulletDepth++;try{orig(self);}finally{bulletDepth--;}};
            On.RoR2.BulletAttack.ProcessHit+= (On.RoR2.BulletAttack.orig_ProcessHit orig,BulletAttack self,ref BulletAttack.BulletHit hit)=>{bulletDepth++;try{return orig(self,ref hit);}finally{bulletDepth--;}};
            On.EntityStates.GolemMonster.FireLaser.OnEnter+= (orig,self)=>{laserDepth++;try{orig(self);}finally{laserDepth--;}};
            On.RoR2.HealthComponent.TakeDamage+= (orig,self,hit)=>{
                var n=self.body?self.body.GetComponent<NejiBody>():null;
                // Barrage or an unexpired protectionUntil rejects every hit outright, before any
                // other check.
                if(NetworkServer.active&&n&&self.alive){if(n.barrage||Time.time<n.protectionUntil){hit.rejected=true;return;}
                    // edge tests one specific damage-type bit. Hits with that bit, like
                    // damage-over-time ticks, are never countered.
                    bool dot=hit.dotIndex!=DotController.DotIndex.None,edge=(ulong)(hit.damageType&(DamageTypeCombo)(DamageType)2097152)!=0;
                    bool prefailureProjectile=hit.inflictor&&hit.inflictor.GetComponent<RoR2.Projectile.ProjectileController>();
                    // Golem laser damage counts as physical only while defense02 is on.
                    bool physical=bulletDepth>0||prefailureProjectile||Combat.defense02&&laserDepth>0;
                    if(traceDefense)Plugin.instance.Log.LogInfo("DEFENSE incoming="+hit.damage+" rotating="+n.rotating+" bullet="+bulletDepth+" laser="+laserDepth+" attacker="+(hit.attacker?hit.attacker.name:"none"));
                    // The hit is rejected and the feedback plays even when no counter follows. A
                    // hit that is itself a returned counter, or that comes from a projectile
                    // carrying PhysicalReturn04, is not countered again. That stops two rotating
                    // users from countering each other's counters forever.
                    if(n.rotating&&!hit.rejected&&!countering&&!dot&&!edge&&physical&&hit.attacker&&hit.attacker!=n.gameObject&&Hostile(n.body,hit.attacker.GetComponent<HealthComponent>())){hit.rejected=true;bool returned=returnedHits.TryGetValue(hit,out _);bool rotatingReturn=prefailureProjectile&&hit.inflictor.GetComponent<PhysicalReturn04>();if(!returned&&!rotatingReturn)n.Counter(hit);Feedback.Emit(2,hit.position,n.body.corePosition,.4f);return;}}
                // Stores the hit's force, capped at magnitude 1200, for the death ragdoll. For
                // example, a force of 3000 forward becomes 1200 forward.
                if(n&&!hit.rejected)n.deathImpulse=Vector3.ClampMagnitude(hit.force,1200);
                // Runs before orig so it can change the hit before it is applied.
                ReturnStackRC.Apply(self,hit);
                // Records health before the hit so the diagnostic can report the real loss.
                float before=self.health;
                orig(self,hit);
                // Death handling starts on every peer, but the death feedback plays only on the
                // server.
                if(n&&!self.alive) {DeathReliability.Begin(self.body);if(NetworkServer.active)Feedback.Death(self.body,n.deathImpulse);}
                if(hit.inflictor&&hit.inflictor.GetComponent<PhysicalReturn04>())Diagnostics03.Write("RETURN_HIT victim="+self.name+" incoming="+hit.damage+" actualLoss="+(before-self.health)+" rejected="+hit.rejected+" owner="+(hit.attacker?hit.attacker.name:"none"));
            };
        }
        /// <summary>Deals server-side damage and reports whether the target lost health, shield or barrier.</summary>
        public static bool Damage(CharacterBody b,HealthComponent h,float value,float proc,Vector3 pos,string kind,bool rollCrit=true)
        {if(!NetworkServer.active||(!Enemy(b,h)&&!((kind.StartsWith("primary-")||kind=="rotation")&&Environmental053.Egg(h))))return false;if((kind=="rotation"||kind=="rotation-counter")||kind=="physical-return"){var n=b.GetComponent<NejiBody>();if(n)value*=n.PointMultiplier(h);}var info=new DamageInfo{attacker=b.gameObject,inflictor=b.gameObject,damage=value,crit=rollCrit&&Util.CheckRoll(b.crit,b.master),position=pos,force=Vector3.zero,procCoefficient=proc,damageType=DamageType.Generic};if(kind=="rotation-counter")returnedHits.Add(info,new object());float before=h.health,control=h.health+h.shield+h.barrier;h.TakeDamage(info);if(!info.rejected){GlobalEventManager.instance.OnHitEnemy(info,h.gameObject);GlobalEventManager.instance.OnHitAll(info,h.gameObject);}OnDamage?.Invoke(kind,b,h,before-h.health);return!info.rejected&&h.health+h.shield+h.barrier<control;}
        public static void Reflect(NejiBody n) => PhysicalReturn04.Scan(n);
        /// <summary>
        /// True when no world-layer collider crosses the segment. Triggers are ignored.
        /// </summary>
        public static bool ClearLine(Vector3 a,Vector3 b)=>!Physics.Linecast(a,b,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
        /// <summary>Checks that the capsule fits at the foot position, optionally that the way there is clear, and that no other character overlaps it.</summary>
        public static bool Safe(CharacterBody b,Vector3 foot,bool requirePath=true)=>SafeFrom(b,foot,b.footPosition,requirePath);
        /// <summary>
        /// SyncTransforms makes the queries see transforms moved this frame. The lower sphere
        /// centre is lifted r+0.025 so the capsule does not touch the ground. For example, r=0.5
        /// and h=2 at foot y=0 give centres at y=0.525 and y=1.5. The checks run in order: world
        /// overlap, then the sweep from origin (skipped for moves under about 0.03), then any
        /// hurtbox belonging to another body.
        /// </summary>
        public static bool SafeFrom(CharacterBody b,Vector3 foot,Vector3 origin,bool requirePath=true)
        {Physics.SyncTransforms();var cap=b.characterMotor.Motor.Capsule;float r=cap.radius,h=cap.height;Vector3 bottom=foot+Vector3.up*(r+.025f),top=foot+Vector3.up*Mathf.Max(r,h-r);if(Physics.CheckCapsule(bottom,top,r,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))return false;if(requirePath){Vector3 w=foot-origin;if(w.sqrMagnitude>.001f&&Physics.CapsuleCast(origin+Vector3.up*(r+.025f),origin+Vector3.up*Mathf.Max(r,h-r),r,w.normalized,w.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))return false;}return!Physics.OverlapCapsule(bottom,top,r,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).Any(c=>{var hb=c.GetComponent<HurtBox>();return hb&&hb.healthComponent&&hb.healthComponent.body!=b;});}
        /// <summary>
        /// Uses the body's current feet as the starting point.
        /// </summary>
        public static bool Approach(CharacterBody b,HealthComponent enemy,out Vector3 foot)=>ApproachFrom(b,enemy,b.footPosition,out foot);
        public static bool ApproachFrom(CharacterBody b,HealthComponent enemy,Vector3 origin,out Vector3 foot)=>Position04.Approach(b,enemy,origin,out foot);

        /// <summary>
        /// Returns true at the first target that passes all four checks. The reason names the first
        /// check that failed. Per-target and summary logs are written only once nextReject has
        /// passed, and the summary pushes it 0.5 s ahead.
        /// </summary>
        public static bool CanBegin(CharacterBody b,List<HealthComponent> targets)
        {var field=new PalmsField(b);foreach(var h in targets){string reason=!Enemy(b,h)?"dead-or-hostile-state":!TargetGeometry053.Attackable(h)?"immune-or-no-enabled-hurtbox":!field.Inner(h)?"outside-inner-cylinder":!Approach(b,h,out _)?"obstructed-or-no-safe-offset":null;if(reason==null)return true;if(Time.time>=nextReject)Diagnostics03.Write("ACTIVATION target="+h.name+" reject="+reason+" nearest="+(TargetGeometry053.Point(h,b.corePosition)-b.corePosition));}if(Time.time>=nextReject){Diagnostics03.Write("ACTIVATION rejected candidates="+targets.Count+" origin="+field.activationCore+" diagram="+field.center+" inner="+Tuning.PalmsInnerRadius.Value+" above="+field.above+" below="+field.below);nextReject=Time.time+.5f;}return false;}
        /// <summary>
        /// A static field, so the log throttle is shared by every caller.
        /// </summary>
        static float nextReject;
        /// <summary>
        /// Builds a fresh PalmsField from b and returns whatever it collects.
        /// </summary>
        public static List<HealthComponent> Targets(CharacterBody b,Vector3 center,bool requireSafe)=>new PalmsField(b).Collect(b);

        /// <summary>Hits each new target in front of the user within reach and with a clear line of sight.</summary>
        public static void Melee(CharacterBody b,int step,HashSet<HealthComponent> seen)
        {Vector3 core=b.corePosition,dir=b.inputBank.aimDirection;float reach=Tuning.PrimaryReach.Value;foreach(var c in Physics.OverlapSphere(core,reach,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){var hb=c.GetComponent<HurtBox>();if(!hb||!Environmental053.ContactTarget(b,hb.healthComponent)||seen.Contains(hb.healthComponent))continue;Vector3 p=c.ClosestPoint(core),w=p-core;if(w.sqrMagnitude>.1f&&Vector3.Dot(w.normalized,dir)<.2f)continue;if(!ClearLine(core,p)||!ClearLine(core,hb.healthComponent.body.corePosition))continue;seen.Add(hb.healthComponent);bool hit=Damage(b,hb.healthComponent,b.damage*Tuning.Primary[step].Value,Tuning.PrimaryProc.Value,p,"primary-"+step);if(hit){if(Combat.Enemy(b,hb.healthComponent))b.GetComponent<NejiBody>().AddPoint(hb.healthComponent);Feedback.Emit(0,p,core,.4f);}}}
        /// <summary>
        /// Damage calls this with the kind, the attacker, the target and the health lost. Shield
        /// and barrier loss are not included.
        /// </summary>
        public static System.Action<string,CharacterBody,HealthComponent,float> OnDamage;
        /// <summary>
        /// When true, golem laser hits count as physical for the rotation defence.
        /// </summary>
        public static bool defense02 = true;
        static readonly Dictionary<RoR2.Projectile.ProjectileController,float> reflected=new Dictionary<RoR2.Projectile.ProjectileController,float>();
    }
}
