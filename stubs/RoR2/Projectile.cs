// Stand-in for the game's projectiles (namespace RoR2.Projectile): the game cannot be had here, and the mod
// reflects, returns and swallows enemy projectiles. They work for real and simply: ProjectileManager spawns a
// copy of the prefab with its owner, team and damage; ProjectileSimple keeps its rigidbody moving forward at
// its speed for its lifetime; the controller moves it by that velocity each fixed step (the stand-in engine
// does not integrate rigidbodies) and, while it has an enabled solid collider, impacts the first world
// surface or hostile hurtbox in its way. Impact parts then deal the damage with the projectile as inflictor.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.Projectile
{
    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
    }

    public interface IProjectileImpactBehavior { void OnProjectileImpact(ProjectileImpactInfo impactInfo); }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public float procCoefficient = 1f;
        [NonSerialized] bool ignoreOwner = true;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        void OnEnable() => InstanceTracker.Add(this);
        void OnDisable() => InstanceTracker.Remove(this);

        /// <summary>Lets the projectile pass through its owner's body (or not).</summary>
        public void IgnoreCollisionsWithOwner(bool shouldIgnore) => ignoreOwner = shouldIgnore;

        void FixedUpdate()
        {
            var rb = GetComponent<Rigidbody>();
            if (!rb || rb.isKinematic) return;
            Vector3 step = rb.velocity * Time.fixedDeltaTime;
            if (step.sqrMagnitude < 1E-10f) return;
            var solid = GetComponents<Collider>().FirstOrDefault(c => c.enabled && !c.isTrigger);
            if (solid && Sweep(step, solid, out var impact))
            {
                transform.position = impact.estimatedPointOfImpact;
                foreach (var b in GetComponents<IProjectileImpactBehavior>()) if (b is Behaviour behaviour && behaviour.enabled) b.OnProjectileImpact(impact);
                return;
            }
            transform.position += step;
        }

        bool Sweep(Vector3 step, Collider solid, out ProjectileImpactInfo impact)
        {
            impact = default;
            float radius = solid is SphereCollider s ? s.radius * s.transform.lossyScale.x : .25f;
            var team = teamFilter ? teamFilter.teamIndex : TeamIndex.None;
            foreach (var h in Physics.SphereCastAll(transform.position, radius, step.normalized, step.magnitude, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                var hurtBox = h.collider.GetComponent<HurtBox>();
                if (hurtBox && (!hurtBox.healthComponent || team != TeamIndex.None && hurtBox.teamIndex == team || ignoreOwner && owner && hurtBox.healthComponent.gameObject == owner)) continue;
                if (!hurtBox && h.collider.gameObject.layer != LayerIndex.world.intVal) continue;
                impact = new ProjectileImpactInfo { collider = h.collider, estimatedPointOfImpact = transform.position + step.normalized * h.distance };
                return true;
            }
            return false;
        }

        /// <summary>The damage this projectile deals to a hit body, with the projectile as inflictor.</summary>
        internal DamageInfo MakeDamage(float damage, Vector3 position)
        {
            var d = GetComponent<ProjectileDamage>();
            return new DamageInfo
            {
                attacker = owner, inflictor = gameObject, damage = damage, crit = d && d.crit, position = position,
                force = d ? transform.forward * d.force : Vector3.zero, procCoefficient = procCoefficient,
                damageType = d ? d.damageType : default
            };
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    /// <summary>Flies forward at its speed; removed when its lifetime is over.</summary>
    public class ProjectileSimple : MonoBehaviour
    {
        public float velocity = 20f, lifetime = 5f;
        public bool enableVelocityOverLifetime;
        float stopwatch;

        void Start() => Push();
        void FixedUpdate()
        {
            Push();
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch >= lifetime) Destroy(gameObject);
        }
        void Push() { var rb = GetComponent<Rigidbody>(); if (rb && !rb.isKinematic) rb.velocity = transform.forward * velocity; }
    }

    /// <summary>On impact, damages the one hurtbox hit, then the projectile is gone.</summary>
    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            var hurtBox = impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null;
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            if (hurtBox && hurtBox.healthComponent && controller)
                hurtBox.healthComponent.TakeDamage(controller.MakeDamage(damage ? damage.damage : 0f, impactInfo.estimatedPointOfImpact));
            Destroy(gameObject);
        }
    }

    /// <summary>On impact, a blast around the point of impact, then the projectile is gone.</summary>
    public class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        public float blastRadius = 2f;
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            var team = controller ? controller.teamFilter : null;
            new BlastAttack
            {
                attacker = controller ? controller.owner : null, inflictor = gameObject, teamIndex = team ? team.teamIndex : TeamIndex.None,
                position = impactInfo.estimatedPointOfImpact, radius = blastRadius, baseDamage = damage ? damage.damage : 0f,
                baseForce = damage ? damage.force : 0f, crit = damage && damage.crit, procCoefficient = controller ? controller.procCoefficient : 1f
            }.Fire();
            Destroy(gameObject);
        }
    }

    /// <summary>Damages each hostile body whose hurtbox it passes through, once.</summary>
    public class ProjectileOverlapAttack : MonoBehaviour
    {
        public float overlapRadius = 1.5f;
        readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        void FixedUpdate()
        {
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            if (!controller) return;
            var team = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None;
            foreach (var c in Physics.OverlapSphere(transform.position, overlapRadius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = c.GetComponent<HurtBox>();
                var health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || health.gameObject == controller.owner || team != TeamIndex.None && hurtBox.teamIndex == team || !hit.Add(health)) continue;
                health.TakeDamage(controller.MakeDamage(damage ? damage.damage : 0f, c.ClosestPoint(transform.position)));
            }
        }
    }

    /// <summary>Sticks to what it hits (the stand-in's projectiles do not stick); Detach lets go.</summary>
    public class ProjectileStickOnImpact : MonoBehaviour
    {
        [NonSerialized] public GameObject victim;
        public void Detach() => victim = null;
    }

    /// <summary>Turns toward its target (kept: the stand-in's projectiles fly straight).</summary>
    public class ProjectileSteerTowardTarget : MonoBehaviour { }

    /// <summary>Picks a target ahead (kept: the stand-in's projectiles fly straight).</summary>
    public class ProjectileDirectionalTargetFinder : MonoBehaviour { }

    /// <summary>The projectile's target.</summary>
    public class ProjectileTargetComponent : MonoBehaviour { public Transform target; }

    public class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager instance_;
        public static ProjectileManager instance => Singleton.Get(ref instance_);

        /// <summary>Spawns a copy of the projectile prefab owned by owner, on owner's team, with the damage given.</summary>
        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
            DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f, DamageTypeCombo? damageType = null)
        {
            if (!prefab) return;
            var go = Instantiate(prefab, position, rotation);
            var controller = go.GetComponent<ProjectileController>();
            if (controller) controller.owner = owner;
            var filter = go.GetComponent<TeamFilter>();
            var ownerTeam = owner ? owner.GetComponent<TeamComponent>() : null;
            if (filter) filter.teamIndex = ownerTeam ? ownerTeam.teamIndex : TeamIndex.None;
            var d = go.GetComponent<ProjectileDamage>();
            if (d)
            {
                d.damage = damage; d.force = force; d.crit = crit; d.damageColorIndex = damageColorIndex;
                if (damageType.HasValue) d.damageType = damageType.Value;
            }
            var simple = go.GetComponent<ProjectileSimple>();
            if (simple && speedOverride >= 0f) simple.velocity = speedOverride;
            var targeting = go.GetComponent<ProjectileTargetComponent>();
            if (targeting && target) targeting.target = target.transform;
            var rb = go.GetComponent<Rigidbody>();
            if (rb && simple && !rb.isKinematic) rb.velocity = go.transform.forward * simple.velocity;
        }
    }
}
