/*
 * Catches enemy projectiles as they enter a sphere around the fighter and sends them back at their
 * shooters, faster and with more damage. It also measures and moves bodies along ground, plays a
 * delayed victory line, drives another body's aim and fire inputs, and scales damage from returned
 * shots. Each physics step Scan claims projectiles by adding PhysicalReturn04, which later expires
 * them. ReturnStackRC recognises hits by that marker. Victory04 and VictoryPool041 share a ticket
 * counter so that only the newest pending line can play.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    public static class Position04
    {
        /// <summary>
        /// Starts from a box at the body's core, sized max(1, 2×radius), and replaces it with the
        /// union of every enabled hurtbox collider. The fallback box is kept only when no collider
        /// qualifies.
        /// </summary>
        public static Bounds Bounds(CharacterBody b)
        {
            HurtBoxGroup g=b.hurtBoxGroup; bool any=false; Bounds r=new Bounds(b.corePosition,Vector3.one*Mathf.Max(1f,b.radius*2f));
            if(g)foreach(HurtBox h in g.hurtBoxes)if(h){Collider c=h.GetComponent<Collider>();if(c&&c.enabled){if(!any){r=c.bounds;any=true;}else r.Encapsulate(c.bounds);}}
            return r;
        }
        /// <summary>
        /// Takes the foot's horizontal position at the core's height: foot (2,0,5) with core
        /// (2.1,1.4,5) gives (2,1.4,5).
        /// </summary>
        public static Vector3 Core(CharacterBody b) => b.footPosition+Vector3.up*(b.corePosition.y-b.footPosition.y);
        public static bool Reach(CharacterBody b,HealthComponent h) => TargetGeometry053.Reach(b,h);
        public static bool Approach(CharacterBody b,HealthComponent h,Vector3 origin,out Vector3 foot) => TargetGeometry053.Approach(b,h,origin,out foot);
        // 地面が連続する範囲だけ沿う。
        public static Vector3 Substitute(CharacterBody b,Vector3 start,Vector3 direction,float range,bool followGround)
        {
            Vector3 result=start;float travelled=0f;direction=direction.normalized;
            if(followGround){direction=Vector3.ProjectOnPlane(direction,Vector3.up).normalized;
                // The start snaps to ground only if walkable ground (normal.y ≥ .65) lies within
                // .6 above or below it and Combat.SafeFrom accepts the raised point.
                if(Physics.Raycast(start+Vector3.up*.6f,Vector3.down,out RaycastHit origin,1.2f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&origin.normal.y>=.65f){
                    Vector3 sample=start;sample.y=origin.point.y+Clearance(b,origin.normal);if(Combat.SafeFrom(b,sample,start,true))result=sample;}}
            // Probes in .25 steps, so a range of 1 tests .25, .5, .75 and 1; the .001 keeps the
            // last step despite float drift.
            for(float step=.25f;step<=range+.001f;step+=.25f)
            {
                Vector3 sample=start+direction*step;
                if(followGround)
                {
                    Vector3 from=sample;from.y=result.y+.65f;
                    // Probes down from .65 above the last accepted height. A new ground height is
                    // taken only on walkable ground less than .65 up or down; otherwise the sample
                    // stays level, so drops and walls are left to SafeFrom.
                    if(Physics.Raycast(from,Vector3.down,out RaycastHit hit,1.4f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&hit.normal.y>=.65f&&Mathf.Abs(hit.point.y-result.y)<.65f)sample.y=hit.point.y+Clearance(b,hit.normal);
                    else sample.y=result.y;
                }
                float delta=Vector3.Distance(result,sample);
                // Counts the real 3D distance, climbs included, so slopes shorten horizontal
                // reach. The first rejected sample stops the walk and keeps the last accepted
                // point.
                if(travelled+delta>range||!Combat.SafeFrom(b,sample,result,true))break;travelled+=delta;result=sample;
            }
            // A move under .5 units (squared length below .25) counts as none and returns the
            // start unchanged.
            return (result-start).sqrMagnitude<.25f?start:result;
        }
        /// <summary>
        /// Lifts the capsule above the contact point by more on slopes: flat ground gives .045,
        /// while normal.y .8 with radius .5 gives .045 + .5×(1.25−1) = .17. Steeper normals are
        /// clamped to .65.
        /// </summary>
        private static float Clearance(CharacterBody b,Vector3 normal)=>.045f+b.characterMotor.Motor.Capsule.radius*(1f/Mathf.Max(.65f,normal.y)-1f);
    }
    public class PhysicalReturn04:MonoBehaviour
    {
        static readonly System.Reflection.MethodInfo ownerSetter=typeof(ProjectileController).GetMethod("SetOwner");
        /// <summary>
        /// Before/after speed and damage are recorded when a shot is claimed; expire is the game
        /// time after which the server destroys it.
        /// </summary>
        public float beforeSpeed,afterSpeed,beforeDamage,afterDamage;ProjectileController projectile;ProjectileSimple simple;Rigidbody rb;float expire;
        // 回転の拘束は判定球へ侵入した瞬間だけ。直進する 1f は進行方向で交点へ
        // 移して捕捉する。
        private static bool CrossesBarrier(ProjectileController p,CharacterBody b,out Vector3 contact)
        {
            contact=p.transform.position;float r=Tuning.RotationRadius.Value;
            Vector3 relative=p.transform.position-b.corePosition;
            // A shot already inside the sphere is caught where it stands, with no line check.
            if(relative.sqrMagnitude<=r*r)return true;
            Rigidbody Rigidbody=p.GetComponent<Rigidbody>();if(!Rigidbody)return false;
            Vector3 delta=Rigidbody.velocity*Time.fixedDeltaTime;if(delta.sqrMagnitude<.001f)return false;
            // This is the step fraction of closest approach. If even that point stays outside the
            // radius, this step's path misses the sphere.
            float duration=Mathf.Clamp01(-Vector3.Dot(relative,delta)/delta.sqrMagnitude);
            if((relative+delta*duration).sqrMagnitude>r*r)return false;
            float a=delta.sqrMagnitude,b2=2f*Vector3.Dot(relative,delta),c=relative.sqrMagnitude-r*r;
            // Takes the smaller root of |relative+delta·t|² = r², the entry point. With r=3,
            // relative (5,0,0) and delta (−4,0,0): a=16, b2=−40, c=16, so t=(40−24)/32=.5 and
            // contact is 3 units out.
            float t=(-b2-Mathf.Sqrt(Mathf.Max(0f,b2*b2-4f*a*c)))/(2f*a);
            contact=p.transform.position+delta*Mathf.Clamp01(t);
            return Combat.ClearLine(p.transform.position,contact);
        }
        public static void Scan(NejiBody n)
        {
            // Runs only on the server and looks at no more than 128 tracked projectiles per call.
            if(!NetworkServer.active)return;int inspected=128;
            // 反射中は弾数が増える。捕捉対象だけに絞る前に全件複製・全件取得すると
            // 毎FixedUpdateで重くなる。
            foreach(ProjectileController p in InstanceTracker.GetInstancesList<ProjectileController>().Take(128).ToArray())
            {
                if(--inspected<0)break;
            // Skips shots already claimed by either return component, the fighter's own shots, and
            // shots on its team. A claimed shot is never processed twice.
            if(p&&CrossesBarrier(p,n.body,out Vector3 contact)&&!p.GetComponent<PhysicalReturn04>()&&!p.GetComponent<ControlledReturn053>()&&p.owner!=n.gameObject&&p.teamFilter&&p.teamFilter.teamIndex!=n.body.teamComponent.teamIndex)
            {
                CharacterBody ab=p.owner?p.owner.GetComponent<CharacterBody>():null;if(!ab||!Combat.Enemy(n.body,ab.healthComponent))continue;
                // If GuardWave returns true, it has taken the shot and the physical return is
                // skipped.
                if(Counter053.GuardWave(p,n,ab,contact))continue;
                ProjectileSimple s=p.GetComponent<ProjectileSimple>();Rigidbody rb=p.GetComponent<Rigidbody>();ProjectileDamage dmg=p.GetComponent<ProjectileDamage>();
                if(!s||!rb||!dmg||dmg.damage<=0)continue;
                // Shots whose names start with "Bell" go to ControlledReturn053 with their current
                // speed instead.
                if(p.name.StartsWith("Bell",System.StringComparison.Ordinal))
                {
                    float bellBefore=rb.velocity.magnitude>.1f?rb.velocity.magnitude:Mathf.Abs(s.velocity);
                    if(bellBefore>.1f)ControlledReturn053.Begin(p,n,ab,contact,bellBefore);
                    continue;
                }
                PhysicalReturn04 pr=p.gameObject.AddComponent<PhysicalReturn04>();
                pr.projectile=p;pr.simple=s;pr.rb=rb;pr.beforeSpeed=rb.velocity.magnitude>.1f?rb.velocity.magnitude:Mathf.Abs(s.velocity);
                pr.afterSpeed=pr.beforeSpeed*2f;
                pr.beforeDamage=dmg.damage;pr.afterDamage=dmg.damage*5f;
                // Speed falls back to ProjectileSimple's value when the rigidbody is nearly still.
                // If both are near zero the marker is removed and the shot is left untouched.
                if(pr.beforeSpeed<.1f){Object.Destroy(pr);continue;}
                p.transform.position=contact;rb.position=contact;
                Vector3 aimPoint=ab.mainHurtBox?ab.mainHurtBox.transform.position:ab.corePosition;
                Vector3 targetVelocity=ab.characterMotor?ab.characterMotor.velocity:(ab.GetComponent<Rigidbody>()?ab.GetComponent<Rigidbody>().velocity:Vector3.zero);
                // The lead time is the flight time, capped at .35 s. At 20 units and afterSpeed 60
                // that is .333 s, and a target moving at 10 shifts the aim 3.33 units, clamped to
                // 2.5.
                float lead=Mathf.Min(.35f,Vector3.Distance(p.transform.position,aimPoint)/pr.afterSpeed);
                aimPoint+=Vector3.ClampMagnitude(targetVelocity*lead,2.5f);
                Vector3 direction=(aimPoint-p.transform.position).normalized;
                // Collision ignoring is turned off before the owner changes and back on
                // afterwards, so it moves from the shooter to the fighter.
                p.IgnoreCollisionsWithOwner(false);if(ownerSetter!=null)ownerSetter.Invoke(p,new object[]{n.gameObject});else p.owner=n.gameObject;
                p.teamFilter.teamIndex=n.body.teamComponent.teamIndex;
                p.IgnoreCollisionsWithOwner(true);dmg.damage=pr.afterDamage;dmg.damageType.damageSource=DamageSource.Secondary;
                s.enableVelocityOverLifetime=false;s.velocity=pr.afterSpeed;s.lifetime=Mathf.Max(s.lifetime,8f);
                // Lifetime is flight time plus one second, clamped to 1–4 s; 20 units at 60 gives
                // 1.33 s.
                pr.expire=Time.time+Mathf.Clamp(Vector3.Distance(p.transform.position,aimPoint)/pr.afterSpeed+1f,1f,4f);
                p.transform.rotation=Util.QuaternionSafeLookRotation(direction);rb.velocity=direction*pr.afterSpeed;rb.useGravity=false;
                if(!rb.isKinematic)rb.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
                // 方向探索を停止し、追尾先を攻撃者へ向ける。
                ProjectileDirectionalTargetFinder finder=p.GetComponent<ProjectileDirectionalTargetFinder>();if(finder)finder.enabled=false;
                ProjectileTargetComponent targeting=p.GetComponent<ProjectileTargetComponent>();if(targeting)targeting.target=ab.mainHurtBox?ab.mainHurtBox.transform:null;
                Feedback.Emit(2,p.transform.position,aimPoint,.6f);
                Diagnostics03.Write("REFLECT projectile="+p.name+" attacker="+ab.name+" speed="+pr.beforeSpeed+"->"+pr.afterSpeed+" damage="+pr.beforeDamage+"->"+pr.afterDamage);
            }
            }
        }
        private void FixedUpdate()
        {
            if(!NetworkServer.active)return;
            if(Time.time>expire){NetworkServer.Destroy(gameObject);return;}
            // Re-asserts the boosted speed every step.
            if(simple)simple.velocity=afterSpeed;
        }
    }
    public static class Victory04
    {
        public static readonly string[] English={"en_victory_0","en_victory_1","en_victory_2","en_victory_3"};
        public static readonly string[] Japanese={"jp_victory_0","jp_victory_1","jp_victory_2","jp_victory_3"};
        public static void Queue(CharacterBody b)
        {
            if(!NetworkServer.active||!b)return;
            VictoryPool041 pool=b.GetComponent<VictoryPool041>()??b.gameObject.AddComponent<VictoryPool041>();
            // Each queued line takes a new ticket; only the newest ticket may play.
            int ticket=++pool.pending;uint language=VoiceLoadout.LegacyIndex(b);
            Diagnostics03.Write("VICTORY eligible live early ending language="+language);
            Plugin.instance.StartCoroutine(After(b,pool,ticket,language));
        }
        private static IEnumerator After(CharacterBody b,VictoryPool041 pool,int ticket,uint language)
        {
            yield return new WaitForSeconds(.2f);
            // After .2 s the line is dropped if the body is gone, disabled or dead, the language
            // changed, or a later ticket or OnDisable replaced this one.
            if(!NetworkServer.active||!b||!b.isActiveAndEnabled||!pool||pool.pending!=ticket||VoiceLoadout.LegacyIndex(b)!=language||!b.healthComponent||!b.healthComponent.alive)yield break;
            NejiBody n=b.GetComponent<NejiBody>();if(n&&(n.barrage||n.rotating))yield break;
            // Language 1 uses the second bag and any other value the first; the voice id is 40
            // plus the bag's result.
            int result=pool.Next(language==1?1:0);
            Feedback.Voice(b,40+result,0u);
            Diagnostics03.Write("VICTORY sent language="+language+" index="+result);
        }
    }
    public class VictoryPool041 : MonoBehaviour
    {
        public int pending;
        private readonly VictoryShuffleBag041[] bags=new[]{new VictoryShuffleBag041(),new VictoryShuffleBag041()};
        public int Next(int language)=>bags[language].Next(UnityEngine.Random.Range);
        /// <summary>
        /// Bumping the counter invalidates every ticket still waiting.
        /// </summary>
        private void OnDisable(){pending++;}
    }
    public class EnemyAim053 : MonoBehaviour
    {
        public CharacterBody target;public bool fire;
        private void FixedUpdate()
        {
            // Each step it aims at the target's core, presses or releases both primary skills
            // together from fire, and turns the body horizontally toward the aim.
            CharacterBody b=GetComponent<CharacterBody>();if(!(bool)target||!(bool)b||!b.inputBank)return;
            b.inputBank.aimDirection=(target.corePosition-b.inputBank.aimOrigin).normalized;
            b.inputBank.skill1.PushState(fire);b.inputBank.skill2.PushState(fire);
            if(b.characterDirection)b.characterDirection.forward=Vector3.ProjectOnPlane(b.inputBank.aimDirection,Vector3.up).normalized;
        }
    }
    public static class ReturnStackRC
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DamageInfo,Basis> originals=new System.Runtime.CompilerServices.ConditionalWeakTable<DamageInfo,Basis>();
        private class Basis {public float damage;}
        public static void Apply(HealthComponent target,DamageInfo hit)
        {
            if(!NetworkServer.active||!(bool)hit.inflictor||!(bool)hit.inflictor.GetComponent<PhysicalReturn04>()||!(bool)hit.attacker)return;
            NejiBody n=hit.attacker.GetComponent<NejiBody>();if(!(bool)n||!Combat.Enemy(n.body,target))return;
            // The first damage seen for this DamageInfo is stored and reused, so repeated calls do
            // not compound: 100 at ×1.5 stays 150, not 225.
            Basis basis=originals.GetValue(hit,_=> new Basis{damage=hit.damage});
            hit.damage=basis.damage*n.PointMultiplier(target);
        }
    }
}
