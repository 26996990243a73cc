// The host's part, and no more: BepInEx loads the plug-in from its DLL, the game loads the content packs, then
// a round plays as the command line sets it. Usage:
//   Host [--config DIR] [--monster NAME@x,y,z]... [--wall x,y,z@width,height,depth]... [STEP SECONDS]...
// A STEP joins with '+' any of: forward back left right jump sprint primary secondary utility special, and
// bullet or projectile (the first living monster fires one at the player 0.1 s into the step).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using Console = System.Console;

var steps = new List<(string keys, float seconds)>();
var monsters = new List<(string name, Vector3 at)>();
var walls = new List<(Vector3 at, Vector3 size)>();
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");
static Vector3 V(string s) { var f = s.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); return new Vector3(f[0], f[1], f[2]); }
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--config") Paths.ConfigPath = args[++i];
    else if (args[i] == "--monster") { var p = args[++i].Split('@'); monsters.Add((p[0], V(p[1]))); }
    else if (args[i] == "--wall") { var p = args[++i].Split('@'); walls.Add((V(p[0]), V(p[1]))); }
    else steps.Add((args[i], float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture)));
}

Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "YoungNeji.dll"));
Console.WriteLine("config: " + Path.Combine(Paths.ConfigPath, YoungNeji.Plugin.Id + ".cfg"));
ContentManager.LoadContent();
var survivor = SurvivorCatalog.orderedSurvivorDefs.First(s => s.cachedName == "YoungNeji");
var prefab = survivor.bodyPrefab.GetComponent<CharacterBody>();
Console.WriteLine("survivor: " + Language.GetString(survivor.displayNameToken) + " (" + prefab.name + ") - " + Language.GetString(prefab.subtitleNameToken));
foreach (var slot in survivor.bodyPrefab.GetComponents<GenericSkill>())
    foreach (var v in slot.skillFamily.variants)
        Console.WriteLine("  skill " + (slot.skillName ?? "") + ": " + Language.GetString(v.skillDef.skillNameToken) + " [" + v.skillDef.skillNameToken + "] -> " + v.skillDef.activationState.stateType?.Name + ", cooldown " + v.skillDef.baseRechargeInterval);

LocalUserManager.AddMainUser(new UserProfile { name = "Host" });
RoR2.Console.instance.SubmitCmd(null, "host 1");
var user = NetworkUser.readOnlyInstancesList[0];
user.SetBodyPreference(BodyCatalog.FindBodyIndex(survivor.bodyPrefab));
PreGameController.instance.StartRun();
EngineLoop.Step();
var body = user.master.GetBody();
var input = user.master.GetComponent<PlayerCharacterMasterController>();
foreach (var (at, size) in walls)
{
    var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
    wall.transform.position = at;
    wall.AddComponent<BoxCollider>().size = size;
}
var foes = monsters.Select(m => new MasterSummon { masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + m.name), position = body.footPosition + m.at, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform().GetBody()).ToList();
EngineLoop.Run(.5f);

foreach (var (keys, seconds) in steps)
{
    var k = keys.Split('+');
    input.move = (k.Contains("forward") ? Vector3.forward : Vector3.zero) + (k.Contains("back") ? Vector3.back : Vector3.zero) + (k.Contains("left") ? Vector3.left : Vector3.zero) + (k.Contains("right") ? Vector3.right : Vector3.zero);
    input.jump = k.Contains("jump"); input.sprint = k.Contains("sprint");
    input.skill1 = k.Contains("primary"); input.skill2 = k.Contains("secondary"); input.skill3 = k.Contains("utility"); input.skill4 = k.Contains("special");
    var shooter = foes.FirstOrDefault(f => f && f.healthComponent.alive);
    if (shooter && body && (k.Contains("bullet") || k.Contains("projectile")))
    {
        EngineLoop.Run(.1f);
        Vector3 aim = (body.corePosition - shooter.corePosition).normalized;
        if (k.Contains("bullet")) new BulletAttack { owner = shooter.gameObject, weapon = shooter.gameObject, origin = shooter.corePosition, aimVector = aim, damage = 10f }.Fire();
        else ProjectileManager.instance.FireProjectile(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball"), shooter.corePosition, Quaternion.LookRotation(aim), shooter.gameObject, 10f, 0f, false);
    }
    EngineLoop.Run(seconds);
    Console.WriteLine("after " + keys + " " + seconds + "s: body " + (body ? body.footPosition.ToString() + " health " + body.healthComponent.health.ToString("F0") : "gone")
        + " | Body=" + State(body, "Body") + " Weapon=" + State(body, "Weapon"));
    var neji = body ? body.GetComponent<YoungNeji.NejiBody>() : null;
    foreach (var f in foes)
        Console.WriteLine("  " + (f ? f.name + " health " + f.healthComponent.health.ToString("F0") + "/" + f.healthComponent.fullHealth.ToString("F0") + " points " + (neji && neji.points.TryGetValue(f.healthComponent, out var e) && e.expires > Time.time ? e.count : 0) : "(destroyed)"));
}

static string State(CharacterBody b, string machine) => b ? b.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == machine)?.state?.GetType().Name ?? "-" : "-";
