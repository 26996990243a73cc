/*
 * Holds per-body state for the Neji character. Melee hits add chakra points per enemy, and each
 * entry has its own expiry. PointMultiplier turns the points into the damage factor that
 * Combat.Damage applies to rotation and return kinds. The TakeDamage hook calls Counter for
 * rejected physical hits. On the server, FixedUpdate prunes expired entries and calls
 * Combat.Reflect every step while rotating. Clear resets the flags and points whenever the body
 * dies, is disabled or is destroyed.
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
    /// <summary>Per-enemy count and independent lifetime owned by the user's body.</summary>
    public class ChakraEntry{public int count;public float expires;}

    /// <summary>Body-owned state.</summary>
    public class NejiBody:MonoBehaviour
    {
        /// <summary>
        /// Set from each accepted hit's clamped force and passed to Feedback.Death.
        /// </summary>
        public Vector3 deathImpulse;
        public RagdollRC corpse;public CharacterBody body;
        public bool rotating,barrage,deathStarted;
        /// <summary>
        /// A Time.time deadline. Damage is rejected until then, and Clear resets it to 0.
        /// </summary>
        public float protectionUntil;
        public readonly Dictionary<HealthComponent,ChakraEntry> points=new Dictionary<HealthComponent,ChakraEntry>();
        /// <summary>
        /// Lets each DamageInfo trigger at most one counter.
        /// </summary>
        readonly ConditionalWeakTable<DamageInfo,object> handled=new ConditionalWeakTable<DamageInfo,object>();
        /// <summary>
        /// Maps an attacker's instance ID to the time of the last counter against it.
        /// </summary>
        readonly Dictionary<int,float> retaliation=new Dictionary<int,float>();
        float nextCleanup,nextProjectile,nextCounterFx;
        public Visual visual;
        void Awake(){body=GetComponent<CharacterBody>();}
        /// <summary>
        /// Awareness is added only where this object has effective authority.
        /// </summary>
        void Start(){visual=body.modelLocator.modelTransform.GetComponentInChildren<Visual>();if(Util.HasEffectiveAuthority(gameObject))gameObject.AddComponent<Awareness>();}
        /// <summary>
        /// Server only. Each add raises the count by one up to the cap, which is held to 1..32, and
        /// refreshes the expiry. For example, with cap 5 and count 5 the count stays 5 but the
        /// timer restarts.
        /// </summary>
        public void AddPoint(HealthComponent enemy)
        {if(!NetworkServer.active||!enemy||!enemy.alive)return;if(!points.TryGetValue(enemy,out var e)){points[enemy]=e=new ChakraEntry();}e.count=Mathf.Min(Mathf.Clamp(Tuning.StackCap.Value,1,32),e.count+1);e.expires=Time.time+Mathf.Max(.1f,Tuning.StackDuration.Value);Feedback.Mark(body,enemy,e.count);}
        /// <summary>
        /// The count is clamped again to the current cap. For example, count 3 with bonus 0.1 gives
        /// 1.3. An expired or missing entry gives 1.
        /// </summary>
        public float PointMultiplier(HealthComponent enemy){return 1+(enemy&&points.TryGetValue(enemy,out var e)&&e.expires>Time.time?Mathf.Clamp(e.count,0,Tuning.StackCap.Value)*Tuning.StackBonus.Value:0);}
        /// <summary>
        /// Returns the unexpired count and removes the entry and its mark in every case.
        /// </summary>
        public int Consume(HealthComponent enemy){int n=points.TryGetValue(enemy,out var e)&&e.expires>Time.time?e.count:0;points.Remove(enemy);Feedback.Mark(body,enemy,0);return n;}
        public void Clear(){rotating=barrage=false;protectionUntil=0;points.Clear();if(visual)visual.ClearOverride();}
        public void Counter(DamageInfo hit)
        {if(!NetworkServer.active||!hit.attacker||hit.damage<=0)return;var attacker=hit.attacker.GetComponent<CharacterBody>();if(!attacker||!Combat.Enemy(body,attacker.healthComponent))return;if(handled.TryGetValue(hit,out _))return;handled.Add(hit,new object());int k=attacker.GetInstanceID();if(retaliation.TryGetValue(k,out float t)&&Time.time-t<(CounterRules.Special(attacker)?1:attacker.bodyIndex==BodyCatalog.FindBodyIndex("ClayBruiserBody")?0:.3f))return;retaliation[k]=Time.time;if(Physics.Linecast(body.corePosition,attacker.corePosition,LayerIndex.world.mask))return;Combat.countering=true;try{Combat.Damage(body,attacker.healthComponent,CounterRules.Amount(attacker,hit),.1f,attacker.corePosition,"rotation-counter",false);}finally{Combat.countering=false;}if(Time.time>=nextCounterFx){nextCounterFx=Time.time+.08f;Feedback.Emit(2,body.corePosition,attacker.corePosition,1);}}
        void FixedUpdate()
        {if(!body||!body.healthComponent||!body.healthComponent.alive){if(body)DeathReliability.Begin(body);Clear();return;}if(!NetworkServer.active)return;if(Time.time>=nextCleanup){nextCleanup=Time.time+.2f;foreach(var p in points.ToArray())if(!p.Key||!p.Key.alive||p.Value.expires<=Time.time){if(p.Key)Feedback.Mark(body,p.Key,0);points.Remove(p.Key);}if(retaliation.Count>128)retaliation.Clear();}
            if(rotating){Combat.Reflect(this);}
        }
        void OnDisable(){Clear();}void OnDestroy(){Clear();}
    }
}
