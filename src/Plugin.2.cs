/*
 * Registers the new fighter when the plugin loads. Awake first reads the config into Tuning and
 * starts the helper systems. Build then clones a stock body and a stock menu display, sets stats,
 * states, passive, four skills and texts, and stores the results in static fields. The nested
 * Provider hands those statics to the content manager when content loads, so Build has to finish
 * first. Icons reads PNG files from the asset folder for the portrait, the passive and the skill
 * icons.
 */
using BepInEx;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using EntityStates;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;

namespace YoungNeji
{
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.sound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin("henry.YoungNeji", "Young Neji Hyuga", "0.6.4")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Same string as the GUID in the BepInPlugin attribute, and also used as the content pack
        /// identifier.
        /// </summary>
        public const string Id = "henry.YoungNeji";
        /// <summary>
        /// Exposes the protected BepInEx Logger so static helpers can log through Plugin.instance.
        /// </summary>
        public BepInEx.Logging.ManualLogSource Log { get { return Logger; } }
        /// <summary>
        /// Written once by Awake and Build, then read by Provider. Until Awake runs, instance is
        /// null, so the Prof01 and Diagnostics03 logging calls would throw if they ran before then.
        /// </summary>
        public static Plugin instance; public static UnityEngine.GameObject body, display; public static SurvivorDef survivor;
        /// <summary>
        /// Serves one ContentPack that is filled at static-load time and then copied into the
        /// game's output pack.
        /// </summary>
        sealed class Provider : IContentPackProvider
        {
            ContentPack p = new ContentPack();
            public string identifier { get { return Id; } }
            public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs a)
            {
                // ContentPack.identifier has a non-public setter, so it is called through
                // reflection before any content is added.
                typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(p, new object[] { Id });
                // Takes array snapshots of the static lists at load time, so a def added to defs
                // or families later is not registered. Every entity state type the body or skills
                // can enter is listed here.
                p.bodyPrefabs.Add(new[] { body }); p.survivorDefs.Add(new[] { survivor }); p.skillDefs.Add(defs.ToArray()); p.skillFamilies.Add(families.ToArray()); p.effectDefs.Add(Feedback.effects.ToArray()); p.entityStateTypes.Add(new[] { typeof(GentleFist), typeof(Rotation), typeof(Substitution), typeof(SixtyFourPalms), typeof(NejiDeath), typeof(NejiMain) });
                // All work is synchronous, so progress jumps straight to complete.
                a.ReportProgress(1f); yield break;
            }
            public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs a) { ContentPack.Copy(p, a.output); a.ReportProgress(1f); yield break; }
            public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs a) { a.ReportProgress(1f); yield break; }
        }
        /// <summary>
        /// Filled by Build with one entry per skill slot, in slot order (primary, secondary,
        /// utility, special), and read by Provider.
        /// </summary>
        static System.Collections.Generic.List<SkillDef> defs = new System.Collections.Generic.List<SkillDef>();
        static System.Collections.Generic.List<SkillFamily> families = new System.Collections.Generic.List<SkillFamily>();
        void Awake()
        {
            // Order matters. instance is set first so later logging can use it, and Tuning.Init
            // runs before Build because Build reads the cooldown entries. The provider is only
            // subscribed here, and its content is loaded later from the statics Build leaves
            // behind.
            instance = this; Tuning.Init(Config); TechniqueMessage.Init(); Feedback.Init(); NejiAudio.Init(); Combat.Init(); WallRun.Install(); Build(); ContentManager.collectContentPackProviders += add => add(new Provider()); gameObject.AddComponent<SelectionVoice>(); Playtest.Init();
        }
        static void Build()
        {
            LanguageAPI.Add("NEJI_NAME", "Young Neji Hyuga");
            LanguageAPI.Add("NEJI_DESC", "A Gentle Fist prodigy. Build Chakra Points, counter ranged pressure with Rotation, control distance with Substitution, then commit to Eight Trigrams: 64 Palms.");
            LanguageAPI.Add("NEJI_SUBTITLE", "Caged Bird, Unbound");
            // Clones a stock body prefab under a new name, so the original keeps its stats and
            // components.
            body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<UnityEngine.GameObject>("Prefabs/CharacterBodies/CommandoBody"), "HenryYoungNejiBody");
            var cb = body.GetComponent<CharacterBody>();
            // Icons.Texture reads Portrait.png from disk, and File.ReadAllBytes throws if that
            // file is missing, which aborts Build.
            cb.baseNameToken = "NEJI_NAME"; cb.subtitleNameToken = "NEJI_SUBTITLE"; cb.baseMoveSpeed = 7f; cb.sprintingSpeedMultiplier = 1.45f; cb.baseAcceleration = 100f; cb.baseJumpCount = 2; cb.baseJumpPower = 18f; cb.baseMaxHealth = 110; cb.levelMaxHealth = 33; cb.baseDamage = 12; cb.bodyColor = new UnityEngine.Color(.68f, .8f, .83f); cb.portraitIcon = Icons.Texture("Portrait");
            body.GetComponent<RoR2.CharacterMotor>().airControl = .8f;
            body.AddComponent<NejiBody>(); body.AddComponent<WallRun>();
            // Only the state machine named "Body" gets NejiMain as its resting state. The "Weapon"
            // machine keeps its own state.
            foreach (var m in body.GetComponents<EntityStateMachine>()) if (m.customName == "Body") m.mainStateType = new SerializableEntityStateType(typeof(NejiMain));
            body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(NejiDeath));
            // The model gets the custom visuals and default appearance. Item display rules are
            // cleared, and the Animator is turned off if one is present.
            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject; Visual.Build(model, 1f); DefaultAppearance.Build(model); model.GetComponent<CharacterModel>().itemDisplayRuleSet = null; var anim = model.GetComponent<UnityEngine.Animator>(); if (anim) anim.enabled = false;
            var sl = body.GetComponent<SkillLocator>();
            // RC03: the inactive Byakugan icon must be drawn, not silently omitted.
            sl.passiveSkill.enabled = true;
            sl.passiveSkill.icon = Icons.Load("Byakugan");
            sl.passiveSkill.skillNameToken = "NEJI_BYAKUGAN";
            sl.passiveSkill.skillDescriptionToken = "NEJI_BYAKUGAN_DESC";
            LanguageAPI.Add("NEJI_BYAKUGAN", "Byakugan");
            LanguageAPI.Add("NEJI_BYAKUGAN_DESC", "Sense nearby enemies and interactables. Gentle Fist marks foes with Chakra Points, strengthening Rotation and consumed by 64 Palms. Hold Jump while moving into a wall to run along its surface.");
            // These three arrays are index-aligned: slot i receives names[i] and runs states[i].
            var generics = new[] { sl.primary, sl.secondary, sl.utility, sl.special };
            var names = new[] { "Gentle Fist: Chakra Points", "Eight Trigrams: Palm Rotation", "Substitution Jutsu", "Eight Trigrams: 64 Palms" };
            var states = new[] { typeof(GentleFist), typeof(Rotation), typeof(Substitution), typeof(SixtyFourPalms) };
            for (int i = 0; i < 4; i++)
            {
                // Slot 3 uses PalmsSkillDef and the others use a plain SkillDef. The primary
                // consumes no stock and has no cooldown, so it can be held down. The other three
                // need a fresh key press and take their cooldowns from config once, here, so later
                // config edits do not change them. Cooldowns begin when the skill ends.
                // Substitution (i == 2) gets Death priority, the highest, and is the only skill
                // that keeps sprinting.
                var d = i == 3 ? UnityEngine.ScriptableObject.CreateInstance<PalmsSkillDef>() : UnityEngine.ScriptableObject.CreateInstance<SkillDef>(); d.name = "YoungNejiSkill" + i; d.skillName = d.name; d.skillNameToken = "NEJI_SKILL_" + i; d.skillDescriptionToken = d.skillNameToken + "_DESC"; d.icon = Icons.Load(new[] { "Primary", "Rotation", "Substitution", "Palms" }[i]); d.activationState = new SerializableEntityStateType(states[i]); d.activationStateMachineName = "Weapon"; d.baseMaxStock = 1; d.rechargeStock = 1; d.requiredStock = 1; d.stockToConsume = i == 0 ? 0 : 1; d.baseRechargeInterval = i == 3 ? Tuning.PalmsCooldown.Value : i == 2 ? Tuning.SubCooldown.Value : i == 1 ? Tuning.RotationCooldown.Value : 0; d.beginSkillCooldownOnSkillEnd = true; d.isCombatSkill = true; d.mustKeyPress = i > 0; d.interruptPriority = i == 2 ? InterruptPriority.Death : i == 1 ? InterruptPriority.PrioritySkill : InterruptPriority.Skill; d.cancelSprintingOnActivation = (i != 2); d.canceledFromSprinting=false;
                LanguageAPI.Add(d.skillNameToken, names[i]); LanguageAPI.Add(d.skillDescriptionToken, i == 0 ? "Chain flowing palm strikes and build Chakra Points on each foe." : i == 1 ? "Spin within a torrent of chakra, damaging nearby enemies and reflecting incoming projectiles, bullets and beams. Hold to sustain; release or Substitute to end." : i == 2 ? "Vanish in a puff of smoke and reappear in your chosen direction. Move forward to follow your aim, or stand still to escape backward." : "Unleash a relentless palm barrage on nearby enemies. Pursue new targets within your field and finish with a chakra burst. Jump, sprint or Substitute to cancel.");
                // Each family holds exactly one variant, so the loadout offers no alternative for
                // any slot.
                var f = UnityEngine.ScriptableObject.CreateInstance<SkillFamily>(); f.name = "YoungNejiFamily" + i; f.variants = new[] { new SkillFamily.Variant { skillDef = d, viewableNode = new RoR2.ViewablesCatalog.Node(d.name, false, null) } };
                // The GenericSkill's family field is non-public, so it is set through reflection.
                // This binds slot i to its family before the content pack is built.
                typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(generics[i], f);
                defs.Add(d); families.Add(f);
            }
            // The final false skips network registration for the menu display clone.
            display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<UnityEngine.GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "YoungNejiDisplay", false);
            Visual.Build(display, 1f);
            // Runtime ragdoll/animation controllers expect Commando state methods. The
            // display never simulates, so unavailable AkEvent components are removed here.
            foreach (var a in display.GetComponentsInChildren<UnityEngine.Animator>(true)) { a.enabled = false; a.runtimeAnimatorController = null; }
            foreach (var c in display.GetComponentsInChildren<UnityEngine.Component>(true))
                if (c && (c.GetType().Name == "AkEvent" || c.GetType().Name == "AkAmbient" || c.GetType().Name == "PlaySoundOnEvent")) UnityEngine.Object.DestroyImmediate(c);
            DefaultAppearance.BuildDisplay(display, body);
            // The survivor ties the body and display prefabs together and reuses the body colour
            // as its primary colour.
            survivor = UnityEngine.ScriptableObject.CreateInstance<SurvivorDef>(); survivor.name = "YoungNejiSurvivor"; survivor.cachedName = "YoungNeji"; survivor.bodyPrefab = body; survivor.displayPrefab = display; survivor.displayNameToken = "NEJI_NAME"; survivor.descriptionToken = "NEJI_DESC"; survivor.primaryColor = cb.bodyColor; survivor.desiredSortPosition = 106;
        }
    }
    /// <summary>
    /// Holds every tunable value as a BepInEx config entry bound in Init. The skill states read
    /// these entries, and Build reads the cooldowns.
    /// </summary>
    public static class Tuning
    {
        public static BepInEx.Configuration.ConfigEntry<float> WallSpeed, WallMinimumAngle; public static BepInEx.Configuration.ConfigEntry<float>[] Primary; public static BepInEx.Configuration.ConfigEntry<float> PrimaryReach, PrimaryProc, StackDuration, StackBonus, Awareness, RotationDuration, RotationRadius, RotationDamage, RotationInterval, RotationCooldown, SubDistance, SubCooldown, PalmsInnerRadius, PalmsRadius, PalmsHeight, PalmsLowerTolerance, PalmsDuration, PalmsDamage, PalmsProc, PalmsCooldown; public static BepInEx.Configuration.ConfigEntry<int> StackCap;
        public static void Init(BepInEx.Configuration.ConfigFile c)
        {
            WallSpeed = c.Bind("Traversal", "WallSpeed", 9f, "Base wall travel speed, scaled by movement speed."); WallMinimumAngle = c.Bind("Traversal", "MinimumWallTravelAngle", -12f, "Downward travel cutoff in degrees on upright walls.");
            // The five Gentle Fist hits each get their own entry: Hit1Damage to Hit5Damage, with
            // defaults 2.55, 2.55, 3.1875, 3.1875 and 5.1.
            Primary = new BepInEx.Configuration.ConfigEntry<float>[5]; for (int i = 0; i < 5; i++) Primary[i] = c.Bind("Gentle Fist", "Hit" + (i + 1) + "Damage", new[] { 2.55f, 2.55f, 3.1875f, 3.1875f, 5.1f }[i], "Provisional body-damage coefficient.");
            PrimaryReach = c.Bind("Gentle Fist", "Reach", 2.5f, "Metres, forward melee."); PrimaryProc = c.Bind("Gentle Fist", "ProcCoefficient", 0.7f, "Per victim per strike."); StackCap = c.Bind("Byakugan", "StackCap", 8, "Personal per-enemy cap."); StackDuration = c.Bind("Byakugan", "StackDuration", 6f, "Seconds refreshed by direct primary hit."); StackBonus = c.Bind("Byakugan", "BonusPerStack", 0.05f, "Additional Rotation and barrage damage per stored point."); Awareness = c.Bind("Byakugan", "AwarenessRange", 60f, "Level-one local awareness range; gains 2.5 metres per character level.");
            RotationDuration = c.Bind("Rotation", "MaximumHold", 4f, "Seconds."); RotationRadius = c.Bind("Rotation", "Radius", 4f, "Metres."); RotationDamage = c.Bind("Rotation", "DamagePerPulse", 3.25f, "Body damage; provisional."); RotationInterval = c.Bind("Rotation", "PulseInterval", .25f, "Seconds, independent of attack speed."); RotationCooldown = c.Bind("Rotation", "Cooldown", 8f, "Seconds after release.");
            SubDistance = c.Bind("Substitution", "Distance", 24f, "Maximum travel, metres."); SubCooldown = c.Bind("Substitution", "Cooldown", 6f, "Seconds.");
            PalmsInnerRadius = c.Bind("64 Palms", "ActivationRadius", 8f, "At least one reachable enemy inside the inner horizontal cylinder. Not rechecked after activation."); PalmsRadius = c.Bind("64 Palms", "TargetRadius", 22.5f, "Fixed world-space field horizontal radius, metres."); PalmsHeight = c.Bind("64 Palms", "CylinderHeight", 30f, "Vertical reach above activation core, minimum 15 metres. Diagram grounding is independent."); PalmsLowerTolerance = c.Bind("64 Palms", "LowerTolerance", 20f, "Vertical reach below activation core, minimum 20 metres."); PalmsDuration = c.Bind("64 Palms", "Duration", 5.5f, "Legacy authored duration setting; RC02 uses the fixed language timeline, independent of attack speed.");
            PalmsDamage = c.Bind("64 Palms", "DamagePerStrike", 1.875f, "Exactly 64 palms maximum. Final palm also damages collateral enemies once within 6 metres, excluding its direct victim.");
            PalmsProc = c.Bind("64 Palms", "ProcCoefficient", .1f, "Per scheduled strike."); PalmsCooldown = c.Bind("64 Palms", "Cooldown", 18f, "Seconds.");
        }
    }
    public static class Icons
    {
        /// <summary>
        /// Unity's LoadImage resizes the 2×2 placeholder to the PNG's real size. A missing file
        /// throws from ReadAllBytes.
        /// </summary>
        public static UnityEngine.Texture2D Texture(string name)
        {
            var t = new UnityEngine.Texture2D(2, 2);
            UnityEngine.ImageConversion.LoadImage(t, System.IO.File.ReadAllBytes(System.IO.Path.Combine(Visual.Assets, name + ".png")));
            return t;
        }
        /// <summary>
        /// The sprite covers the whole texture with a centred pivot.
        /// </summary>
        public static UnityEngine.Sprite Load(string name) { var t = Texture(name); return UnityEngine.Sprite.Create(t, new UnityEngine.Rect(0, 0, t.width, t.height), new UnityEngine.Vector2(.5f, .5f)); }
    }
}
