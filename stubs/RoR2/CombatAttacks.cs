// Stand-in for the game's attacks (RoR2.BulletAttack, BlastAttack): the game cannot be had here, and the
// mod's defense counts the bullets being fired and the monsters' attacks must be able to hit the player.
// Both work for real through the physics queries: a bullet casts from its origin along its aim and hits the
// first hostile hurtbox or world surface in its way; a blast hits every hostile body with a hurtbox inside
// its sphere once. Each hit goes through HealthComponent.TakeDamage; BulletAttack.Fire and ProcessHit run
// through their On.* hook chains.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class BulletAttack
    {
        public struct BulletHit
        {
            public Vector3 direction, point;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
        }

        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float maxSpread, damage, force, procCoefficient = 1f, radius, maxDistance = 200f;
        public uint bulletCount = 1;
        public bool isCrit, smartCollision;
        public DamageTypeCombo damageType;

        public void Fire() => On.RoR2.BulletAttack.FireChain(s => s.FireOrig())(this);

        void FireOrig()
        {
            Vector3 aim = aimVector.sqrMagnitude > 0f ? aimVector.normalized : Vector3.forward;
            for (uint i = 0; i < bulletCount; i++) FireSingle(Spread(aim));
        }

        Vector3 Spread(Vector3 aim)
        {
            if (maxSpread <= 0f) return aim;
            float angle = Random.Range(0f, maxSpread), around = Random.Range(0f, 360f);
            Vector3 side = Vector3.Cross(aim, Mathf.Abs(aim.y) < .99f ? Vector3.up : Vector3.right).normalized;
            return Quaternion.AngleAxis(around, aim) * (Quaternion.AngleAxis(angle, side) * aim);
        }

        /// <summary>Hits the nearest hostile hurtbox or world surface along the direction.</summary>
        void FireSingle(Vector3 direction)
        {
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            var hits = radius > 0f
                ? Physics.SphereCastAll(origin, radius, direction, maxDistance, mask, QueryTriggerInteraction.Collide)
                : Physics.RaycastAll(origin, direction, maxDistance, mask, QueryTriggerInteraction.Collide);
            foreach (var h in hits.OrderBy(h => h.distance))
            {
                var hurtBox = h.collider.GetComponent<HurtBox>();
                if (hurtBox && (!hurtBox.healthComponent || hurtBox.healthComponent.gameObject == owner || !Hostile(hurtBox))) continue;
                if (!hurtBox && h.collider.gameObject.layer != LayerIndex.world.intVal) continue;
                var hit = new BulletHit { direction = direction, point = h.point, distance = h.distance, collider = h.collider, hitHurtBox = hurtBox };
                if (ProcessHit(ref hit)) return;
            }
        }

        bool Hostile(HurtBox hurtBox)
        {
            var team = owner ? owner.GetComponent<TeamComponent>() : null;
            return !team || team.teamIndex == TeamIndex.None || hurtBox.teamIndex != team.teamIndex;
        }

        /// <summary>Deals the bullet's damage to the hit's body; true when the bullet stops there.</summary>
        public bool ProcessHit(ref BulletHit hitInfo) => On.RoR2.BulletAttack.ProcessHitChain((BulletAttack s, ref BulletHit h) => s.ProcessHitOrig(ref h))(this, ref hitInfo);

        bool ProcessHitOrig(ref BulletHit hitInfo)
        {
            var health = hitInfo.hitHurtBox ? hitInfo.hitHurtBox.healthComponent : null;
            if (health)
                health.TakeDamage(new DamageInfo
                {
                    attacker = owner, inflictor = weapon ? weapon : owner, damage = damage, crit = isCrit, position = hitInfo.point,
                    force = hitInfo.direction * force, procCoefficient = procCoefficient, damageType = damageType
                });
            return true;
        }
    }

    public class BlastAttack
    {
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;

        /// <summary>Damages each hostile body with a hurtbox inside the sphere once.</summary>
        public void Fire()
        {
            var seen = new HashSet<HealthComponent>();
            foreach (var c in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = c.GetComponent<HurtBox>();
                var health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || (teamIndex != TeamIndex.None && hurtBox.teamIndex == teamIndex) || !seen.Add(health)) continue;
                Vector3 point = c.ClosestPoint(position), away = (point - position).sqrMagnitude > 1E-6f ? (point - position).normalized : Vector3.up;
                health.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor ? inflictor : attacker, damage = baseDamage, crit = crit, position = point,
                    force = away * baseForce, procCoefficient = procCoefficient, damageType = damageType
                });
            }
        }
    }
}
