/*
 * Provides combat helpers for a custom character. They cover counter damage that can finish two
 * specific enemy bodies, a short cosmetic burst, a suspension component that freezes movement and
 * gravity during a barrage whose timeline can be paused, ground-following position stepping, and
 * server-side reflection of hostile projectiles back at their owners. Refinement04.Init must run
 * once to install the movement hook that keeps suspended motors at zero. FinalChakra shares a
 * static instance counter and a lazily loaded mesh. ReturnStackRC remembers the first damage seen
 * per DamageInfo so that scaling a reflected hit never compounds.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Projectile = RoR2.Projectile;

namespace YoungNeji
{
    public static class CounterRules {
        public static bool Special(CharacterBody b) => b.bodyIndex==BodyCatalog.FindBodyIndex("WispBody")||b.bodyIndex==BodyCatalog.FindBodyIndex("GolemBody");
        /// <summary>
        /// Returns the larger of the incoming damage (doubled on a crit) and a floor pre-divided by
        /// the attacker's armor multiplier, so that reducing it by that multiplier leaves 0.01
        /// above the floor. For example, a floor of 100 with armor 20 gives a multiplier of 100/120
        /// ≈ 0.833 and a raw value of 100.01/0.833 ≈ 120.01. Negative armor uses 2 - 100/(100 -
        /// armor), so armor -50 gives a multiplier of about 1.333.
        /// </summary>
        public static float Amount(CharacterBody attacker,DamageInfo incoming) {
            float crossed=incoming.damage*(incoming.crit?2f:1f); float floor=0f;
            // A wisp's floor is its own full health. A golem has a floor only while
            // Combat.InGolemLaser is set; otherwise the floor stays 0 and only the crossed damage
            // counts.
            if(attacker.bodyIndex==BodyCatalog.FindBodyIndex("WispBody"))floor=attacker.healthComponent.fullHealth;
            else if(attacker.bodyIndex==BodyCatalog.FindBodyIndex("GolemBody")&&Combat.InGolemLaser){
                CharacterBody wisp=BodyCatalog.FindBodyPrefab("WispBody").GetComponent<CharacterBody>();
                // Scales the prefab wisp's health to the golem's level, with level 1 giving base
                // health only; levels below 1 are clamped so the growth never goes negative.
                float wispMax=wisp.baseMaxHealth+wisp.levelMaxHealth*Mathf.Max(0f,attacker.level-1f);
                floor=Mathf.Max(attacker.healthComponent.fullHealth*0.5f,wispMax);
            }
            float armor=attacker.armor; float multiplier=armor>=0f?100f/(100f+armor):2f-100f/(100f-armor);float raw=Mathf.Max(crossed,floor>0f?(floor+0.01f)/multiplier:0f);Diagnostics03.Write("COUNTER attacker="+attacker.name+" level="+attacker.level+" health="+attacker.healthComponent.health+" full="+attacker.healthComponent.fullHealth+" armor="+armor+" floor="+floor+" raw="+raw);return raw; }
    }
    public class FinalChakra : MonoBehaviour {
        /// <summary>
        /// live counts existing bursts and caps them at four; Emit raises it and OnDestroy lowers
        /// it. sourceWake is loaded on first use and shared by every burst.
        /// </summary>
        private static int live;private static Mesh sourceWake;
        private LineRenderer[] arcs;private ParticleSystem particles;private float born;private Vector3 direction;private Material mat;
        /// <summary>
        /// For each hurtbox collider, projects the box's center offset from the core onto direction
        /// and adds the box's half-size along that direction, then keeps the largest result, never
        /// less than body.radius, plus a 0.12 margin. A box centered 1 ahead with extents 0.5 along
        /// direction (1,0,0) gives 1.5 + 0.12 = 1.62.
        /// </summary>
        public static float TargetExtent(CharacterBody body,Vector3 direction){ float best=body.radius; foreach(HurtBox h in body.GetComponentsInChildren<HurtBox>()){ Collider c=h.GetComponent<Collider>(); if(!c)continue; Bounds b=c.bounds; float extent=Vector3.Dot(b.center-body.corePosition,direction)+Vector3.Dot(b.extents,new Vector3(Mathf.Abs(direction.x),Mathf.Abs(direction.y),Mathf.Abs(direction.z))); best=Mathf.Max(best,extent);} return best+0.12f; }
        public static void Emit(Vector3 exit,Vector3 source,float scale) {
            // New bursts are silently dropped while four are alive.
            if(live>=4)return;
            GameObject g=new GameObject("Neji directional final palm - cosmetic");
            g.transform.position=exit;
            FinalChakra c=g.AddComponent<FinalChakra>();
            c.direction=(exit-source).normalized;g.transform.rotation=RoR2.Util.QuaternionSafeLookRotation(c.direction);c.born=Time.time;
            // Each burst owns its own copy of the glow material, so fading it in Update leaves
            // other bursts untouched; OnDestroy frees the copy.
            c.mat=new Material(Feedback.glow);c.arcs=new LineRenderer[8];live++;
            // Eight rings widen by 0.16 each and stack 0.58 apart along the local forward axis;
            // the first is drawn thicker. With scale 1, ring 3 has radius 1.13 at depth 1.74.
            // Scale is clamped to 0.8 to 2.0.
            for(int r=0;r<8;r++){
                GameObject ring=new GameObject("Chakra wake");
                ring.transform.SetParent(g.transform,false);
                LineRenderer l=ring.AddComponent<LineRenderer>();
                // Local-space points let the rings move, turn and grow with the parent transform
                // in Update.
                l.useWorldSpace=false;l.loop=true;l.positionCount=32;
                l.sharedMaterial=c.mat;l.widthMultiplier=r==0?0.30f:0.13f;
                c.arcs[r]=l;
                for(int k=0;k<32;k++){
                    float a=k*Mathf.PI*2f/32f;
                    float radius=(0.65f+r*0.16f)*Mathf.Clamp(scale,0.8f,2.0f);
                    l.SetPosition(k,new Vector3(Mathf.Cos(a)*radius,Mathf.Sin(a)*radius,r*0.58f));
                }
            }
            // Three smooth layers express pressure build-up and release without any
            // gameplay probes. They follow the outward wake but never follow the hand.
            for(int layer=0;layer<3;layer++){
                GameObject pressure=new GameObject("Layered source pressure wake");
                pressure.transform.SetParent(g.transform,false);
                MeshFilter mf=pressure.AddComponent<MeshFilter>();
                if(!sourceWake)sourceWake=Feedback.LoadMesh("FinalWake.json");
                mf.sharedMesh=sourceWake;pressure.AddComponent<MeshRenderer>().sharedMaterial=c.mat;
                // Each layer narrows by 0.40 and lengthens by 0.6, so layer 2 is 1.30 wide and 6.7
                // long, and each is rolled 53 degrees further to break up the outline.
                pressure.transform.localScale=new Vector3(2.10f-layer*0.40f,2.10f-layer*0.40f,5.5f+layer*0.6f);
                pressure.transform.localRotation=Quaternion.Euler(0f,0f,layer*53f);
            }
            // Particles share the same wake axis and disposable asset lifetime.
            FinalStreaksRC02 streaks=g.AddComponent<FinalStreaksRC02>();streaks.material=c.mat;
            c.particles=g.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its main module is configured, because
            // Unity rejects setting duration on a playing system.
            c.particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=c.particles.main;main.loop=false;main.playOnAwake=false;main.duration=0.50f;
            main.startLifetime=0.35f;main.startSpeed=18f;main.startSize=0.18f;
            main.maxParticles=128;main.startColor=new Color(0.6f,0.9f,1f,0.8f);
            var shape=c.particles.shape;shape.shapeType=ParticleSystemShapeType.Cone;
            shape.angle=22f;shape.radius=0.6f;
            c.particles.GetComponent<ParticleSystemRenderer>().sharedMaterial=c.mat;
            // With emission off, the only particles are this single burst of 112, which fits under
            // the 128 cap.
            var e=c.particles.emission;e.enabled=false;c.particles.Emit(112);
        }
        /// <summary>
        /// Lives 0.6 seconds. Alpha falls linearly from 0.75 to 0, scale grows by 1.3 per second,
        /// and the burst drifts 5 units per second outward. At age 0.3 the alpha is 0.375 and the
        /// scale is 1.39.
        /// </summary>
        private void Update(){float age=Time.time-born; if(age>0.6f){Destroy(gameObject);return;} float f=1f-age/0.6f;mat.SetColor("_TintColor",new Color(0.45f,0.85f,1f,f*0.75f));transform.localScale=Vector3.one*(1f+age*1.3f);transform.position+=direction*(5f*Time.deltaTime);}
        private void OnDestroy(){live--;if(mat)Destroy(mat);}
    }
    /// <summary>
    /// The original PreMove runs first; zeroing afterwards discards any velocity it produced while
    /// a suspension is active.
    /// </summary>
    public static class Refinement04 { public static void Init(){On.RoR2.CharacterMotor.PreMove+=(orig,m,dt)=>{orig(m,dt);BarrageSuspend04 s=m.GetComponent<BarrageSuspend04>();if(s&&s.active)BarrageSuspend04.Zero(m);};}}
    public class BarrageSuspend04 : MonoBehaviour {
        public bool active, timelinePaused; private float pausedAt, pausedTotal; private CharacterMotor motor; private Visual visual;
        /// <summary>
        /// Subtracts both the closed pauses and any pause still open. With age 3, pausedTotal 0.5
        /// and a pause begun 0.4 fixed seconds ago, the result is 2.1. age is expected on the same
        /// fixed-time clock.
        /// </summary>
        public float TechniqueTime(float age) => age-pausedTotal-(timelinePaused?Time.fixedTime-pausedAt:0f);
        public void PauseTimeline(bool pause){
            // Repeated requests for the current state do nothing. On the server the new state is
            // also forwarded through Feedback.Owned.
            if(pause==timelinePaused)return;SetPause(pause);
            if(NetworkServer.active)Feedback.Owned(GetComponent<CharacterBody>(),-4,pause?1:0,null);
        }
        /// <summary>
        /// Pausing stamps the start time, and resuming adds the elapsed span to pausedTotal. Calls
        /// are ignored while inactive, and the voice component's counts pause alongside.
        /// </summary>
        public void SetPause(bool pause){ if(!active||pause==timelinePaused)return; if(pause)pausedAt=Time.fixedTime;else pausedTotal+=Time.fixedTime-pausedAt; timelinePaused=pause; NejiVoice v=GetComponent<NejiVoice>(); if(v)v.PauseCounts(pause); Diagnostics03.Write("PALMS timelinePaused="+pause+" held="+pausedTotal); }
        /// <summary>
        /// Calling Begin twice has no effect. gravityParameters is read, changed and reassigned as
        /// a whole, and End lowers the anti-gravity count by the same one.
        /// </summary>
        public void Begin(Visual v){ if(active)return; motor=GetComponent<CharacterMotor>();visual=v;active=true;timelinePaused=false;pausedTotal=0f; var p=motor.gravityParameters;p.channeledAntiGravityGranterCount++; motor.gravityParameters=p;Zero(motor); if(visual)visual.skillOverride=true; }
        public static void Zero(CharacterMotor m){ if(!m)return; m.rootMotion=m.lastVelocity=m.velocity=Vector3.zero; if(m.Motor)m.Motor.BaseVelocity=Vector3.zero; }
        /// <summary>
        /// Any open pause is closed first so the totals stay consistent. The anti-gravity count is
        /// clamped so it can never drop below zero.
        /// </summary>
        public void End(){ if(!active)return; SetPause(false); active=false; if(motor){var p=motor.gravityParameters;p.channeledAntiGravityGranterCount=Mathf.Max(0,p.channeledAntiGravityGranterCount-1);motor.gravityParameters=p;Zero(motor);} if(visual)visual.skillOverride=false; }
        /// <summary>
        /// Suspension ends as soon as the body is gone or dead, or the barrage flag clears.
        /// Otherwise skillOverride is reasserted every frame in case something else reset it.
        /// </summary>
        private void LateUpdate(){ if(active){ CharacterBody b=GetComponent<CharacterBody>(); if(!(b&&b.healthComponent.alive)||!GetComponent<NejiBody>().barrage){End();}else if(visual)visual.skillOverride=true; } }
        /// <summary>
        /// Disabling or destroying the component releases the anti-gravity count and the override.
        /// </summary>
        private void OnDisable(){End();} private void OnDestroy(){End();}
    }
    public static class Position04 {
        /// <summary>
        /// Returns the union of all enabled hurtbox collider bounds. If none qualify, it falls back
        /// to a cube at the core whose size is at least 1; radius 0.3 gives size 1.
        /// </summary>
        public static Bounds Bounds(CharacterBody b){ HurtBoxGroup group=b.hurtBoxGroup;bool found=false;Bounds result=new Bounds(b.corePosition,Vector3.one*Mathf.Max(1f,b.radius*2f)); if(group)foreach(HurtBox h in group.hurtBoxes){if(!h)continue;Collider c=h.GetComponent<Collider>();if(!c||!c.enabled)continue;if(!found){result=c.bounds;found=true;}else result.Encapsulate(c.bounds);} return result; }
        /// <summary>
        /// Keeps the foot's horizontal position but takes the core's height.
        /// </summary>
        public static Vector3 Core(CharacterBody b)=>b.footPosition+Vector3.up*(b.corePosition.y-b.footPosition.y);

        public static bool Reach(CharacterBody b, HealthComponent h) => TargetGeometry053.Reach(b, h);

        public static bool Approach(CharacterBody b, HealthComponent h, Vector3 origin, out Vector3 foot) => TargetGeometry053.Approach(b, h, origin, out foot);
        /// <summary>
        /// Walks from start in 0.25 steps, stopping at the first unsafe step or when the path
        /// walked would exceed range. With followGround, direction is flattened and each step is
        /// snapped to walkable floor (normal.y of at least 0.65, height change under 0.65);
        /// otherwise the step keeps the current height. Moves shorter than 0.5 return start
        /// unchanged.
        /// </summary>
        public static Vector3 Substitute(CharacterBody b,Vector3 start,Vector3 direction,float range,bool followGround){
            Vector3 current=start;float moved=0f;direction=direction.normalized;
            if(followGround){ direction=Vector3.ProjectOnPlane(direction,Vector3.up).normalized;
                RaycastHit entry;
                // Before stepping, the start itself is settled onto floor found within 0.6 above
                // or below it, but only if that spot is safe.
                if(Physics.Raycast(start+Vector3.up*.6f,Vector3.down,out entry,1.2f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&entry.normal.y>=.65f){ Vector3 candidate=start;candidate.y=entry.point.y+Clearance(b,entry.normal);if(Combat.SafeFrom(b,candidate,start,true))current=candidate; }
            }
            // The 0.001 tolerance lets a range that is an exact multiple of 0.25 include its last
            // step.
            for(float step=.25f;step<=range+.001f;step+=.25f){
                Vector3 next=start+direction*step;
                if(followGround){
                    RaycastHit hit;Vector3 above=next;above.y=current.y+.65f;
                    if(Physics.Raycast(above,Vector3.down,out hit,1.4f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&hit.normal.y>=.65f&&Mathf.Abs(hit.point.y-current.y)<.65f)next.y=hit.point.y+Clearance(b,hit.normal);else next.y=current.y;
                }
                float length=Vector3.Distance(current,next);
                // Distance is measured along the actual path, vertical changes included, so slopes
                // shorten the horizontal reach.
                if(moved+length>range)break;
                if(!Combat.SafeFrom(b,next,current,true))break;
                moved+=length;current=next;
            }
            return (current-start).sqrMagnitude<.25f?start:current;
        }
        /// <summary>
        /// Lifts the capsule so its rounded bottom clears a slope: 0.045 plus radius × (1/normal.y
        /// − 1). A radius of 0.5 on normal.y 0.8 gives 0.17, and flat ground gives 0.045. Steeper
        /// normals are clamped at 0.65.
        /// </summary>
        private static float Clearance(CharacterBody b,Vector3 normal)=>.045f+b.characterMotor.Motor.Capsule.radius*(1f/Mathf.Max(.65f,normal.y)-1f);
    }
    public class PhysicalReturn04 : MonoBehaviour {
        public float beforeSpeed,afterSpeed,beforeDamage,afterDamage;
        private Projectile.ProjectileController projectile;private Projectile.ProjectileSimple simple;private Rigidbody rb;private float expire;
        /// <summary>
        /// SetOwner is called by reflection when it exists; otherwise owner is assigned directly.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ownerSetter=typeof(Projectile.ProjectileController).GetMethod("SetOwner");
        /// <summary>
        /// True at once when the projectile is inside the rotation radius, with contact at its
        /// position. Otherwise the sphere is tested against this physics step's motion: if the
        /// closest approach misses, it returns false; if not, the quadratic's first root places
        /// contact on the sphere surface, and a clear line to that point is still required.
        /// </summary>
        private static bool CrossesBarrier(Projectile.ProjectileController p,CharacterBody b,out Vector3 contact){ contact=p.transform.position; float radius=Tuning.RotationRadius.Value; Vector3 relative=p.transform.position-b.corePosition;
            if(relative.sqrMagnitude<=radius*radius)return true; Rigidbody body=p.GetComponent<Rigidbody>(); if(!body)return false; Vector3 motion=body.velocity*Time.fixedDeltaTime;if(motion.sqrMagnitude<.001f)return false;
            float entry=Mathf.Clamp01(-Vector3.Dot(relative,motion)/motion.sqrMagnitude);if((relative+motion*entry).sqrMagnitude>radius*radius)return false; float a=motion.sqrMagnitude,bb=2f*Vector3.Dot(relative,motion),c=relative.sqrMagnitude-radius*radius,t=(-bb-Mathf.Sqrt(Mathf.Max(0f,bb*bb-4f*a*c)))/(2f*a); contact=p.transform.position+motion*Mathf.Clamp01(t);
            return Combat.ClearLine(p.transform.position,contact); }
        /// <summary>
        /// Server only. When more than 128 projectiles are tracked, one call handles at most 128.
        /// The loop walks an array copy, so changes to the tracked list during the loop cannot
        /// disturb it.
        /// </summary>
        public static void Scan(NejiBody n){ if(!NetworkServer.active)return; int processed=RoR2.InstanceTracker.GetInstancesList<Projectile.ProjectileController>().Count>128?128:int.MaxValue; foreach(Projectile.ProjectileController p in RoR2.InstanceTracker.GetInstancesList<Projectile.ProjectileController>().ToArray()){ if(--processed<0)return;
            // Skips projectiles that are missing, not crossing, already redirected, owned by this
            // body, without a team, on the same team, or whose owner is not an enemy.
            Vector3 contact; if(!p||!CrossesBarrier(p,n.body,out contact)||p.GetComponent<PhysicalReturn04>()||p.GetComponent<ControlledReturn053>()||p.owner==n.gameObject||!p.teamFilter||p.teamFilter.teamIndex==n.body.teamComponent.teamIndex)continue; CharacterBody attacker=p.owner?p.owner.GetComponent<CharacterBody>():null;if(!attacker||!Combat.Enemy(n.body,attacker.healthComponent))continue;
            // A valid stationary-guard interception releases the wave and ends with
            // this attack.
            if(Counter053.GuardWave(p,n,attacker,contact))continue;
            // Redirection needs simple motion, a rigidbody and positive damage.
            Projectile.ProjectileSimple simple=p.GetComponent<Projectile.ProjectileSimple>();Rigidbody body=p.GetComponent<Rigidbody>();Projectile.ProjectileDamage damage=p.GetComponent<Projectile.ProjectileDamage>();if(!simple||!body||!damage||damage.damage<=0f)continue;
            // Projectiles whose names start with "Bell" are handed to ControlledReturn053 instead,
            // provided they have measurable speed.
            if(p.name.StartsWith("Bell",System.StringComparison.Ordinal)){ float bellSpeed=body.velocity.magnitude>.1f?body.velocity.magnitude:Mathf.Abs(simple.velocity);if(bellSpeed>.1f)ControlledReturn053.Begin(p,n,attacker,contact,bellSpeed);continue; }
            PhysicalReturn04 r=p.gameObject.AddComponent<PhysicalReturn04>();r.projectile=p;r.simple=simple;r.rb=body;
            // Speed comes from the rigidbody, or from the configured speed when the body is nearly
            // still. It is doubled and damage is multiplied by five, so 40 speed and 10 damage
            // become 80 and 50.
            r.beforeSpeed=body.velocity.magnitude>.1f?body.velocity.magnitude:Mathf.Abs(simple.velocity);r.afterSpeed=r.beforeSpeed*2f;r.beforeDamage=damage.damage;r.afterDamage=damage.damage*5f;
            // A projectile with no measurable speed loses the marker and is otherwise left as it
            // was.
            if(r.beforeSpeed<.1f) { Destroy(r);continue; }
            // The contact point is the exact accepted redirection geometry. Neji
            // aims from this point, not from the projectile's later trajectory.
            p.transform.position=contact;body.position=contact;
            Vector3 aim=attacker.mainHurtBox?attacker.mainHurtBox.transform.position:attacker.corePosition;
            Vector3 attackerVelocity=attacker.characterMotor?attacker.characterMotor.velocity:(attacker.GetComponent<Rigidbody>()?attacker.GetComponent<Rigidbody>().velocity:Vector3.zero);
            // Leads the target by the flight time at the new speed, capped at 0.35 seconds, with
            // the offset capped at 2.5 units. At 20 units and speed 80 the lead is 0.25 s, so a
            // target moving at 7 units per second is led by 1.75 units.
            float lead=Mathf.Min(.35f,Vector3.Distance(p.transform.position,aim)/r.afterSpeed);
            aim+=Vector3.ClampMagnitude(attackerVelocity*lead,2.5f);
            Vector3 redirected=(aim-p.transform.position).normalized;
            // Rebind ownership atomically: hooks must never observe the projectile
            // controller's null facade or the old attacker ID.
            p.IgnoreCollisionsWithOwner(false);if(ownerSetter!=null)ownerSetter.Invoke(p,new object[]{n.gameObject});else p.owner=n.gameObject;p.teamFilter.teamIndex=n.body.teamComponent.teamIndex;p.IgnoreCollisionsWithOwner(true);
            // Disabling velocity-over-lifetime keeps the new speed constant, and raising lifetime
            // to at least 8 stops it expiring before the timer below.
            damage.damage=r.afterDamage;simple.enableVelocityOverLifetime=false;simple.velocity=r.afterSpeed;simple.lifetime=Mathf.Max(simple.lifetime,8f);
            // The timer is the flight time plus one second, clamped to 1 to 4 seconds; the example
            // above gives 1.25 s.
            r.expire=Time.time+Mathf.Clamp(Vector3.Distance(p.transform.position,aim)/r.afterSpeed+1f,1f,4f);
            // Homing projectiles reorient while flying. Aim this original
            // payload toward the enemy, leaving charge and cosmetics untouched.
            p.transform.rotation=RoR2.Util.QuaternionSafeLookRotation(redirected);body.velocity=redirected*r.afterSpeed;body.useGravity=false;if(!body.isKinematic)body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
            // The directional finder is switched off so it cannot choose a new target, while any
            // tracking component is pointed at the attacker's main hurtbox.
            var aimed=p.GetComponent<Projectile.ProjectileDirectionalTargetFinder>();if(aimed)((Behaviour)aimed).enabled=false;
            var tracked=p.GetComponent<Projectile.ProjectileTargetComponent>();if(tracked)tracked.target=attacker.mainHurtBox?attacker.mainHurtBox.transform:null;
            Feedback.Emit(2,p.transform.position,aim,0.6f);Diagnostics03.Write("REFLECT projectile="+p.name+" attacker="+attacker.name+" speed="+r.beforeSpeed+"->"+r.afterSpeed+" damage="+r.beforeDamage+"->"+r.afterDamage);}}
        /// <summary>
        /// Server only: destroys the projectile once its timer passes, and otherwise reasserts the
        /// boosted speed each physics step.
        /// </summary>
        private void FixedUpdate(){ if(!NetworkServer.active)return; if(Time.time>expire){ NetworkServer.Destroy(gameObject);return;} if(simple)simple.velocity=afterSpeed; }
    }
    public static class Victory04 {
        public static readonly string[] English=new string[]{"en_victory_0","en_victory_1","en_victory_2","en_victory_3"},Japanese=new string[]{"jp_victory_0","jp_victory_1","jp_victory_2","jp_victory_3"};
        /// <summary>
        /// Each request takes a new ticket, so only the latest pending request can speak. The skin
        /// index is captured as the language at queue time.
        /// </summary>
        public static void Queue(CharacterBody b){ if(!NetworkServer.active||!b)return;VictoryPool041 pool=b.GetComponent<VictoryPool041>()??b.gameObject.AddComponent<VictoryPool041>();int ticket=++pool.pending;uint language=b.skinIndex;Diagnostics03.Write("VICTORY eligible live early ending language="+language);Plugin.instance.StartCoroutine(After(b,pool,ticket,language));}
        private static System.Collections.IEnumerator After(CharacterBody b,VictoryPool041 pool,int ticket,uint language){ yield return new WaitForSeconds(.2f);
            // After 0.2 s the line is dropped if a newer request arrived, the pool was disabled,
            // the skin changed, the body died, or a barrage or rotation is running. Skin 1 draws
            // from the second bag and anything else from the first, and the voice entry played is
            // 40 plus the drawn index.
            if(!NetworkServer.active||!b||!b.isActiveAndEnabled||!pool||pool.pending!=ticket||b.skinIndex!=language||!b.healthComponent||!b.healthComponent.alive)yield break; NejiBody n=b.GetComponent<NejiBody>();if(n&&(n.barrage||n.rotating))yield break;int next=pool.Next(language==1u?1:0);Feedback.Voice(b,40+next,0u);Diagnostics03.Write("VICTORY sent language="+language+" index="+next); }
    }
    /// <summary>One shuffle bag per language.</summary>
    public class VictoryPool041 : MonoBehaviour { private readonly VictoryShuffleBag041[] bags=new VictoryShuffleBag041[]{new VictoryShuffleBag041(),new VictoryShuffleBag041()}; public int pending; public int Next(int language){ return bags[language].Next((minInclusive,maxExclusive)=>UnityEngine.Random.Range(minInclusive,maxExclusive)); } private void OnDisable(){pending++;} }
    /// <summary>Keeps a body aimed at a target and optionally holding its primary and secondary skills.</summary>
    public class EnemyAim053 : MonoBehaviour {
        public CharacterBody target;public bool fire;
        /// <summary>
        /// Re-aims at the target's core every physics step and turns the facing to match
        /// horizontally. Both skill inputs take the fire value each step, so clearing fire releases
        /// them.
        /// </summary>
        private void FixedUpdate(){ CharacterBody b=GetComponent<CharacterBody>(); if(!target||!b||!b.inputBank)return; b.inputBank.aimDirection=(target.corePosition-b.inputBank.aimOrigin).normalized;b.inputBank.skill1.PushState(fire);b.inputBank.skill2.PushState(fire);if(b.characterDirection)b.characterDirection.forward=Vector3.ProjectOnPlane(b.inputBank.aimDirection,Vector3.up).normalized; }
    }
    public static class ReturnStackRC {
        private class Basis { public float damage; }
        /// <summary>
        /// Keyed weakly by each DamageInfo, so entries disappear with the hit and never keep it
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<DamageInfo,Basis> originals=new ConditionalWeakTable<DamageInfo,Basis>();
        /// <summary>
        /// Only hits from redirected projectiles owned by this character on an enemy are scaled.
        /// The first-seen damage is stored and every call scales that base, so 50 damage with
        /// multiplier 1.5 stays 75 on repeat calls rather than compounding to 112.5.
        /// </summary>
        public static void Apply(HealthComponent target,DamageInfo hit){ if(!NetworkServer.active||!hit.inflictor||!hit.inflictor.GetComponent<PhysicalReturn04>()||!hit.attacker)return;NejiBody n=hit.attacker.GetComponent<NejiBody>();if(!n||!Combat.Enemy(n.body,target))return; Basis basis=originals.GetValue(hit,_=>new Basis{damage=hit.damage});hit.damage=basis.damage*n.PointMultiplier(target); }
    }
}
