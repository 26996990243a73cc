// Stand-in for the game's masters (RoR2.CharacterMaster, MasterSummon): the game cannot be had here, and the
// mod spawns monsters through them and reads a body's master. A master spawns its body prefab for real: the
// copy is placed with its feet at the given position, joins the master's team and points back at the master.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.Neutral;
        public bool preventGameOver;
        [NonSerialized] GameObject bodyInstanceObject;

        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
        public Inventory inventory => GetComponent<Inventory>();
        public Loadout loadout { get; set; }
        public bool isPlayerControlled => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;

        /// <summary>Makes a copy of the body prefab with its feet at position, on this master's team.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var go = Instantiate(bodyPrefab, position, rotation);
            var body = go.GetComponent<CharacterBody>();
            if (!body) return null;
            var motor = body.characterMotor;
            if (motor) go.transform.position = position + Vector3.up * (motor.capsuleHeight * .5f);
            var direction = body.characterDirection;
            if (direction) direction.forward = rotation * Vector3.forward;
            body.masterObject = gameObject;
            var team = body.teamComponent;
            if (team) team.teamIndex = teamIndex;
            bodyInstanceObject = go;
            if (loadout != null) body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex);
            body.RecalculateStats();
            var h = body.healthComponent;
            if (h) h.health = body.maxHealth;
            return body;
        }

        /// <summary>A new body, feet at footPosition, in place of the old one (the harness finds it by reflection).</summary>
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevived)
        {
            if (bodyInstanceObject) Destroy(bodyInstanceObject);
            return SpawnBody(footPosition, rotation);
        }

        /// <summary>A dead monster's master goes away; a player's stays for the run to handle.</summary>
        internal void OnBodyDeath()
        {
            if (!isPlayerControlled && !preventGameOver) Destroy(gameObject, 1f);
        }
    }

    /// <summary>Spawns a master from its prefab, and its body.</summary>
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;

        public CharacterMaster Perform()
        {
            if (!masterPrefab || !NetworkServer.active) return null;
            var go = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            var master = go.GetComponent<CharacterMaster>();
            if (!master) { UnityEngine.Object.Destroy(go); return null; }
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            master.SpawnBody(position, rotation);
            return master;
        }
    }
}
