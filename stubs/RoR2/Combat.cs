// Stand-in for the game's teams, layers, damage and health (RoR2.TeamComponent, LayerIndex, DamageInfo,
// HealthComponent, GlobalEventManager, ...): the game cannot be had here, and the mod's combat rests on
// them. Damage does its work for real and simply: TakeDamage runs through the On.* hook chain, a rejected
// hit does nothing, otherwise the hit lowers barrier, shield, then health, and at zero health the body dies
// (death event, death state on the "Body" machine, other machines idle).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>The game's physics layers; their names are set on UnityEngine.LayerMask.names.</summary>
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        LayerIndex(int i, string name) { intVal = i; LayerMask.names[i] = name; }

        public static readonly LayerIndex playerBody = new LayerIndex(8, "PlayerBody");
        public static readonly LayerIndex enemyBody = new LayerIndex(9, "EnemyBody");
        public static readonly LayerIndex entityPrecise = new LayerIndex(10, "EntityPrecise");
        public static readonly LayerIndex world = new LayerIndex(11, "World");
        public static readonly LayerIndex debris = new LayerIndex(12, "Debris");
        public static readonly LayerIndex projectile = new LayerIndex(13, "Projectile");
    }

    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Count = 3 }

    public class TeamComponent : MonoBehaviour
    {
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    }

    /// <summary>Filter of a non-body object (a projectile): its team.</summary>
    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndexInternal = TeamIndex.None;
        public TeamIndex teamIndex { get => teamIndexInternal; set => teamIndexInternal = value; }
    }

    /// <summary>A game-wide component, made on first use on an object of its own that survives stage changes.</summary>
    internal static class Singleton
    {
        internal static T Get<T>(ref T instance) where T : MonoBehaviour
        {
            if (!instance) { var g = new GameObject(typeof(T).Name); UnityEngine.Object.DontDestroyOnLoad(g); instance = g.AddComponent<T>(); }
            return instance;
        }
    }

    /// <summary>Team levels: a body's level is its team's level.</summary>
    public class TeamManager : MonoBehaviour
    {
        static TeamManager instance_;
        readonly uint[] levels = { 1, 1, 1 };
        public static TeamManager instance => Singleton.Get(ref instance_);
        public uint GetTeamLevel(TeamIndex team) => team >= 0 && team < TeamIndex.Count ? levels[(int)team] : 1;
        public void SetTeamLevel(TeamIndex team, uint level)
        {
            if (team < 0 || team >= TeamIndex.Count) return;
            levels[(int)team] = Math.Max(1u, level);
            foreach (var b in CharacterBody.readOnlyInstancesList) if (b && b.teamComponent && b.teamComponent.teamIndex == team) b.MarkAllStatsDirty();
        }
    }

    [Flags] public enum DamageType : uint { Generic = 0, Shock5s = 32, FallDamage = 64 }
    [Flags] public enum DamageTypeExtended : ulong { Generic = 0 }
    [Flags] public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Special = 8 }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source) { damageType = type; damageTypeExtended = extended; damageSource = source; }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageType operator &(DamageTypeCombo c, DamageType t) => c.damageType & t;
    }

    public enum DamageColorIndex : byte { Default }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public DamageTypeCombo damageType;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1 }
    }

    /// <summary>What happened in a hit that was dealt.</summary>
    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly float damageDealt;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
        }
    }

    /// <summary>The notice a client gets of damage dealt (the host is its own client).</summary>
    public class DamageDealtMessage
    {
        public GameObject attacker, victim;
        public float damage;
        public DamageTypeCombo damageType;
    }

    /// <summary>Game-wide combat events.</summary>
    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager instance_;
        public static GlobalEventManager instance => Singleton.Get(ref instance_);
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        /// <summary>On-hit item effects: the stand-in has no item procs, so a hit changes nothing more.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        internal static void DamageDealt(DamageReport report) =>
            onClientDamageNotified?.Invoke(new DamageDealtMessage
            {
                attacker = report.damageInfo.attacker, victim = report.victim ? report.victim.gameObject : null, damage = report.damageDealt, damageType = report.damageInfo.damageType
            });
        internal static void CharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    /// <summary>A body's health, shield and barrier; takes damage and regenerates.</summary>
    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f, shield, barrier;
        [NonSerialized] public CharacterBody body;
        bool deathHandled;

        public float fullHealth => body ? body.maxHealth : 100f;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullHealth > 0f ? combinedHealth / fullHealth : 0f;
        public bool alive => health > 0f;

        void Awake() { body = GetComponent<CharacterBody>(); }

        /// <summary>Regeneration: the body's regen per second, up to full health.</summary>
        void FixedUpdate()
        {
            if (NetworkServer.active && alive && body && body.regen > 0f && health < fullHealth)
                health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.TakeDamageChain((s, d) => s.TakeDamageOrig(d))(this, damageInfo);

        /// <summary>A crit doubles the hit, armor scales it by 100 / (100 + armor); then barrier, shield and health take it in turn.</summary>
        void TakeDamageOrig(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive || damageInfo.rejected) return;
            float damage = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            float armor = body ? body.armor : 0f;
            damage = Mathf.Max(0f, damage * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor)));
            float left = damage;
            float fromBarrier = Mathf.Min(barrier, left); barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left); shield -= fromShield; left -= fromShield;
            health = Mathf.Max(0f, health - left);
            if (damageInfo.force != Vector3.zero && body && body.characterMotor) body.characterMotor.ApplyForce(damageInfo.force);
            var report = new DamageReport(damageInfo, this, damage);
            GlobalEventManager.DamageDealt(report);
            if (!alive) Die(report);
        }

        /// <summary>The body's death: its death state, its master told, then the death event.</summary>
        void Die(DamageReport report)
        {
            if (deathHandled) return;
            deathHandled = true;
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            if (body && body.master) body.master.OnBodyDeath();
            GlobalEventManager.CharacterDeath(report);
        }

        /// <summary>Kills the body outright.</summary>
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!NetworkServer.active || !alive) return;
            float before = combinedHealth;
            health = 0f; shield = 0f; barrier = 0f;
            Die(new DamageReport(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = before, damageType = damageType, position = transform.position, procCoefficient = 0f }, this, before));
        }
    }

    /// <summary>A hittable volume of a body: its collider on the entityPrecise layer.</summary>
    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex
        {
            get
            {
                var t = healthComponent ? healthComponent.GetComponent<TeamComponent>() : null;
                return t ? t.teamIndex : TeamIndex.None;
            }
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }

    /// <summary>Puts the death state on the body's death machine and the others at rest when the body dies.</summary>
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStates.SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            if (deathStateMachine && deathState.stateType != null)
                deathStateMachine.SetInterruptState(deathState.Instantiate(), EntityStates.InterruptPriority.Death);
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new EntityStates.Idle());
        }
    }

    /// <summary>Small helpers of the game.</summary>
    public static class Util
    {
        /// <summary>True with the given chance in percent (0-100).</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) =>
            percentChance > 0f && (percentChance >= 100f || UnityEngine.Random.value * 100f < percentChance);

        public static uint PlaySound(string soundString, GameObject gameObject) =>
            string.IsNullOrEmpty(soundString) ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);

        /// <summary>The host is the server and every local client, so it has authority over every object.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject;

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }
}
