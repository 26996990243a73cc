/*
 * Applies the finisher's splash. FinalImpact053 records the owner, the struck target and the exit
 * geometry when it is built. Execute runs only on the server: it shows the burst at the exit point
 * and damages other enemies around the impact. Environmental053 recognises two body types by their
 * catalog names.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

namespace YoungNeji
{
    public sealed class FinalImpact053
    {
        public const float Radius = 6f, Proc = .1f;
        readonly CharacterBody owner; readonly HealthComponent direct; readonly Vector3 impact, exit, source; readonly float scale;
        public FinalImpact053(CharacterBody b, HealthComponent h, Vector3 point) { owner = b; direct = h; source = b.corePosition; impact = point;
            // The exit lies past the target's bounds along the line from the core: reach is the
            // half-size of the bounds projected on that line. With extents (1,2,1) and a direction
            // along x, reach is 1 and the exit sits 1.35 past the center; scale is 0.35 times the
            // extents' length, kept between 1 and 2.
            var c = TargetGeometry053.Nearest(h, source); var bounds = c ? c.bounds : Position04.Bounds(h.body);
            // Falls back to the body's facing when the bounds center coincides with the core,
            // because the normalized vector is then zero.
            Vector3 d = (bounds.center - source).normalized; if (d.sqrMagnitude < .01f) d = b.characterDirection.forward;
            float reach = Vector3.Dot(bounds.extents, new Vector3(Mathf.Abs(d.x), Mathf.Abs(d.y), Mathf.Abs(d.z)));
            exit = bounds.center + d * (reach + .35f); scale = Mathf.Clamp(bounds.extents.magnitude * .35f, 1f, 2f); }
        /// <summary>
        /// Used without a struck target: nothing is excluded from the splash, the exit is 0.35 past
        /// the point, and scale is 1.
        /// </summary>
        public FinalImpact053(CharacterBody b, Vector3 point) { owner = b; direct = null; source = b.corePosition; impact = point;
            Vector3 d = (point - source).normalized; if (d.sqrMagnitude < .01f) d = b.characterDirection.forward;
            exit = point + d * .35f; scale = 1f; }
        public void Execute(Dictionary<HealthComponent, float> snapshots) {
            if (!NetworkServer.active || !owner) return;
            Feedback.Emit(7, exit, source, scale);
            int collateral = 0; var seen = new HashSet<HealthComponent>();
            // Checks precise hurtboxes, triggers included. Each health component counts once
            // through seen, and the direct target is always skipped.
            foreach (var c in Physics.OverlapSphere(impact, Radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                var hurt = c.GetComponent<HurtBox>(); var h = hurt ? hurt.healthComponent : null;
                if (!h || h == direct || !Combat.Enemy(owner, h) || !seen.Add(h)) continue;
                Vector3 p = TargetGeometry053.Point(h, impact);
                // A target must be within Radius at its nearest point to the impact, and the line
                // check from the impact to that point must pass.
                if (Vector3.Distance(p, impact) > Radius || !TargetGeometry053.Line(impact, p, h)) continue;
                float multiplier;
                // Prefers the multiplier snapshotted for this target and otherwise asks NejiBody
                // for the current one.
                if (!snapshots.TryGetValue(h, out multiplier)) multiplier = owner.GetComponent<NejiBody>().PointMultiplier(h);
                // Damage is owner damage times the palms coefficient times the multiplier, so 12 ×
                // 2 × 1.5 gives 36, with a proc coefficient of 0.1.
                Combat.Damage(owner, h, owner.damage * Tuning.PalmsDamage.Value * multiplier, Proc, p, "palms-collateral", true);
                collateral++;
            }
            Diagnostics03.Write("FINAL_IMPACT point=" + impact + " exit=" + exit + " direct=" + (direct ? direct.GetInstanceID() : 0)
                + " collateral=" + collateral + " radius=" + Radius + " coefficient=" + Tuning.PalmsDamage.Value + " proc=" + Proc);
        }
    }
    public static class Environmental053
    {
        public static bool Egg(HealthComponent h) {
            return h && h.alive && h.body && h.body.bodyIndex == BodyCatalog.FindBodyIndex("VultureEggBody");
        }
        public static bool Lantern(HealthComponent h) {
            // Returns false when the catalog has no body with this name.
            var index = BodyCatalog.FindBodyIndex("TargetDestructible");
            return index != BodyIndex.None && h && h.alive && h.body && h.body.bodyIndex == index;
        }
        public static bool ContactTarget(CharacterBody b, HealthComponent h) { return Combat.Enemy(b, h); }
    }
}
