// Stand-in for the game's catalogs, survivor and scene definitions, language table and application start
// (BodyCatalog, SurvivorCatalog, SkillCatalog, EffectCatalog, EntityStateCatalog, ProjectileCatalog,
// SceneCatalog, ViewablesCatalog, SurvivorDef, SceneDef, Language, RoR2Application), which no registry
// serves. ContentManager.LoadContent fills the catalogs from the loaded content packs; lookups read what was
// loaded. A body the packs do not hold is asked for by name from the game's own prefabs
// (LegacyResourcesAPI), as the game's own bodies are catalogued too.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class BodyCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();

        public static IEnumerable<GameObject> allBodyPrefabs => prefabs;

        internal static void Init(IEnumerable<GameObject> bodies) { foreach (var b in bodies) Register(b); }

        static BodyIndex Register(GameObject prefab)
        {
            int i = prefabs.IndexOf(prefab);
            if (i < 0) { i = prefabs.Count; prefabs.Add(prefab); }
            var body = prefab.GetComponent<CharacterBody>();
            if (body) body.bodyIndex = (BodyIndex)i;
            return (BodyIndex)i;
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            int i = prefabs.FindIndex(p => p && p.name == bodyName);
            if (i >= 0) return (BodyIndex)i;
            var game = string.IsNullOrEmpty(bodyName) ? null : LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + bodyName);
            return game ? Register(game) : BodyIndex.None;
        }

        /// <summary>The index of a body prefab or of a copy of it (a copy is matched by its name).</summary>
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            int i = prefabs.IndexOf(bodyObject);
            return i >= 0 ? (BodyIndex)i : FindBodyIndex(bodyObject.name.Replace("(Clone)", ""));
        }

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));

        public static GameObject GetBodyPrefab(BodyIndex index) => (int)index >= 0 && (int)index < prefabs.Count ? prefabs[(int)index] : null;

        /// <summary>The prefab's skill slots in component order (the loadout's slot indices).</summary>
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex index)
        {
            var prefab = GetBodyPrefab(index);
            return prefab ? prefab.GetComponents<GenericSkill>() : new GenericSkill[0];
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> defs = new List<SurvivorDef>();

        /// <summary>The survivors in character-select order.</summary>
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => defs.OrderBy(d => d.desiredSortPosition);

        internal static void Init(IEnumerable<SurvivorDef> survivors) => defs.AddRange(survivors);
    }

    public static class SkillCatalog
    {
        static readonly List<SkillDef> skills = new List<SkillDef>();
        static readonly List<SkillFamily> families = new List<SkillFamily>();
        public static IEnumerable<SkillFamily> allSkillFamilies => families;

        internal static void Init(IEnumerable<SkillDef> defs, IEnumerable<SkillFamily> skillFamilies)
        {
            skills.AddRange(defs);
            families.AddRange(skillFamilies);
        }
    }

    public static class EffectCatalog
    {
        static readonly List<EffectDef> defs = new List<EffectDef>();
        internal static void Init(IEnumerable<EffectDef> effects) => defs.AddRange(effects);
    }

    public static class ProjectileCatalog
    {
        /// <summary>The game's own projectiles the mod looks for by name.</summary>
        static readonly string[] gameProjectiles = { "Fireball", "BellBall", "Sunder" };

        /// <summary>The game's projectile prefabs, then every one the content packs registered.</summary>
        public static GameObject[] projectilePrefabs = new GameObject[0];

        internal static void Init(IEnumerable<GameObject> prefabs) =>
            projectilePrefabs = gameProjectiles.Select(n => LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/" + n)).Where(p => p).Concat(prefabs).ToArray();
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
    }

    public static class SceneCatalog
    {
        /// <summary>The stages a run goes through, in order.</summary>
        static readonly string[] stageNames = { "golemplains", "foggyswamp", "nest" };
        static List<SceneDef> defs;

        internal static IReadOnlyList<SceneDef> stages
        {
            get
            {
                if (defs == null)
                {
                    defs = new List<SceneDef>();
                    foreach (var n in stageNames)
                    {
                        var d = ScriptableObject.CreateInstance<SceneDef>();
                        d.name = d.cachedName = n;
                        defs.Add(d);
                    }
                }
                return defs;
            }
        }

        public static SceneDef FindSceneDef(string sceneName) => stages.FirstOrDefault(d => d.cachedName == sceneName);
    }

    public static class ViewablesCatalog
    {
        /// <summary>A node of the tree of things a profile has viewed (new-content markers).</summary>
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public static class Language
    {
        /// <summary>Token to text; R2API's LanguageAPI fills it.</summary>
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>The text of a token, or the token itself when it has none.</summary>
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var s) ? s : token;
    }

    public static class RoR2Application
    {
        /// <summary>Fired once, when ContentManager.LoadContent has filled the catalogs.</summary>
        public static Action onLoad;
        internal static void Loaded() => onLoad?.Invoke();
    }
}

namespace EntityStates
{
    public static class EntityStateCatalog
    {
        static readonly List<Type> types = new List<Type>();
        internal static void Init(IEnumerable<Type> stateTypes) => types.AddRange(stateTypes);
    }
}
