/*
 * Intercepts a Beetle Guard's sunder wave aimed at a Neji body. It passes the wave's damage to
 * NejiBody.Counter, disarms and destroys the projectile, and plays the counter ripple. It returns
 * true for any sunder wave from that body type, even one that has already been handled, and false
 * for everything else.
 */
using RoR2;
using RoR2.Projectile;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    public static class Counter053
    {
        public static bool GuardWave(ProjectileController p, NejiBody n, CharacterBody attacker, Vector3 crossing)
        {
            if (attacker.bodyIndex != BodyCatalog.FindBodyIndex("BeetleGuardBody") || !p.name.StartsWith("Sunder", StringComparison.Ordinal))
                return false;
            // The marker component claims the wave, so each one is handled only once.
            var counted = p.gameObject.GetComponent<HandledWave053>();
            if (counted) return true;
            p.gameObject.AddComponent<HandledWave053>();
            if (p.GetComponent<ProjectileDamage>() is ProjectileDamage dmgComp)
            {
                n.Counter(new DamageInfo { attacker = attacker.gameObject, inflictor = p.gameObject, damage = dmgComp.damage, position = crossing, procCoefficient = 0.1f });
                // The damage is zeroed on the projectile only after it has been copied into the
                // DamageInfo for Counter.
                dmgComp.damage = 0;
            }
            foreach (var oa in p.GetComponents<ProjectileOverlapAttack>()) oa.enabled = false;
            foreach (var col in p.GetComponents<Collider>()) col.enabled = false;
            Feedback.Emit(2, crossing, attacker.corePosition, .8f);
            Diagnostics03.Write("GUARD_WAVE intercepted instance=" + p.GetInstanceID());
            NetworkServer.Destroy(p.gameObject);
            return true;
        }
    }

    // Marks a wave that has already been intercepted.
    public class HandledWave053 : MonoBehaviour { }
}
