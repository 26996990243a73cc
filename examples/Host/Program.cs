// The host's part, and no more: BepInEx loads the plug-in from its DLL, the game loads the content packs, then
// a round plays as the command line sets it. Usage:
//   Host [--config DIR] [--skin N] [--monster NAME@x,y,z]... [--wall x,y,z@width,height,depth]... [STEP SECONDS]...
// --skin N: the signed-in profile saved skin N for the survivor.
// A STEP joins with '+' any of: forward back left right jump sprint primary secondary utility special, and
// bullet, projectile or lethal (the first living monster fires a bullet, a fireball or a lethal bullet at the
// player 0.1 s into the step); any other word (wait) presses nothing. With no STEP the host stays at the main
// menu for the plug-in's harness (the marker file Assets/RUN_TEST) until the plug-in quits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using R2API.Networking;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using Console = System.Console;

var steps = new List<(string keys, float seconds)>();
var monsters = new List<(string name, Vector3 at)>();
var walls = new List<(Vector3 at, Vector3 size)>();
uint skin = 0;
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");
static Vector3 V(string s) { var f = s.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); return new Vector3(f[0], f[1], f[2]); }
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--config") Paths.ConfigPath = args[++i];
    else if (args[i] == "--skin") skin = uint.Parse(args[++i]);
    else if (args[i] == "--monster") { var p = args[++i].Split('@'); monsters.Add((p[0], V(p[1]))); }
    else if (args[i] == "--wall") { var p = args[++i].Split('@'); walls.Add((V(p[0]), V(p[1]))); }
    else steps.Add((args[i], float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture)));
}

Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "YoungNeji.dll"));
Console.WriteLine("config: " + Path.Combine(Paths.ConfigPath, YoungNeji.Plugin.Id + ".cfg"));
ContentManager.LoadContent();
// Without round steps: frames until the plug-in quits the application, for at most an hour of game time.
if (steps.Count == 0)
{
    for (int frame = 0; frame < 60 * 3600 && !Application.quitRequested; frame++) EngineLoop.Step();
    Console.WriteLine(Application.quitRequested ? "quit at " + Time.time.ToString("F1") + "s" : "no quit within an hour");
    return;
}
var survivor = SurvivorCatalog.orderedSurvivorDefs.First(s => s.cachedName == "YoungNeji");
var prefab = survivor.bodyPrefab.GetComponent<CharacterBody>();
Console.WriteLine("survivor: " + Language.GetString(survivor.displayNameToken) + " (" + prefab.name + ") - " + Language.GetString(prefab.subtitleNameToken));
foreach (var slot in survivor.bodyPrefab.GetComponents<GenericSkill>())
    foreach (var v in slot.skillFamily.variants)
        Console.WriteLine("  skill " + (slot.skillName ?? "") + ": " + Language.GetString(v.skillDef.skillNameToken) + " [" + v.skillDef.skillNameToken + "] -> " + v.skillDef.activationState.stateType?.Name + ", cooldown " + v.skillDef.baseRechargeInterval);

