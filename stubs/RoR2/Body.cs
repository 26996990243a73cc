// Stand-in for the game's character bodies (RoR2.CharacterBody and the components beside it: input bank,
// direction, model locator, child locator, character model, camera parameters, footsteps, buffs): the game
// cannot be had here, and the mod reads and drives all of them. Stats are computed for real and simply in
// RecalculateStats (base + per-level values, items, sprinting), which runs through the On.* hook chain;
// rendering, camera and sound parts keep the values they are given.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    [Flags] public enum BodyFlags : uint { None = 0 }

    public class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken = "", subtitleNameToken = "";
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public BodyFlags bodyFlags;
        public bool isChampion;
        [SerializeField] BodyIndex _bodyIndex = BodyIndex.None;
        public uint skinIndex;
        public Transform aimOriginTransform;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = .2f;
        public float baseMoveSpeed = 7f, baseAcceleration = 80f, baseJumpPower = 15f;
        public float baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, baseCrit = 1f, baseArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        GameObject masterObject_;
        [NonSerialized] public float aimTimer;

        [SerializeField] bool sprinting;
        bool statsDirty = true;

        public float level { get; set; } = 1f;
        public float maxHealth { get; set; }
        public float regen { get; set; }
        public float moveSpeed { get; set; }
        public float acceleration { get; set; }
        public float jumpPower { get; set; }
        public int maxJumpCount { get; set; }
        public float damage { get; set; }
        public float attackSpeed { get; set; }
        public float crit { get; set; }
        public float armor { get; set; }

        /// <summary>The catalog index of the body's prefab (a copy made before its prefab was catalogued finds it by name).</summary>
        public BodyIndex bodyIndex
        {
            get { if (_bodyIndex == BodyIndex.None) _bodyIndex = BodyCatalog.FindBodyIndex(gameObject); return _bodyIndex; }
            set => _bodyIndex = value;
        }
        // As in the game, the body keeps its master and its own parts: they stay readable after they are destroyed.
        public GameObject masterObject { get => masterObject_; set { masterObject_ = value; master = value ? value.GetComponent<CharacterMaster>() : null; } }
        public CharacterMaster master { get; private set; }
        Component[] parts;
        void OnDestroy() => parts = GetComponents<Component>();
        T Part<T>() where T : Component => this ? GetComponent<T>() : parts?.OfType<T>().FirstOrDefault();
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => Part<HealthComponent>();
        public TeamComponent teamComponent => Part<TeamComponent>();
        public CharacterMotor characterMotor => Part<CharacterMotor>();
        public CharacterDirection characterDirection => Part<CharacterDirection>();
        public InputBankTest inputBank => Part<InputBankTest>();
        public SkillLocator skillLocator => Part<SkillLocator>();
        public ModelLocator modelLocator => Part<ModelLocator>();
        public HurtBoxGroup hurtBoxGroup { get { var m = modelLocator; return m && m.modelTransform ? m.modelTransform.GetComponent<HurtBoxGroup>() : null; } }
        public HurtBox mainHurtBox { get { var g = hurtBoxGroup; return g ? g.mainHurtBox : null; } }
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public bool isPlayerControlled { get { var m = master; return m && m.isPlayerControlled; } }
        public bool isElite => false;
        public bool isBoss => false;

        public bool isSprinting
        {
            get => sprinting;
            set { if (sprinting == value) return; sprinting = value; statsDirty = true; }
        }

        /// <summary>The capsule's radius, or half a unit for a body without a motor.</summary>
        public float radius { get { var m = characterMotor; return m ? m.capsuleRadius : .5f; } }
        /// <summary>The radius of a sphere around the hurtboxes' bounds.</summary>
        public float bestFitRadius
        {
            get
            {
                var g = hurtBoxGroup;
                if (!g) return radius;
                float r = radius;
                foreach (var hb in g.hurtBoxes) if (hb && hb.collider) r = Mathf.Max(r, hb.collider.bounds.extents.magnitude);
                return r;
            }
        }
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition { get { var p = transform.position; var m = characterMotor; if (m) p.y -= m.capsuleHeight * .5f; return p; } }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        void Awake() { RecalculateStats(); }
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
        void Start()
        {
            RecalculateStats();
            var h = healthComponent;
            if (h && NetworkServer.active) h.health = maxHealth;
            onBodyStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            if (aimTimer > 0f) aimTimer = Mathf.Max(0f, aimTimer - Time.fixedDeltaTime);
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;
        public void SetAimTimer(float duration) => aimTimer = duration;

        public void RecalculateStats() => On.RoR2.CharacterBody.RecalculateStatsChain(s => s.RecalculateStatsOrig())(this);

        void RecalculateStatsOrig()
        {
            statsDirty = false;
            var team = teamComponent;
            level = team ? TeamManager.instance.GetTeamLevel(team.teamIndex) : 1f;
            float l = level - 1f;
            var inv = inventory;
            int syringes = inv ? inv.GetItemCount(RoR2Content.Items.Syringe) : 0, hoofs = inv ? inv.GetItemCount(RoR2Content.Items.Hoof) : 0;
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * l;
            regen = baseRegen + levelRegen * l;
            moveSpeed = baseMoveSpeed * (1f + .14f * hoofs) * (sprinting ? sprintingSpeedMultiplier : 1f);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * l;
            attackSpeed = baseAttackSpeed * (1f + .15f * syringes);
            crit = baseCrit;
            armor = baseArmor;
            var h = healthComponent;
            if (h && oldMax > 0f && maxHealth > oldMax && h.alive && NetworkServer.active) h.health += maxHealth - oldMax;
            if (h && h.health > maxHealth) h.health = maxHealth;
        }

        /// <summary>Whether the body has the buff: the stand-in gives no buffs, so never.</summary>
        public bool HasBuff(BuffDef buff) => false;
    }

    /// <summary>The buttons, move and aim a body is driven by (its player or its AI writes them).</summary>
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown, hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { hasPressBeenClaimed &= newState; wasDown = down; down = newState; }
        }

        [NonSerialized] public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        [NonSerialized] internal ButtonState rawSprintInput;
        [NonSerialized] public Vector3 moveVector;
        Vector3 aimDirection_ = Vector3.forward;
        public Vector3 aimDirection { get => aimDirection_; set => aimDirection_ = value.sqrMagnitude > 0f ? value.normalized : Vector3.forward; }
        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    /// <summary>Turns the body's model toward its move (or aim) direction.</summary>
    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public float turnSpeed = 720f;
        [NonSerialized] public Vector3 moveVector;
        [SerializeField] Vector3 forward_ = Vector3.forward;
        public Vector3 forward
        {
            get => forward_;
            set { var f = new Vector3(value.x, 0f, value.z); if (f.sqrMagnitude > 1E-6f) { forward_ = f.normalized; Apply(); } }
        }
        void FixedUpdate()
        {
            var m = new Vector3(moveVector.x, 0f, moveVector.z);
            if (m.sqrMagnitude > 1E-6f) forward = Vector3.RotateTowards(forward_, m.normalized, turnSpeed * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
        }
        void Apply() { if (targetTransform) targetTransform.rotation = Quaternion.LookRotation(forward_); }
    }

    /// <summary>Finds the body's model.</summary>
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    /// <summary>Named transforms of a model.</summary>
    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
    }

    /// <summary>A body's model: its renderers (kept, not drawn) and item displays.</summary>
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public bool disableFade;
        [NonSerialized] public float fade = 1f;
        void Awake() { if (!body) body = GetComponentInParent<CharacterBody>(); }
        /// <summary>Fades the model for the camera looking at it (keeps the value; nothing is drawn).</summary>
        public void UpdateForCamera(CameraRigController cameraRigController) { fade = disableFade ? 1f : fade; }
    }

    /// <summary>The item displays of a model (kept, not drawn).</summary>
    public class ItemDisplayRuleSet : ScriptableObject { }

    /// <summary>Footstep sounds and dust (kept: nothing plays).</summary>
    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString = "";
        [NonSerialized] public int footstepCount;
        public void Footstep(string childName, GameObject footstepEffect) => footstepCount++;
    }

    /// <summary>What a world surface is made of, for footstep and impact sounds.</summary>
    public class SurfaceDef : ScriptableObject
    {
        public string materialSwitchString = "";
    }

    /// <summary>Names a collider's surface; a collider without one is the default surface.</summary>
    public class SurfaceDefProvider : MonoBehaviour
    {
        public SurfaceDef surfaceDef;
        static SurfaceDef defaultSurface;
        public static SurfaceDef GetObjectSurfaceDef(Collider collider, Vector3 position)
        {
            var provider = collider ? collider.GetComponent<SurfaceDefProvider>() : null;
            if (provider && provider.surfaceDef) return provider.surfaceDef;
            if (!defaultSurface) { defaultSurface = ScriptableObject.CreateInstance<SurfaceDef>(); defaultSurface.name = "sdStone"; defaultSurface.materialSwitchString = "stone"; }
            return defaultSurface;
        }
    }

    /// <summary>The camera placement a body asks for (kept, nothing is rendered).</summary>
    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest { public CharacterCameraParamsData cameraParamsData; public float priority; }
        public class CameraParamsOverrideHandle { internal CameraParamsOverrideRequest request; internal float until; }

        public CharacterCameraParams cameraParams;
        [NonSerialized] public List<CameraParamsOverrideHandle> cameraParamsOverrides = new List<CameraParamsOverrideHandle>();
        [NonSerialized] public CharacterCameraParamsData currentCameraParamsData;

        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = .2f)
        {
            var h = new CameraParamsOverrideHandle { request = request, until = float.PositiveInfinity };
            cameraParamsOverrides.Add(h);
            Refresh();
            return h;
        }
        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = .2f)
        {
            cameraParamsOverrides.Remove(handle);
            Refresh();
            return null;
        }
        void Refresh()
        {
            var top = cameraParamsOverrides.OrderByDescending(o => o.request.priority).FirstOrDefault();
            currentCameraParamsData = top != null ? top.request.cameraParamsData : cameraParams ? cameraParams.data : default;
        }
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data;
    }

    [Serializable]
    public struct CharacterCameraParamsData
    {
        public HG.BlendableTypes.BlendableFloat minPitch;
        public HG.BlendableTypes.BlendableVector3 idealLocalCameraPos;
    }

    /// <summary>A shrine, chest or other thing to buy (Awareness shows the available ones).</summary>
    public class PurchaseInteraction : MonoBehaviour
    {
        public bool available = true;
    }

    /// <summary>Moves bodies and objects to a place at once.</summary>
    public static class TeleportHelper
    {
        /// <summary>Puts the body's transform (at its capsule's centre) at position, as the mod's callers give it.</summary>
        public static void TeleportBody(CharacterBody body, Vector3 position)
        {
            if (body) TeleportGameObject(body.gameObject, position);
        }

        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            if (!gameObject) return;
            var motor = gameObject.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            if (motor) motor.SetPosition(newPosition); else gameObject.transform.position = newPosition;
            var rb = gameObject.GetComponent<Rigidbody>();
            if (rb) rb.velocity = Vector3.zero;
        }
    }

    /// <summary>Lists of live instances of a component type.</summary>
    public static class InstanceTracker
    {
        static class Store<T> { internal static readonly List<T> list = new List<T>(); }
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour { Store<T>.list.RemoveAll(x => !x); return Store<T>.list; }
        public static void Add<T>(T instance) where T : MonoBehaviour => Store<T>.list.Add(instance);
        public static void Remove<T>(T instance) where T : MonoBehaviour => Store<T>.list.Remove(instance);
    }
}
