using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

// The engine and game stand-ins are one world per process, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YoungNeji.Tests;

/// <summary>
/// The plug-in started as the host starts it, once per test run: BepInEx loads it from its DLL, the game loads
/// the content packs, the local player hosts and a run begins with the survivor. Fresh() gives each test a new
/// round: the last test's monsters and walls are gone and the survivor's body is spawned anew at the origin.
/// </summary>
static class Game
{
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public static NetworkUser User;
    public static PlayerCharacterMasterController Input;
    static readonly List<GameObject> spawned = new List<GameObject>();

    public static void Start()
    {
        if (User) return;
        Paths.ConfigPath = ConfigFolder;
        Chainloader.LoadPlugins(typeof(Plugin).Assembly.Location);
        ContentManager.LoadContent();
        LocalUserManager.AddMainUser(new UserProfile { name = "Test" });
        RoR2.Console.instance.SubmitCmd(null, "host 1");
        User = NetworkUser.readOnlyInstancesList[0];
        User.SetBodyPreference(BodyCatalog.FindBodyIndex(Plugin.body));
        PreGameController.instance.StartRun();
        EngineLoop.Step();
        Input = User.master.GetComponent<PlayerCharacterMasterController>();
    }

    public static CharacterBody Body => User.master.GetBody();

    public static CharacterBody Fresh()
    {
        Start();
        Hold("", 0f);
        foreach (var g in spawned) if (g) Object.DestroyImmediate(g);
        spawned.Clear();
        if (Body) Object.DestroyImmediate(Body.gameObject);
        User.master.SpawnBody(Vector3.zero, Quaternion.identity);
        EngineLoop.Run(.2f);
        return Body;
    }

    /// <summary>A monster from its master prefab, its feet at the offset from the survivor's feet.</summary>
    public static CharacterBody Spawn(string master, Vector3 offset)
    {
        var m = new MasterSummon { masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + master), position = Body.footPosition + offset, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform();
        spawned.Add(m.gameObject); spawned.Add(m.GetBodyObject());
        return m.GetBody();
    }

    public static GameObject Wall(Vector3 center, Vector3 size)
    {
        var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
        wall.transform.position = center;
        wall.AddComponent<BoxCollider>().size = size;
        spawned.Add(wall);
        return wall;
    }

    /// <summary>Holds the '+'-joined keys (forward back left right jump sprint primary secondary utility special) for the seconds.</summary>
    public static void Hold(string keys, float seconds)
    {
        var k = keys.Split('+');
        Input.move = (k.Contains("forward") ? Vector3.forward : Vector3.zero) + (k.Contains("back") ? Vector3.back : Vector3.zero) + (k.Contains("left") ? Vector3.left : Vector3.zero) + (k.Contains("right") ? Vector3.right : Vector3.zero);
        Input.jump = k.Contains("jump"); Input.sprint = k.Contains("sprint");
        Input.skill1 = k.Contains("primary"); Input.skill2 = k.Contains("secondary"); Input.skill3 = k.Contains("utility"); Input.skill4 = k.Contains("special");
        EngineLoop.Run(seconds);
    }

    public static string State(CharacterBody b, string machine) => b.GetComponents<EntityStateMachine>().First(m => m.customName == machine).state?.GetType().Name;
}