// Character select: a profile signs in (a new profile file each run, as nothing is saved), the loadout panel
// shows the survivor's rows, then the player picks the survivor and its display model appears.
var bodyIndex = BodyCatalog.FindBodyIndex(survivor.bodyPrefab);
var profile = new UserProfile { name = "Host", fileName = Path.GetRandomFileName() };
profile.loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, skin);
LocalUserManager.AddMainUser(profile);
RoR2.Console.instance.SubmitCmd(null, "host 1");
var user = NetworkUser.readOnlyInstancesList[0];
var panel = new GameObject("LoadoutPanel").AddComponent<RoR2.UI.LoadoutPanelController>();
panel.currentDisplayData = new RoR2.UI.LoadoutPanelController.DisplayData { bodyIndex = bodyIndex };
panel.Rebuild();
Console.WriteLine("select: saved skin " + skin + " -> skin " + profile.loadout.bodyLoadoutManager.GetSkinIndex(bodyIndex) + ", voice " + YoungNeji.VoiceLoadout.Get(profile.loadout, bodyIndex));
foreach (var row in panel.rows) Console.WriteLine("  row " + row.title.text + ": " + string.Join(", ", row.choiceTokens.Select(Language.GetString)));
int selectPosted = AkSoundEngine.Posted.Count;
user.SetBodyPreference(bodyIndex);
var shown = UnityEngine.Object.Instantiate(survivor.displayPrefab);
EngineLoop.Run(.5f);
Console.WriteLine("  picked: display clip " + shown.GetComponentInChildren<YoungNeji.Visual>().current + ", sounds " + Sounds(selectPosted));
UnityEngine.Object.Destroy(shown);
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
    int posted = AkSoundEngine.Posted.Count, sent = NetworkingAPI.Delivered.Count;
    var live = Effects(); var fx = new List<string>(); var clips = new List<string>();
    var visual = body ? body.modelLocator.modelTransform.GetComponentInChildren<YoungNeji.Visual>() : null;
    var shooter = foes.FirstOrDefault(f => f && f.healthComponent.alive);
    if (shooter && body && (k.Contains("bullet") || k.Contains("projectile") || k.Contains("lethal")))
    {
        EngineLoop.Run(.1f);
        Vector3 aim = (body.corePosition - shooter.corePosition).normalized;
        if (!k.Contains("projectile")) new BulletAttack { owner = shooter.gameObject, weapon = shooter.gameObject, origin = shooter.corePosition, aimVector = aim, damage = k.Contains("lethal") ? 1e6f : 10f }.Fire();
        else ProjectileManager.instance.FireProjectile(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball"), shooter.corePosition, Quaternion.LookRotation(aim), shooter.gameObject, 10f, 0f, false);
    }
    // Frame by frame, to list the clips the model plays and the mod's effect objects that become active.
    for (float end = Time.time + seconds - 1E-4f; Time.time < end; )
    {
        GUI.drawn.Clear(); EngineLoop.Step();
        var now = Effects(); fx.AddRange(now.Except(live).Select(g => g.name)); live = now;
        if (visual) clips.Add(visual.current);
    }
    var motion = body ? body.GetComponent<YoungNeji.NejiRemoteMotion>() : null;
    Console.WriteLine("after " + keys + " " + seconds + "s: body " + (body ? body.footPosition.ToString() + " health " + body.healthComponent.health.ToString("F0") + " velocity " + motion.Velocity + " jumps " + motion.Jumps : "gone")
        + " | Body=" + State(body, "Body") + " Weapon=" + State(body, "Weapon"));
    var neji = body ? body.GetComponent<YoungNeji.NejiBody>() : null;
    foreach (var f in foes)
        Console.WriteLine("  " + (f ? f.name + " health " + f.healthComponent.health.ToString("F0") + "/" + f.healthComponent.fullHealth.ToString("F0") + " points " + (neji && neji.points.TryGetValue(f.healthComponent, out var e) && e.expires > Time.time ? e.count : 0) : "(destroyed)"));
    Console.WriteLine("  clips: " + string.Join(", ", clips.Distinct()));
    Console.WriteLine("  sounds: " + Sounds(posted));
    Console.WriteLine("  messages: " + Counted(NetworkingAPI.Delivered.Skip(sent).Select(m => m.GetType().Name)));
    Console.WriteLine("  effects: " + Counted(fx));
    Console.WriteLine("  drawn (last frame): " + Counted(GUI.drawn.Select(d => (d.text != null ? "label \"" + d.text + "\"" : "texture " + d.rect.width + "x" + d.rect.height) + " alpha " + d.color.a.ToString("F2"))));
}

static string Counted(IEnumerable<string> names) => string.Join(", ", names.GroupBy(n => n).Select(g => g.Key + " x" + g.Count()));
static string Sounds(int from) => Counted(AkSoundEngine.Posted.Skip(from).Select(e => e.name));
// The active objects outside any body that carry one of the mod's components and something to render.
static HashSet<GameObject> Effects() => UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()
    .Where(m => m.GetType().Namespace == "YoungNeji" && !m.GetComponentInParent<CharacterBody>() && m.GetComponentInChildren<Renderer>(true)).Select(m => m.gameObject).ToHashSet();
static string State(CharacterBody b, string machine) => b ? b.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == machine)?.state?.GetType().Name ?? "-" : "-";
