/*
 * Defines the palms area test and the death cleanup path. PalmsField records the user's core and
 * ground point once, when it is built, and its Contains, Inner and Pursuit tests all measure from
 * that recorded core, so moving afterwards does not move the area. DeathReliability.Begin runs
 * Cleanup only for bodies that have a NejiBody whose deathStarted is not yet set, and Cleanup sets
 * that flag.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Linq;

namespace YoungNeji
{
    /// <summary>The palms technique's area: a cylinder around the user's core, with its center anchored to the ground below the user.</summary>
    public sealed class PalmsField
    {
        public readonly Vector3 center, activationCore;
        public readonly float radius, above, below;
        public PalmsField(CharacterBody b) {
            activationCore = b.corePosition;
            Vector3 p = b.footPosition;
            RaycastHit h;
            // Casts down against world geometry from 0.5 above the feet, up to 80 units; if
            // nothing is hit, the feet position is used.
            if (Physics.Raycast(p + Vector3.up * .5f, Vector3.down, out h, 80f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) p = h.point;
            center = p;
            // Minimums keep the area usable when the settings are low: radius at least 0.1, height
            // at least 15 and lower tolerance at least 20.
            radius = Mathf.Max(.1f, Tuning.PalmsRadius.Value);
            above = Mathf.Max(15f, Tuning.PalmsHeight.Value);
            below = Mathf.Max(20f, Tuning.PalmsLowerTolerance.Value);
        }
        public bool Contains(HealthComponent h) { return TargetGeometry053.InCylinder(h, activationCore, radius, above, below); }
        public bool Inner(HealthComponent h) { return TargetGeometry053.InCylinder(h, activationCore, Mathf.Min(Tuning.PalmsInnerRadius.Value, radius), above, below); }
        /// <summary>
        /// Pursuit widens the radius and both heights by 30.
        /// </summary>
        public bool Pursuit(HealthComponent h) { return TargetGeometry053.InCylinder(h, activationCore, radius + 30f, above + 30f, below + 30f); }
        /// <summary>
        /// Returns attackable enemies inside the area, each only once, nearest to the recorded core
        /// first by squared distance, and at most 256.
        /// </summary>
        public List<HealthComponent> Collect(CharacterBody b) {
            return RoR2.CharacterBody.readOnlyInstancesList
                .Where(x => x && Combat.Enemy(b, x.healthComponent) && TargetGeometry053.Attackable(x.healthComponent) && Contains(x.healthComponent))
                .Select(x => x.healthComponent).Distinct()
                .OrderBy(x => (TargetGeometry053.Point(x, activationCore) - activationCore).sqrMagnitude).Take(256).ToList();
        }
    }
    /// <summary>Clears the owner's technique state, visuals and voice when the owner dies.</summary>
    public static class DeathReliability {
        public static void Begin(CharacterBody b) {
            if (!b) return;
            var body = b.GetComponent<NejiBody>();
            if (!body || body.deathStarted) return;
            Cleanup(b);
        }
        public static void Cleanup(CharacterBody b) {
            var body = b.GetComponent<NejiBody>(); if (body) { body.deathStarted = true; body.Clear(); }
            var passive = b.GetComponent<BarrageSuspend04>(); if (passive) passive.End();
            foreach (var v in b.GetComponentsInChildren<RotationVisualRC02>(true)) v.Shutdown();
            var fx = b.GetComponent<OwnedFx>(); if (fx) fx.Clear();
            NejiAudio.Send(b, 99);
            // Raises the pending count on VictoryPool041 if the body has one.
            var pool = b.GetComponent<VictoryPool041>(); if (pool) pool.pending++;
        }
    }
}
