// Stand-in for the game's content loaded by path (RoR2.LegacyResourcesAPI): the game's prefabs cannot be had
// here, so the first time the mod asks for one by path it is built as a plain prefab with the components the
// mod reads, and kept under an inactive holder so it is never awake nor updated itself. Bodies are capsules
// with health, team, motor, input, skills, state machines "Body" and "Weapon", a death behaviour and a model
// with a hurtbox (TargetDestructible, which the mod loads through Addressables, is such a body without a motor);
// monster masters spawn their monster body on the monster team; projectiles fly straight and hit. The shapes and
// stats are plain round values, not the game's.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        /// <summary>A monster: body size, flyer or walker, stats, and the attack its primary skill starts.</summary>
        sealed class Monster
        {
            public float radius, height, health, damage;
            public bool flies, champion;
            public Type attack;
            public string machine = "Weapon";
        }

        static readonly Dictionary<string, Monster> monsters = new Dictionary<string, Monster>
        {
            ["Wisp"] = new Monster { radius = .5f, height = 1f, flies = true, health = 35f, damage = 3.5f, attack = typeof(EntityStates.Wisp1Monster.FireEmbers) },
            ["FlyingVermin"] = new Monster { radius = .6f, height = 1.2f, flies = true, health = 80f, damage = 12f, attack = typeof(EntityStates.FlyingVermin.Weapon.Spit) },
            ["Bell"] = new Monster { radius = 1.2f, height = 2.4f, flies = true, health = 300f, damage = 15f },
            ["Vagrant"] = new Monster { radius = 2.5f, height = 4f, flies = true, champion = true, health = 2100f, damage = 26f },
            ["MagmaWorm"] = new Monster { radius = 2f, height = 4f, flies = true, champion = true, health = 2400f, damage = 10f },
            ["Beetle"] = new Monster { radius = .6f, height = 1.2f, health = 80f, damage = 12f },
            ["BeetleQueen"] = new Monster { radius = 3f, height = 5f, champion = true, health = 2100f, damage = 25f },
            ["BeetleGuard"] = new Monster { radius = 1.2f, height = 3.2f, health = 480f, damage = 14f, attack = typeof(EntityStates.BeetleGuardMonster.FireSunder), machine = "Body" },
            ["Golem"] = new Monster { radius = 1.2f, height = 4.4f, health = 480f, damage = 20f, attack = typeof(EntityStates.GolemMonster.FireLaser) },
            ["Lemurian"] = new Monster { radius = .8f, height = 2.2f, health = 80f, damage = 11f, attack = typeof(EntityStates.LemurianMonster.FireFireball) },
            ["Titan"] = new Monster { radius = 3f, height = 12f, champion = true, health = 2100f, damage = 40f, attack = typeof(EntityStates.TitanMonster.FireMegaLaser) },
            ["VultureEgg"] = new Monster { radius = .8f, height = 1.6f, flies = true, health = 200f },
            ["ClayBruiser"] = new Monster { radius = 1f, height = 3f, health = 700f, damage = 20f, attack = typeof(EntityStates.ClayBruiser.Weapon.MinigunFire) },
        };

        /// <summary>The game content that the mod loads through Addressables by its key; null for any other key.</summary>
        internal static UnityEngine.Object Addressable(string key) =>
            key == "RoR2/DLC4/sadism/common/TargetDestructible.prefab" ? Load<GameObject>("Prefabs/CharacterBodies/TargetDestructible") : null;

        static GameObject holder;
        static readonly Dictionary<string, UnityEngine.Object> loaded = new Dictionary<string, UnityEngine.Object>();

        /// <summary>The game content at path, built the first time it is asked for; null when the stand-in has no such content.</summary>
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            // Unlike the game, which loads an existing asset, this builds a plain object the first
            // time a path is asked for and caches the result, so an unknown path is also cached as
            // null and the same object comes back on every later call.
            if (!loaded.TryGetValue(path, out var asset)) loaded[path] = asset = Build(path);
            return asset as T;
        }

        static GameObject Build(string path)
        {
            string name = path.Substring(path.LastIndexOf('/') + 1);
            if (path == "Prefabs/CharacterBodies/CommandoBody") return Body("CommandoBody", .5f, 1.82f, false, LayerIndex.playerBody, 110f, 12f, false, null, null);
            if (path == "Prefabs/CharacterDisplays/CommandoDisplay") return Display("CommandoDisplay");
            if (path == "Prefabs/CharacterBodies/TargetDestructible") return Body(name, .5f, 1f, true, LayerIndex.enemyBody, 100f, 0f, false, null, null);
            // Only the monsters listed above, Commando and TargetDestructible get a body here, and
            // masters exist only for those monsters, so any other body or master path gives null,
            // where the game has one for each of its characters.
            if (path.StartsWith("Prefabs/CharacterBodies/") && name.EndsWith("Body") && monsters.TryGetValue(name.Substring(0, name.Length - 4), out var m))
                return Body(name, m.radius, m.height, m.flies, LayerIndex.enemyBody, m.health, m.damage, m.champion, m.attack, m.machine);
            if (path.StartsWith("Prefabs/CharacterMasters/") && name.EndsWith("Master") && monsters.ContainsKey(name.Substring(0, name.Length - 6)))
                return Master(name, Load<GameObject>("Prefabs/CharacterBodies/" + name.Substring(0, name.Length - 6) + "Body"));
            switch (path)
            {
                case "Prefabs/Projectiles/Fireball": return Projectile(name, 60f, .3f, p => p.AddComponent<ProjectileSingleTargetImpact>());
                case "Prefabs/Projectiles/BellBall": return Projectile(name, 30f, .6f, p => p.AddComponent<ProjectileSingleTargetImpact>());
                // Only four projectile paths are built, each with one impact part and no effects;
                // every other projectile the game ships gives null here.
                case "Prefabs/Projectiles/VerminSpit": return Projectile(name, 50f, .3f, p => p.AddComponent<ProjectileImpactExplosion>().blastRadius = 2f);
                case "Prefabs/Projectiles/Sunder": return Projectile(name, 40f, 0f, p => p.AddComponent<ProjectileOverlapAttack>().overlapRadius = 1.5f);
            }
            return null;
        }

        /// <summary>A new object kept under the inactive holder, so its components are not woken.</summary>
        static GameObject Prefab(string name)
        {
            if (!holder)
            {
                holder = new GameObject("LegacyResources");
                // The game's prefabs are assets outside any scene; here they are scene objects
                // under an inactive holder, so their Awake and Update never run, and
                // DontDestroyOnLoad keeps them across stage changes.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            var go = new GameObject(name);
            // The prefab itself stays active and only its parent is inactive, so a copy made with
            // Instantiate and no parent comes out active and wakes up normally.
            go.transform.SetParent(holder.transform, false);
            return go;
        }

        static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            go.layer = parent.layer;
            return go;
        }

        static GameObject Body(string name, float radius, float height, bool flies, LayerIndex layer, float health, float damage, bool champion, Type attack, string attackMachine)
        {
            var go = Prefab(name);
            string bare = name.EndsWith("Body") ? name.Substring(0, name.Length - 4) : name;
            go.layer = layer.intVal;
            go.AddComponent<NetworkIdentity>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = bare.ToUpperInvariant() + "_BODY_NAME";
            // Per-level growth is a fixed share of the base value, so a Beetle with 80 health and
            // 12 damage gains 24 health and 2.4 damage per level.
            body.baseMaxHealth = health; body.levelMaxHealth = health * .3f; body.baseDamage = damage; body.levelDamage = damage * .2f;
            body.isChampion = champion;
            go.AddComponent<TeamComponent>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<InputBankTest>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius; capsule.height = height;
            // A flyer gets no motor at all, unlike the game's flying monsters, which have their
            // own motor.
            if (!flies)
            {
                go.AddComponent<KinematicCharacterMotor>().Capsule = capsule;
                go.AddComponent<CharacterMotor>();
            }
            body.aimOriginTransform = Child(go, "AimOrigin", Vector3.up * height * .3f).transform;

            var modelBase = Child(go, "ModelBase", Vector3.down * height * .5f);
            var model = Child(modelBase, "mdl" + bare, Vector3.zero);
            var locator = go.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            go.AddComponent<CharacterDirection>().targetTransform = modelBase.transform;
            model.AddComponent<CharacterModel>().body = body;
            model.AddComponent<ChildLocator>();
            model.AddComponent<FootstepHandler>();
            var group = model.AddComponent<HurtBoxGroup>();
            var hurtBoxObject = Child(model, "HurtBox", Vector3.up * height * .5f);
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            var hurtCapsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = radius; hurtCapsule.height = height;
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = go.GetComponent<HealthComponent>(); hurtBox.hurtBoxGroup = group;
            group.hurtBoxes = new[] { hurtBox }; group.mainHurtBox = hurtBox;

            var bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body"; bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = go.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon"; weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine; death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weaponMachine };

            var skills = go.AddComponent<SkillLocator>();
            skills.primary = go.AddComponent<GenericSkill>(); skills.secondary = go.AddComponent<GenericSkill>();
            skills.utility = go.AddComponent<GenericSkill>(); skills.special = go.AddComponent<GenericSkill>();
            // Skills other than the primary, and the primary of a body with no attack, get no
            // skill family here, where the game gives each body its skills.
            if (attack != null) skills.primary._skillFamily = Family(name, attack, attackMachine);

            if (layer.intVal == LayerIndex.playerBody.intVal)
            {
                var camera = ScriptableObject.CreateInstance<CharacterCameraParams>();
                camera.name = "ccpStandard";
                camera.data.minPitch = -70f;
                camera.data.idealLocalCameraPos = new Vector3(0f, 0f, -10f);
                go.AddComponent<CameraTargetParams>().cameraParams = camera;
            }
            return go;
        }

        /// <summary>A monster's primary: its attack on the named machine, held to repeat.</summary>
        static SkillFamily Family(string bodyName, Type attack, string machine)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = bodyName + "Primary";
            def.activationState = new SerializableEntityStateType(attack);
            def.activationStateMachineName = machine;
            def.interruptPriority = InterruptPriority.Any;
            def.baseRechargeInterval = 0f; def.stockToConsume = 0;
            def.cancelSprintingOnActivation = false;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyName + "PrimaryFamily";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            return family;
        }

        static GameObject Display(string name)
        {
            var go = Prefab(name);
            var model = Child(go, "mdl" + name.Substring(0, name.Length - 7), Vector3.zero);
            model.AddComponent<CharacterModel>();
            model.AddComponent<ChildLocator>();
            return go;
        }

        static GameObject Master(string name, GameObject bodyPrefab)
        {
            var go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab; master.teamIndex = TeamIndex.Monster;
            go.AddComponent<Inventory>();
            go.AddComponent<BaseAI>();
            return go;
        }

        static GameObject Projectile(string name, float speed, float radius, Action<GameObject> impact)
        {
            var go = Prefab(name);
            go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamFilter>();
            var rb = go.AddComponent<Rigidbody>();
            rb.useGravity = false;
            if (radius > 0f) go.AddComponent<SphereCollider>().radius = radius;
            else go.AddComponent<BoxCollider>().isTrigger = true;
            go.AddComponent<ProjectileController>();
            go.AddComponent<ProjectileDamage>();
            var simple = go.AddComponent<ProjectileSimple>();
            simple.velocity = speed; simple.lifetime = 5f;
            impact(go);
            return go;
        }
    }
}

namespace RoR2.Navigation { internal static class Namespace { } }
namespace RoR2.Orbs { internal static class Namespace { } }
namespace RoR2.Items { internal static class Namespace { } }
namespace EntityStates.Merc { internal static class Namespace { } }
namespace EntityStates.Loader { internal static class Namespace { } }
namespace EntityStates.Neji { internal static class Namespace { } }
