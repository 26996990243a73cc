// Stand-in for the game's monster attack states (EntityStates.*Monster, FlyingVermin, ClayBruiser) and
// monster AI (RoR2.CharacterAI.BaseAI): the game cannot be had here, and the mod's tests force these
// attacks on monsters it spawns to check its defense. Each attack is simple and real: it fires along the
// monster's aim (bullets, a blast where the laser lands, or a projectile), then returns to the machine's
// main state. The AI keeps its values and decides nothing: a spawned monster acts only when told.
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour { }
}

namespace RoR2
{
    /// <summary>A worm's segment positions and the driver that moves its body along them (kept: the stand-in's worm is one capsule).</summary>
    public class WormBodyPositions2 : MonoBehaviour { }
    public class WormBodyPositionsDriver : MonoBehaviour { }
}

namespace EntityStates
{
    /// <summary>A monster attack fired on entry, then a rest (shorter with attack speed) before the main state.</summary>
    public abstract class RestingAttack : BaseState
    {
        float duration;
        protected void Rest(float seconds)
        {
            var b = characterBody;
            if (b) b.SetAimTimer(seconds + 1f);
            duration = seconds / Mathf.Max(.1f, attackSpeedStat);
        }
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>What the monster attacks share: bullets and projectiles along the aim.</summary>
    internal static class MonsterAttack
    {
        internal static void Bullets(EntityState s, Ray aim, float damage, uint count, float radius, float spread, float proc, bool crit) =>
            new BulletAttack
            {
                owner = s.gameObject, weapon = s.gameObject, origin = aim.origin, aimVector = aim.direction, bulletCount = count, maxSpread = spread,
                damage = damage, radius = radius, maxDistance = 200f, isCrit = crit, procCoefficient = proc
            }.Fire();

        internal static void Projectile(EntityState s, string path, Ray aim, float damage, bool crit) =>
            ProjectileManager.instance.FireProjectile(LegacyResourcesAPI.Load<GameObject>(path), aim.origin, Util.QuaternionSafeLookRotation(aim.direction),
                s.gameObject, damage, 0f, crit);
    }
}

namespace EntityStates.Wisp1Monster
{
    /// <summary>A burst of three ember bullets.</summary>
    public class FireEmbers : RestingAttack
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Rest(1f);
            if (NetworkServer.active) MonsterAttack.Bullets(this, GetAimRay(), damageStat, 3, .15f, .5f, 1f, RollCrit());
        }
    }
}

namespace EntityStates.GolemMonster
{
    /// <summary>A laser along laserDirection (else the aim) that blasts where it lands.</summary>
    public class FireLaser : RestingAttack
    {
        public Vector3 laserDirection;
        public override void OnEnter() => On.EntityStates.GolemMonster.FireLaser.OnEnterChain(s => s.OnEnterOrig())(this);
        void OnEnterOrig()
        {
            base.OnEnter();
            Rest(2f);
            if (NetworkServer.active) Fire(GetAimRay());
        }
        void Fire(Ray aim)
        {
            Vector3 direction = laserDirection.sqrMagnitude > 0f ? laserDirection.normalized : aim.direction;
            Vector3 end = aim.origin + direction * 200f;
            foreach (var h in Physics.RaycastAll(aim.origin, direction, 200f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = h.collider.GetComponent<HurtBox>();
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.gameObject == gameObject) continue;
                end = h.point; break;
            }
            var team = teamComponent;
            new BlastAttack
            {
                attacker = gameObject, inflictor = gameObject, teamIndex = team ? team.teamIndex : TeamIndex.None, position = end, radius = 3f,
                baseDamage = damageStat * 3f, baseForce = 1000f, crit = RollCrit(), procCoefficient = 1f
            }.Fire();
        }
    }
}

namespace EntityStates.FlyingVermin.Weapon
{
    /// <summary>One spit projectile.</summary>
    public class Spit : RestingAttack
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Rest(1f);
            if (NetworkServer.active) MonsterAttack.Projectile(this, "Prefabs/Projectiles/VerminSpit", GetAimRay(), damageStat, RollCrit());
        }
    }
}

namespace EntityStates.LemurianMonster
{
    /// <summary>One fireball projectile.</summary>
    public class FireFireball : RestingAttack
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Rest(1f);
            if (NetworkServer.active) MonsterAttack.Projectile(this, "Prefabs/Projectiles/Fireball", GetAimRay(), damageStat, RollCrit());
        }
    }
}

namespace EntityStates.BeetleGuardMonster
{
    /// <summary>A ground wave sent along the flat aim.</summary>
    public class FireSunder : RestingAttack
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Rest(1.5f);
            if (!NetworkServer.active) return;
            Ray aim = GetAimRay();
            Vector3 flat = Vector3.ProjectOnPlane(aim.direction, Vector3.up);
            var body = characterBody;
            Vector3 origin = body ? body.footPosition + Vector3.up * .5f : aim.origin;
            MonsterAttack.Projectile(this, "Prefabs/Projectiles/Sunder", new Ray(origin, flat.sqrMagnitude > 1E-6f ? flat : transform.forward), damageStat * 4f, RollCrit());
        }
    }
}

namespace EntityStates.TitanMonster
{
    /// <summary>A laser that hits along the aim (or at its locked hurtbox) eight times a second for its duration.</summary>
    public class FireMegaLaser : BaseState
    {
        protected HurtBox lockedOnHurtBox;
        const float Duration = 2f, Interval = .125f;
        float nextFire;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= nextFire)
            {
                nextFire += Interval;
                Ray aim = GetAimRay();
                Vector3 direction = lockedOnHurtBox ? (lockedOnHurtBox.transform.position - aim.origin).normalized : aim.direction;
                MonsterAttack.Bullets(this, new Ray(aim.origin, direction), damageStat, 1, 1f, 0f, .5f, RollCrit());
            }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}

namespace EntityStates.ClayBruiser.Weapon
{
    /// <summary>Fires a bullet every 0.125 s (scaled by attack speed) while the primary button is held.</summary>
    public class MinigunFire : BaseState
    {
        const float Interval = .125f, MinimumDuration = .5f;
        float nextFire;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= nextFire)
            {
                nextFire += Interval / Mathf.Max(.1f, attackSpeedStat);
                MonsterAttack.Bullets(this, GetAimRay(), damageStat * .6f, 1, .2f, 1f, .4f, RollCrit());
            }
            if (isAuthority && fixedAge >= MinimumDuration && !(inputBank && inputBank.skill1.down)) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
