/*
 * Builds a playable survivor and hands it to the game's content system. Awake binds the tuning
 * settings first, starts several helper systems, then calls Build. Build clones the Commando body
 * and display prefabs, sets stats, components and entity states, and creates one skill def and one
 * skill family per slot. It collects the defs and families in static lists that the voice loadout
 * also fills. Provider later copies those lists, the body and the survivor into a content pack, so
 * everything must be built before content loading starts.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using R2API.Networking;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace YoungNeji
{
    /// <summary>
    /// Id is also the content pack identifier and the provider identifier, so changing it changes
    /// both.
    /// </summary>
    [BepInPlugin(Id, "Young Neji Hyuga", "0.8.8")]
    [BepInDependency("com.bepis.r2api.networking"), BepInDependency("com.bepis.r2api.prefab"), BepInDependency("com.bepis.r2api.language"), BepInDependency("com.bepis.r2api.sound"), BepInDependency("com.bepis.r2api.recalculatestats")]
    [R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "garvedex.YoungNeji";
        /// <summary>
        /// These lists are filled by Build and by the VoiceLoadout callbacks. Provider reads them
        /// when static content loads, so both must finish adding first.
        /// </summary>
        static List<SkillDef> defs = new List<SkillDef>();
        static List<SkillFamily> families = new List<SkillFamily>();
        /// <summary>
        /// Set first in Awake; static helpers such as Prof01 log through Plugin.instance.Log and
        /// would fail before this assignment.
        /// </summary>
        public static Plugin instance;
        public static GameObject body, display;
        public static SurvivorDef survivor;
        /// <summary>
        /// Exposes the protected BepInEx Logger so that static code can write to it.
        /// </summary>
        public BepInEx.Logging.ManualLogSource Log => Logger;

        void Awake()
        {
            instance = this;
            // Must run before Build, because the skill cooldowns are copied from these entries as
            // plain floats. Changing them later does not touch the skill defs that were already
            // built.
            Tuning.Init(Config);
            TechniqueMessage.Init();
            OwnerRequest07.Init();
            Feedback.Init();
            NejiAudio.Init();
            Combat.Init();
            WallRun.Install();
            NejiLines.Install();
            // The content provider is only a subscription here. ContentManager invokes it after
            // Awake, when the statics set by Build already exist.
            Build(); ContentManager.collectContentPackProviders += add => add(new Provider()); gameObject.AddComponent<SelectionVoice>(); VoiceMigration04.Install(); Playtest.Init();
        }

        static void Build()
        {
            LanguageAPI.Add("NEJI_NAME", "Young Neji Hyuga");
            LanguageAPI.Add("NEJI_DESC", "A Gentle Fist prodigy. Build Chakra Points, counter ranged pressure with Rotation, control distance with Substitution, then commit to Eight Trigrams: 64 Palms.");
            LanguageAPI.Add("NEJI_SUBTITLE", "Caged Bird, Unbound");
            // Cloning Commando carries over its state machines, skill locator, motor and death
            // behaviour, which the lines below then modify.
            body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "HenryYoungNejiBody");
            CharacterBody b = body.GetComponent<CharacterBody>();
            b.baseNameToken = "NEJI_NAME"; b.subtitleNameToken = "NEJI_SUBTITLE";
            // Sprint speed is the base speed times the multiplier, for example 7 × 1.45 = 10.15.
            b.baseMoveSpeed = 7f; b.sprintingSpeedMultiplier = 1.45f; b.baseAcceleration = 100f; b.baseJumpCount = 2; b.baseJumpPower = 18f;
            // Health grows by levelMaxHealth per level after the first, for example 110 + 33 × 2 =
            // 176 at level 3.
            b.baseMaxHealth = 110f; b.levelMaxHealth = 33f; b.baseDamage = 12f;
            b.bodyColor = new Color(0.68f, 0.8f, 0.83f);
            b.portraitIcon = Icons.Texture("Portrait");
            body.GetComponent<CharacterMotor>().airControl = .8f;
            body.AddComponent<NejiBody>();
            body.AddComponent<WallRun>();
            body.AddComponent<NejiRemoteMotion>();
            // Only the machine named "Body" gets NejiMain as its idle state. The "Weapon" machine
            // that runs the skills keeps the state inherited from Commando.
            foreach (EntityStateMachine m in body.GetComponents<EntityStateMachine>()) if (m.customName == "Body") m.mainStateType = new SerializableEntityStateType(typeof(NejiMain));
            body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(NejiDeath));
            GameObject m0 = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            Visual.Build(m0, 1f);
            DefaultAppearance.Build(m0);
            // Drops the item display rules inherited from the Commando model.
            m0.GetComponent<CharacterModel>().itemDisplayRuleSet = null;
            // The null check is needed because the rebuilt model may have no Animator.
            Animator mAnim = m0.GetComponent<Animator>(); if (mAnim) mAnim.enabled = false;


            SkillLocator l = body.GetComponent<SkillLocator>();
            l.passiveSkill.enabled = true;
            l.passiveSkill.icon = Icons.Load("Byakugan");
            l.passiveSkill.skillNameToken = "NEJI_BYAKUGAN";
            l.passiveSkill.skillDescriptionToken = "NEJI_BYAKUGAN_DESC";
            LanguageAPI.Add("NEJI_BYAKUGAN", "Byakugan");
            LanguageAPI.Add("NEJI_BYAKUGAN_DESC", "Sense nearby enemies and interactables. Gentle Fist marks foes with Chakra Points, strengthening Rotation and consumed by 64 Palms. Hold Jump while moving into a wall to run along its surface.");
            // slots, names, states and the icon-name array inside the loop are parallel, indexed
            // primary, secondary, utility, special. Reordering one means reordering all of them.
            GenericSkill[] slots = { l.primary, l.secondary, l.utility, l.special };
            string[] names = { "Gentle Fist: Chakra Points", "Eight Trigrams: Palm Rotation", "Substitution Jutsu", "Eight Trigrams: 64 Palms" };
            System.Type[] states = { typeof(GentleFist), typeof(Rotation), typeof(Substitution), typeof(SixtyFourPalms) };
            for (int i = 0; i < 4; i++)
            {
                // Only the special (index 3) uses the PalmsSkillDef subclass; the other three use
                // a plain SkillDef.
                SkillDef d = i == 3 ? ScriptableObject.CreateInstance<PalmsSkillDef>() : ScriptableObject.CreateInstance<SkillDef>();
                d.name = "YoungNejiSkill" + i;
                d.skillName = d.name;
                d.skillNameToken = "NEJI_SKILL_" + i;
                d.skillDescriptionToken = d.skillNameToken + "_DESC";
                d.icon = Icons.Load(new[] { "Primary", "Rotation", "Substitution", "Palms" }[i]);
                d.activationState = new SerializableEntityStateType(states[i]);
                d.activationStateMachineName = "Weapon";
                d.baseMaxStock = 1;
                d.rechargeStock = 1;
                d.requiredStock = 1;
                // The primary spends no stock, so its single charge is never used up. Each other
                // skill spends its one charge and must recharge.
                d.stockToConsume = i == 0 ? 0 : 1;
                // Resolves, with the defaults, to 18 s for index 3, 6 s for index 2, 8 s for index
                // 1 and 0 for the primary.
                d.baseRechargeInterval = i == 3 ? Tuning.PalmsCooldown.Value : i == 2 ? Tuning.SubCooldown.Value : i == 1 ? Tuning.RotationCooldown.Value : 0;
                // The cooldown starts when the state ends, so Rotation's timer begins on release
                // rather than on press.
                d.beginSkillCooldownOnSkillEnd = true;
                d.isCombatSkill = true;
                // Only the primary can be held to repeat; the other skills need a fresh press each
                // time.
                d.mustKeyPress = i > 0;
                // Substitution gets Death, the highest priority, which lets it cut into the other
                // skills' states. This is what the descriptions mean by "Substitute to cancel".
                // Rotation gets Skill, and the primary and special get Any.
                d.interruptPriority = i == 2 ? InterruptPriority.Death : i == 1 ? InterruptPriority.Skill : InterruptPriority.Any;
                // Substitution alone keeps the player sprinting.
                d.cancelSprintingOnActivation = i != 2;
                d.canceledFromSprinting = false;
                LanguageAPI.Add(d.skillNameToken, names[i]);
                LanguageAPI.Add(d.skillDescriptionToken, i == 3 ? "Unleash a relentless palm barrage on nearby enemies. Pursue new targets within your field and finish with a chakra burst. Jump, sprint or Substitute to cancel." : i == 1 ? "Spin within a torrent of chakra, damaging nearby enemies and reflecting incoming projectiles, bullets and beams. Hold to sustain; release or Substitute to end." : i == 2 ? "Vanish in a puff of smoke and reappear in your chosen direction. Move forward to follow your aim, or stand still to escape backward." : "Chain flowing palm strikes and build Chakra Points on each foe.");
                SkillFamily f = ScriptableObject.CreateInstance<SkillFamily>();
                f.name = "YoungNejiFamily" + i;
                // Each family holds exactly one variant, and its viewable node is named after the
                // def.
                f.variants = new SkillFamily.Variant[] { new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.name, false, null) } };
                // The family is assigned through reflection on the field "_skillFamily". If that
                // field is absent, GetField returns null and this line throws.
                typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(slots[i], f);
                defs.Add(d);
                families.Add(f);
            }
            // The callbacks put the voice families and defs into the same static lists, so
            // Provider registers them together with the skills.
            VoiceLoadout.Register(body, "NEJI", Icons.LoadFile("Icons/Voice-JP.png"), Icons.LoadFile("Icons/Voice-EN.png"),
                f => families.Add(f), d => defs.Add(d), VoiceLoadout.Lang.English);
            // The third argument, false, keeps this display-only clone from being registered for
            // networking.
            display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "YoungNejiDisplay", false);
            Visual.Build(display, 1f);
            // Clears every Animator, including those on inactive children, so the inherited
            // controller cannot drive the rebuilt visual.
            foreach (Animator an in display.GetComponentsInChildren<Animator>(true)) { an.enabled = false; an.runtimeAnimatorController = null; }
            // Sound components are matched by type name, so no compile-time reference to the audio
            // library's types is needed. They are destroyed immediately, within this loop.
            foreach (Component c in display.GetComponentsInChildren<Component>(true))
                if (c && (c.GetType().Name == "AkEvent" || c.GetType().Name == "AkAmbient" || c.GetType().Name == "PlaySoundOnEvent"))
                    UnityEngine.Object.DestroyImmediate(c);
            DefaultAppearance.BuildDisplay(display, body);
            survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "YoungNejiSurvivor"; survivor.cachedName = "YoungNeji"; survivor.bodyPrefab = body; survivor.displayPrefab = display;
            // The survivor's accent colour reuses the body colour; desiredSortPosition orders the
            // survivor among the others in character select.
            survivor.displayNameToken = "NEJI_NAME"; survivor.descriptionToken = "NEJI_DESC"; survivor.primaryColor = b.bodyColor; survivor.desiredSortPosition = 106;
        }

        /// <summary>
        /// Each step of the provider finishes in a single pass, reports full progress and ends.
        /// Static loading fills p from the statics, generation copies p into the game's output
        /// pack, and finalization does nothing.
        /// </summary>
        class Provider : IContentPackProvider
        {
            ContentPack p = new ContentPack();
            public string identifier => Id;
            public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs a)
            {
                // ContentPack.identifier has a non-public setter, so the setter is fetched with
                // nonPublic true and invoked.
                typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(p, new object[] { Id });
                p.bodyPrefabs.Add(new GameObject[] { body });
                p.survivorDefs.Add(new SurvivorDef[] { survivor });
                p.skillDefs.Add(defs.ToArray());
                p.skillFamilies.Add(families.ToArray());
                p.effectDefs.Add(Feedback.effects.ToArray());
                // Lists every state type used above as an activation, main or death state. A new
                // state used by a skill must be added here too.
                p.entityStateTypes.Add(new System.Type[] { typeof(GentleFist), typeof(Rotation), typeof(Substitution), typeof(SixtyFourPalms), typeof(NejiDeath), typeof(NejiMain) });
                a.ReportProgress(1);
                yield break;
            }
            public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs a)
            {
                ContentPack.Copy(p, a.output);
                a.ReportProgress(1);
                yield break;
            }
            public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs a)
            { a.ReportProgress(1); yield break; }
        }
    }
}
