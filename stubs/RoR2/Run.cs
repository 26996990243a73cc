// Stand-in for the game's lobby, run and stages (PreGameController, Run, SceneInfo, MapZone, CombatDirector,
// VehicleSeat, the run's console variable) and its player controller (PlayerCharacterMasterController), which
// no registry serves. It plays a round simply: StartRun makes a Run; each stage is a flat ground with a
// SceneInfo; each NetworkUser gets a player master that spawns the body of its chosen survivor, with its
// loadout, and a camera rig. A player's controller copies the buttons, move and aim set on it (the host's
// input) into its body's input bank every frame, through the On.* hooks of Update and FixedUpdate.
// AdvanceStage clears the stage and respawns the players' bodies on the next one.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.ConVar
{
    public class StringConVar
    {
        public string value = "";
        public void SetString(string newValue) => value = newValue ?? "";
    }
}

namespace RoR2
{
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }

    /// <summary>The lobby (character select) between hosting and the run.</summary>
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>Starts the run and closes the lobby.</summary>
        public void StartRun()
        {
            if (Run.instance) return;
            new GameObject("Run").AddComponent<Run>();
            Destroy(gameObject);
        }
    }

    /// <summary>A stage's out-of-bounds zone (a trigger the stand-in's flat stages do not need).</summary>
    public class MapZone : MonoBehaviour { }

    /// <summary>A stage's monster spawner; the stand-in's stages spawn no monsters of their own.</summary>
    public class CombatDirector : MonoBehaviour { }

    /// <summary>A seat a body rides in (the drop pod a player may start a stage in).</summary>
    public class VehicleSeat : MonoBehaviour
    {
        public CharacterBody currentPassengerBody;
        public void EjectPassenger() => currentPassengerBody = null;
    }

    /// <summary>The stage being played.</summary>
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;

        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        /// <summary>The first stage's scene name, when set.</summary>
        public static readonly ConVar.StringConVar cvRunSceneOverride = new ConVar.StringConVar();

        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int stageClearCount;
        public SceneDef nextStageScene;
        readonly List<CameraRigController> rigs = new List<CameraRigController>();

        void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            var first = SceneCatalog.FindSceneDef(cvRunSceneOverride.value) ?? SceneCatalog.stages[0];
            BeginStage(first);
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
            foreach (var rig in rigs) if (rig) Destroy(rig.gameObject);
        }

        /// <summary>Clears the current stage and plays the given one.</summary>
        public void AdvanceStage(SceneDef nextScene)
        {
            if (!nextScene) return;
            stageClearCount++;
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                var body = user.master ? user.master.GetBodyObject() : null;
                if (body) DestroyImmediate(body);
            }
            if (SceneInfo.instance) DestroyImmediate(SceneInfo.instance.gameObject);
            BeginStage(nextScene);
        }

        void BeginStage(SceneDef scene)
        {
            var stages = SceneCatalog.stages;
            nextStageScene = stages[(stages.ToList().IndexOf(scene) + 1) % stages.Count];
            var stage = new GameObject("Stage " + scene.cachedName);
            var ground = new GameObject("Ground");
            ground.transform.SetParent(stage.transform, false);
            ground.layer = LayerIndex.world.intVal;
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            stage.AddComponent<SceneInfo>().sceneDef = scene;
            int i = 0;
            foreach (var user in NetworkUser.readOnlyInstancesList.ToList()) SpawnPlayer(user, new Vector3(2f * i++, 0f, 0f));
        }

        /// <summary>Gives the user a player master (once per run) and spawns its body at the foot position.</summary>
        void SpawnPlayer(NetworkUser user, Vector3 foot)
        {
            if (!user.master)
            {
                var go = new GameObject("PlayerMaster");
                DontDestroyOnLoad(go);
                go.AddComponent<Inventory>();
                var m = go.AddComponent<CharacterMaster>();
                m.teamIndex = TeamIndex.Player;
                go.AddComponent<PlayerCharacterMasterController>().networkUser = user;
                user.master = m;
                if (user.localUser != null) rigs.Add(CameraRigController.Spawn(user.localUser));
            }
            var master = user.master;
            var bodyIndex = user.bodyIndexPreference;
            if (!BodyCatalog.GetBodyPrefab(bodyIndex))
            {
                var survivor = SurvivorCatalog.orderedSurvivorDefs.FirstOrDefault(s => s.bodyPrefab);
                bodyIndex = survivor ? BodyCatalog.FindBodyIndex(survivor.bodyPrefab) : BodyIndex.None;
            }
            master.bodyPrefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            master.loadout = new Loadout();
            user.networkLoadout.CopyLoadout(master.loadout);
            master.SpawnBody(foot, Quaternion.identity);
        }
    }

    /// <summary>Drives a player's body from the player's input (fields the host sets).</summary>
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
        /// <summary>The player's input: move direction (world space), aim direction and buttons.</summary>
        public Vector3 move, aim = Vector3.forward;
        public bool jump, sprint, skill1, skill2, skill3, skill4;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        void Update() => On.RoR2.PlayerCharacterMasterController.UpdateChain(s => s.UpdateOrig())(this);
        void FixedUpdate() => On.RoR2.PlayerCharacterMasterController.FixedUpdateChain(s => s.FixedUpdateOrig())(this);

        /// <summary>Copies the input into the body's input bank.</summary>
        void UpdateOrig()
        {
            var body = master ? master.GetBody() : null;
            var bank = body ? body.inputBank : null;
            if (!bank) return;
            bank.moveVector = move;
            bank.aimDirection = aim;
            bank.jump.PushState(jump);
            bank.sprint.PushState(sprint);
            bank.skill1.PushState(skill1);
            bank.skill2.PushState(skill2);
            bank.skill3.PushState(skill3);
            bank.skill4.PushState(skill4);
        }

        /// <summary>Sprinting starts on a sprint press and stops when the player stops moving.</summary>
        void FixedUpdateOrig()
        {
            var body = master ? master.GetBody() : null;
            var bank = body ? body.inputBank : null;
            if (!bank) return;
            if (bank.sprint.justPressed) body.isSprinting = true;
            if (bank.moveVector.sqrMagnitude < 0.01f) body.isSprinting = false;
        }
    }
}
