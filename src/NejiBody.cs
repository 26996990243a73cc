/*
 * Holds the character's server-side combat state: per-enemy stacking points that raise damage,
 * automatic strikes back at attackers, and cleanup on death or disable. AddPoint and Consume
 * change points and call Feedback.Mark so markers follow, while PointMultiplier reads them.
 * Counter answers each damage record at most once, subject to a per-attacker cooldown and a clear
 * line. FixedUpdate prunes expired points every 0.2 s and calls Combat.Reflect while rotating.
 * Start adds Awareness only where this object has effective authority.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    public class ChakraEntry { public int count; public float expires; }
    public class NejiBody : MonoBehaviour
    {
        public readonly Dictionary<HealthComponent, ChakraEntry> points = new Dictionary<HealthComponent, ChakraEntry>();
        /// <summary>
        /// Keyed by the DamageInfo instance, so the same record is countered only once, and the
        /// weak table does not keep records alive.
        /// </summary>
        readonly ConditionalWeakTable<DamageInfo, object> handled = new ConditionalWeakTable<DamageInfo, object>();
        readonly Dictionary<int, float> retaliation = new Dictionary<int, float>();
        public Vector3 deathImpulse;
        public RagdollRC corpse;
        public CharacterBody body; public bool rotating, barrage, deathStarted; public float protectionUntil;
        float nextCleanup, nextProjectile, nextCounterFx;
        public Visual visual;
        void Awake() { body=GetComponent<CharacterBody>(); }
        void Start() {
            visual=body.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            StormFx.Warm(body.corePosition); StormFx.WarmBody(body);
            gameObject.AddComponent<Prewarm02>().body=body;
            if (Util.HasEffectiveAuthority(gameObject)) gameObject.AddComponent<Awareness>();
        }
        public void AddPoint(HealthComponent enemy)
        {
            if (!NetworkServer.active || !enemy || !enemy.alive) return;
            if (!points.TryGetValue(enemy, out var e)) points[enemy] = e = new ChakraEntry();
            // The cap is clamped to 1..32; with a cap of 5, a count of 5 stays at 5, but the
            // expiry is still refreshed.
            e.count=Mathf.Min(Mathf.Clamp(Tuning.StackCap.Value,1,32),e.count+1);
            e.expires=Time.time+Mathf.Max(.1f,Tuning.StackDuration.Value);
            Feedback.Mark(body,enemy,e.count);
        }
        /// <summary>
        /// For example, 3 live stacks with a bonus of 0.1 give 1.3; a missing or expired entry
        /// gives 1.
        /// </summary>
        public float PointMultiplier(HealthComponent enemy) { return 1+ (enemy && points.TryGetValue(enemy,out var e) && e.expires>Time.time ? Mathf.Clamp(e.count,0,Tuning.StackCap.Value)*Tuning.StackBonus.Value:0); }
        public int Consume(HealthComponent enemy) {
            // The entry is removed even when it has expired, in which case the result is 0.
            int count= points.TryGetValue(enemy, out var e) && e.expires>Time.time ? e.count:0;
            points.Remove(enemy); Feedback.Mark(body,enemy,0); return count;
        }
        public void Clear() { rotating=barrage=false; protectionUntil=0; points.Clear(); if(visual)visual.ClearOverride(); }
        public void Counter(DamageInfo hit) {
            if (!NetworkServer.active || !hit.attacker || hit.damage<=0) return;
            var attacker = hit.attacker.GetComponent<CharacterBody>();
            if ( !attacker || !Combat.Enemy(body,attacker.healthComponent) || handled.TryGetValue(hit,out _)) return;
            handled.Add(hit, new object());
            var key=attacker.GetInstanceID();
            // Cooldown per attacker instance: 1 s for attackers CounterRules.Special accepts, none
            // for ClayBruiserBody, and 0.3 s for others.
            if (retaliation.TryGetValue(key,out float last) && Time.time-last<(CounterRules.Special(attacker)?1:attacker.bodyIndex==BodyCatalog.FindBodyIndex("ClayBruiserBody")?0:.3f)) return;
            retaliation[key]=Time.time;
            // No counter is made when world geometry blocks the line to the attacker.
            if (Physics.Linecast(body.corePosition,attacker.corePosition,LayerIndex.world.mask)) return;
            // The flag is reset in finally, so a throw from Damage does not leave it set.
            Combat.countering=true;
            try { Combat.Damage(body, attacker.healthComponent, CounterRules.Amount(attacker,hit), .5f, attacker.corePosition, "rotation-counter", false); }
            finally { Combat.countering=false; }
            if (Time.time>=nextCounterFx) { nextCounterFx=Time.time+.08f; Feedback.Emit(2,body.corePosition,attacker.corePosition,1f); }
        }
        void FixedUpdate() {
            // While the body is dead or missing, DeathReliability.Begin and Clear run on every
            // tick.
            if (!body || !body.healthComponent || !body.healthComponent.alive) { if (body) DeathReliability.Begin(body); Clear(); return; }
            if (!NetworkServer.active) return;
            // Once it holds more than 128 entries, the retaliation map is cleared wholesale, which
            // also drops all running cooldowns.
            if (Time.time>=nextCleanup){nextCleanup=Time.time+.2f;foreach(var p in points.ToArray()) if(!p.Key||!p.Key.alive||p.Value.expires<=Time.time){if(p.Key)Feedback.Mark(body,p.Key,0);points.Remove(p.Key);}if(retaliation.Count>128)retaliation.Clear();}
            if (rotating) Combat.Reflect(this);
        }
        void OnDisable(){Clear();}
        void OnDestroy(){Clear();}
    }
}
