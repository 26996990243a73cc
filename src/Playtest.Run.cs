/*
 * Runs an automated in-game test session when a marker file sits in the asset folder. Init hooks
 * the player controller's Update and FixedUpdate so that a Probe on the player body can feed
 * scripted input, and it queues Run once the game has loaded. Run signs in a profile that cannot
 * save, hosts a one-player lobby, picks the character, starts a run and clears the stage. It then
 * hands off to one scenario chosen by further marker files, or plays the default fixture on a
 * floating floor, recording frame sequences and logging results under the current phase. Reset and
 * Record depend on the static b, d, home and weapon that Run sets, so they must only run after
 * that setup.
 */
using BepInEx; using EntityStates; using KinematicCharacterController; using R2API;
using RoR2; using RoR2.CharacterAI; using RoR2.Projectile; using UnityEngine.Networking;
using System.Collections; using System.Collections.Generic; using System.IO; using UnityEngine; using System.Linq; using System.Reflection;
namespace YoungNeji {
public static partial class Playtest {
    public static void Init() {
        // Without this marker nothing is hooked, so normal play runs none of the code below.
        if (!File.Exists(Path.Combine(Visual.Assets, "RUN_TEST"))) return;
        // Both hooks call the original controller logic first, so whatever the Probe applies lands
        // after the controller's own processing for that frame.
        On.RoR2.PlayerCharacterMasterController.Update += (orig, self) => { orig(self); Drive(self, false); };
        // The bool tells Apply whether it is called from the variable-rate update or the
        // fixed-rate physics update.
        On.RoR2.PlayerCharacterMasterController.FixedUpdate += (orig, self) => { orig(self); Drive(self, true); };
        // Run starts only after loading finishes, as a coroutine on the plugin instance, so all of
        // its waits run on that object.
        RoR2Application.onLoad += () => Plugin.instance.StartCoroutine(Run());
        // Only damage dealt by the tested body is logged, tagged with the current phase so each
        // entry can be matched to the scenario that caused it.
        Combat.OnDamage += (kind, owner, h, amount) => { if (owner == b) Log(phase + " damage=" + kind + " victim=" + h.name + " amount=" + amount + " distance=" + Vector3.Distance(b.corePosition, h.body.corePosition)); };
    }
    /// <summary>
    /// Drive does nothing until a Probe is attached, which Run does only after placing the
    /// character on the test floor, so menu and loading frames get no injected input.
    /// </summary>
    static void Drive(PlayerCharacterMasterController pc, bool fixedInput) { var body = pc.master.GetBody(); if (!body) return; var p = body.GetComponent<Probe>(); if (p) p.Apply(fixedInput); }
    /// <summary>
    /// Places a body so that its foot position, not its transform origin, lands on pos, and clears
    /// motor velocity so no momentum carries into the next step; a Pin on the body gets the same
    /// point.
    /// </summary>
    public static void SetFoot(CharacterBody cb, Vector3 pos) {
        // The foot-to-transform offset is added back: with the transform 1 unit above the foot,
        // pos (0,0,0) gives target (0,1,0).
        var target = pos + cb.transform.position - cb.footPosition;
        // Motor-driven bodies go through the kinematic motor's SetPosition, because the motor
        // tracks its own position and would override a plain transform write.
        if (cb.characterMotor) { cb.characterMotor.Motor.SetPosition(target); cb.characterMotor.velocity = Vector3.zero; }
        else cb.transform.position = target;
        var pin = cb.GetComponent<Pin>(); if (pin) pin.point = target;
    }
    static IEnumerator Run() {
        yield return new WaitForSeconds(12f);
        Directory.CreateDirectory(Root);
        // With no signed-in user the host has no local user, so a default profile is loaded by
        // reflection and copied.
        if (!LocalUserManager.isAnyUserSignedIn) {
            // Direct menu boot has no profile; fixture only.
            typeof(UserProfile).GetMethod("LoadDefaultProfile", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
            var profile = (UserProfile)typeof(UserProfile).GetField("defaultProfile", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).GetValue(null);
            // The copy comes from a non-public constructor that takes the default profile, and it
            // is marked unsavable before it becomes the main user.
            var temp = (UserProfile)System.Activator.CreateInstance(typeof(UserProfile), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { profile }, null);
            temp.canSave = false; temp.name = "Young Neji isolated test";
            LocalUserManager.AddMainUser(temp);
        }
        // Every local profile, including a real signed-in one, is set not to save, so test runs
        // leave no progress behind.
        foreach (var it in LocalUserManager.readOnlyLocalUsersList) it.userProfile.canSave = false;
        // The retry marker or PhaseA pins the run's starting scene, so those runs always begin on
        // the same map.
        if (File.Exists(Path.Combine(Visual.Assets, "IMPROVEMENT_RETRY")) || PhaseA) RoR2.Run.cvRunSceneOverride.SetString("golemplains");
        Console.instance.SubmitCmd(null, "host 1");
        // Polls once a second for up to 60 seconds for the lobby controller and fails the run if
        // it never appears.
        for (int i = 0; i < 60 && !PreGameController.instance; i++) yield return new WaitForSeconds(1f);
        if (!PreGameController.instance) { Log("FAIL lobby"); yield break; }
        foreach (var user in Object.FindObjectsOfType<NetworkUser>()) if (user.isLocalPlayer) user.SetBodyPreference(BodyCatalog.FindBodyIndex("HenryYoungNejiBody"));
        yield return new WaitForSeconds(1f); ScreenCapture.CaptureScreenshot(Path.Combine(Root, "Selection.png"));
        // Selection-screen checks run before the run starts, each under its own marker; RC_UI_ONLY
        // runs only these and quits on the next line.
        if (File.Exists(Path.Combine(Visual.Assets, "RC_CHECK")) || File.Exists(Path.Combine(Visual.Assets, "FINISH02")) || File.Exists(Path.Combine(Visual.Assets, "CHECK03"))) yield return Selection02();
        if (File.Exists(Path.Combine(Visual.Assets, "RECHECK03"))) yield return SelectionGround03();
        if (File.Exists(Path.Combine(Visual.Assets, "RC02_RECHECK")) || File.Exists(Path.Combine(Visual.Assets, "RC_RECHECK")) || File.Exists(Path.Combine(Visual.Assets, "RC_UI_ONLY"))) yield return SelectionRC();
        if (File.Exists(Path.Combine(Visual.Assets, "RC_UI_ONLY"))) { Log("RC_UI_DONE"); Application.Quit(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "IMPROVEMENT_CHECK"))) yield return ImprovementSelection();

        PreGameController.instance.StartRun();
        // Waits up to 60 seconds for both the run and the scene info, then eight more; a timeout
        // falls through to the body check below.
        for (int i = 0; i < 60 && (!RoR2.Run.instance || !SceneInfo.instance); i++) yield return new WaitForSeconds(1f);
        yield return new WaitForSeconds(8f);
        var nu = Object.FindObjectsOfType<NetworkUser>().FirstOrDefault(x => x.isLocalPlayer);
        b = nu && nu.master ? nu.master.GetBody() : null;
        if (!b) { Log("FAIL no player"); yield break; }
        // A body spawned in a seat is ejected and given three seconds before anything is measured.
        var seat = Object.FindObjectsOfType<VehicleSeat>().FirstOrDefault(x => x.currentPassengerBody == b); if (seat) { seat.EjectPassenger(); yield return new WaitForSeconds(3f); }
        v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
        // Capsule shape and baseline stats are logged once, so later travel and damage numbers can
        // be compared with the starting conditions.
        Log("CAPSULE center=" + b.characterMotor.Motor.Capsule.center + " height=" + b.characterMotor.Motor.Capsule.height + " radius=" + b.characterMotor.Motor.Capsule.radius + " footOffset=" + (b.footPosition - b.transform.position)
            + " BASELINE difficulty=" + RoR2.Run.instance.selectedDifficulty + " level=" + b.level + " damage=" + b.damage + " speed=" + b.moveSpeed + " jumpCount=" + b.maxJumpCount + " inventory=" + b.inventory.GetTotalItemCountOfTier(ItemTier.Tier1));

        // Directors are stopped, every non-player body is destroyed on the server, and map-zone
        // colliders are turned off so the zones do not act on bodies placed far from the map.
        foreach (var dir in Object.FindObjectsOfType<CombatDirector>()) dir.enabled = false;
        foreach (var other in CharacterBody.readOnlyInstancesList.ToArray()) if (other != b && other.teamComponent.teamIndex != TeamIndex.Player) NetworkServer.Destroy(other.gameObject);
        foreach (var zone in Object.FindObjectsOfType<MapZone>()) foreach (var c in zone.GetComponents<Collider>()) c.enabled = false;
        if (PhaseA) { yield return PhaseAFixture(); yield break; }
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube); floor.name = "Temporary Neji fixture"; floor.layer = LayerIndex.world.intVal;
        // A 140 by 140 cube 300 units above the spawn gives a flat floor clear of terrain, on the
        // world layer so the motor treats it as ground.
        floor.transform.position = b.footPosition + Vector3.up * 300f; floor.transform.localScale = new Vector3(140f, 1f, 140f); floor.GetComponent<Renderer>().material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")); floor.GetComponent<Renderer>().material.color = new Color(0.26f, 0.31f, 0.35f);
        // The cube is 1 unit thick and centred on its position, so its top is 0.5 above centre and
        // the foot starts 0.1 above the surface.
        SetFoot(b, floor.transform.position + Vector3.up * 0.6f); yield return new WaitForSeconds(1f);
        // home is the spot every Reset returns to; the Probe added here is what Drive reads each
        // frame.
        home = b.footPosition; d = b.gameObject.AddComponent<Probe>(); d.body = b;
        // First throws if the body has no state machine named Weapon; scenarios push skill states
        // straight into it.
        weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
        // Zero crit keeps damage numbers repeatable and 100000 health keeps the character alive;
        // health is refilled because RecalculateStats only raises the maximum.
        b.baseCrit = 0f; b.baseMaxHealth = 100000f; b.RecalculateStats(); b.healthComponent.health = b.maxHealth;
        // Only the first matching marker in this order runs, and each scenario ends Run itself;
        // with none present the default fixture below runs.
        if (File.Exists(Path.Combine(Visual.Assets, "ROTATION_ART"))) { yield return RotationArtPreview(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "IMPROVEMENT_RETRY"))) { yield return ImprovementRetry(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "IMPROVEMENT_CHECK"))) { yield return ImprovementChecks(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "IMPROVEMENT_PREVIEW"))) { yield return ImprovementPreview(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "DELIVERY053"))) { yield return Delivery053(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "AUDIO_STAGE053"))) { yield return AudioStage053(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RELIABILITY053"))) { yield return Reliability053(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "INVESTIGATE053"))) { yield return Investigation053(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "CLEANUP_SMOKE"))) { yield return ReliabilityCleanup(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RELIABILITY_FINAL"))) { yield return ReliabilityFinal(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RELIABILITY_SUITE"))) { yield return ReliabilitySuite(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RELIABILITY_CHECK"))) { yield return ReliabilityCheck(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RC02_PEST"))) { yield return PestRecheckRC02(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RC02_RECHECK"))) { yield return CorrectionRecheckRC02(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RC02_CHECK"))) { yield return CorrectionRC02(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RC_RECHECK"))) { yield return RecheckRC(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RC_CHECK"))) { yield return ReleaseCheckRC(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "VICTORY041"))) { yield return Victory041(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "PHYSICAL04"))) { yield return Physical04(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "FINAL04"))) { yield return Final04(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RECHECK04"))) { yield return Recheck04(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "CHECK04"))) { yield return Check04(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "AUDIOFINAL03"))) { yield return AudioFinal03(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "FINISH03"))) { yield return Finish03(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "RECHECK03"))) { yield return Recheck03(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "CHECK03"))) { yield return Check03(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "PRE03"))) { yield return Pre03(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "SMOKE02"))) { yield return Smoke02(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "FINISH02"))) { yield return Finish02(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "VISUAL02"))) { yield return VisualCheck02(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "CANDIDATE02"))) { yield return Candidate02(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "DEFENSE02"))) { yield return Defense02(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "INPUT"))) { yield return Inputs(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "EDGE"))) { yield return Edge(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "FINAL"))) { yield return Final(); yield break; }
        if (File.Exists(Path.Combine(Visual.Assets, "ADVANCED"))) { yield return Advanced(); yield break; }
        phase = "locomotion";
        yield return Record("Idle", 1.2f, true);
        // Each input setting carries into the next recording, so Sprint-Side still moves forward
        // with sprint added.
        d.move = Vector3.forward; yield return Record("Run-Side", 2.8f, true);
        d.sprint = true; yield return Record("Sprint-Side", 2.8f, true);
        d.move = Vector3.left; d.sprint = false; yield return Record("Strafe", 1.5f, true);
        // Each jump is a 0.08-second press followed by a release, so the second press arrives as a
        // separate input.
        Reset(); yield return new WaitForSeconds(0.3f); d.jump = true; yield return new WaitForSeconds(0.08f); d.jump = false;
        yield return Record("Jump", 0.5f, true); d.jump = true; yield return new WaitForSeconds(0.08f); d.jump = false;
        yield return Record("ExtraJump-Fall-Land", 2.8f, true);

        Reset(); yield return new WaitForSeconds(0.4f);
        // The target is pinned with its AI off and given 10000 health, so it stands still and
        // survives the primary tests.
        var target = Spawn("BeetleMaster", home + Vector3.forward * 1.8f, 10000f, true);
        yield return new WaitForSeconds(2f);
        foreach (float at in new[] { 1f, 2f }) {
            Reset(); SetFoot(target, home + Vector3.forward * 1.8f); b.baseAttackSpeed = at; b.RecalculateStats();
            phase = "primary-" + at; d.attack = true; d.stopAt = 4;
            // Recording length is 2.1 / at + 0.3: 2.4 seconds at attack speed 1 and 1.35 seconds
            // at attack speed 2.
            yield return Record("Primary-" + at, 2.1f / at + 0.3f);
            d.attack = false; yield return new WaitForSeconds(0.4f);
            // Reads the point count the body holds on the target; a target with no entry logs 0.
            Log(phase + " stacks=" + (b.GetComponent<NejiBody>().points.TryGetValue(target.healthComponent, out var en) ? en.count : 0));
        }
        b.baseAttackSpeed = 1f; b.RecalculateStats();
        // Starting 1.5 units above home makes the primary run in the air.
        phase = "air-primary"; Reset(); SetFoot(b, home + Vector3.up * 1.5f); d.attack = true;
        yield return Record("Air-Primary", 2.1f, true); d.attack = false; yield return new WaitForSeconds(0.4f);
        SetFoot(target, home + Vector3.forward * 20f);

        phase = "sub-open"; Reset(); d.move = Vector3.forward; weapon.SetNextState(new Substitution());
        yield return Record("Substitution-Open", 0.5f); Log("sub-open travel=" + Vector3.Distance(home, b.footPosition));
        // An 8-wide, 5-tall wall 3 units ahead; SyncTransforms makes physics see it before
        // Substitution moves the body.
        Reset(); var wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal; wall.transform.position = home + new Vector3(0, 2f, 3f); wall.transform.localScale = new Vector3(8f, 5f, 0.4f); Physics.SyncTransforms();
        d.move = Vector3.forward; phase = "sub-wall"; weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(0.2f); Log("sub-wall foot=" + (b.footPosition - home)); Object.Destroy(wall);
        // With no move input, the logged offset shows where Substitution goes on its own.
        Reset(); phase = "sub-back"; weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(0.2f); Log("sub-back foot=" + (b.footPosition - home));
        Reset(); SetFoot(b, home + Vector3.up * 6f); d.move = Vector3.forward; d.aim = new Vector3(0f, 0.5f, 1f).normalized; phase = "sub-air";
        // Jump count is read before and after, to show whether the airborne Substitution changes
        // the remaining air jumps.
        var jumps = b.characterMotor.jumpCount; weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(0.2f);
        Log("sub-air delta=" + (b.footPosition - home) + " jumpsBefore=" + jumps + " after=" + b.characterMotor.jumpCount);
        Reset(); yield return new WaitForSeconds(0.5f);

        phase = "rotation"; d.secondary = true; yield return new WaitForSeconds(0.3f);
        // While secondary is held, a bullet from 6 units ahead is fired back at the body, followed
        // by fall-type damage and a fireball, and each health loss is logged.
        var h = b.healthComponent.health; new BulletAttack { owner = target.gameObject, origin = b.corePosition + Vector3.forward * 6f, aimVector = Vector3.back, maxDistance = 10f, damage = 10f, procCoefficient = 0f, radius = 0.2f, smartCollision = true }.Fire();
        Log("rotation-bullet loss=" + (h - b.healthComponent.health)); h = b.healthComponent.health;
        b.healthComponent.TakeDamage(new DamageInfo { attacker = target.gameObject, damage = 10f, position = b.corePosition, procCoefficient = 0f, damageType = DamageType.FallDamage });
        Log("rotation-fall loss=" + (h - b.healthComponent.health));
        var proj = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/LemurianFireball");
        // The fireball is fired only if its prefab loads.
        if (proj) ProjectileManager.instance.FireProjectile(proj, b.corePosition + Vector3.forward * 5f, Quaternion.LookRotation(Vector3.back), target.gameObject, 10f, 0f, false, DamageColorIndex.Default);
        yield return Record("Rotation", 1.2f); d.secondary = false; yield return new WaitForSeconds(0.2f);
        // Read 0.2 seconds after release, to show whether rotation ends with the input.
        Log("rotation-release active=" + b.GetComponent<NejiBody>().rotating);

        Reset(); SetFoot(target, home + Vector3.forward * 6f); yield return new WaitForSeconds(0.3f);
        // Points are cleared so the single-target expectation b.damage * 24 applies; damage 12
        // expects 288.
        phase = "palms-single"; b.GetComponent<NejiBody>().points.Clear();
        float before = target.healthComponent.health; weapon.SetNextState(new SixtyFourPalms());
        yield return Record("64Palms-Single", 3.1f); Log("palms-single total=" + (before - target.healthComponent.health) + " expected=" + (b.damage * 24f) + " protection=" + b.GetComponent<NejiBody>().barrage);

        Reset(); SetFoot(target, home + Vector3.forward * 6f);
        for (int i = 0; i < 8; i++) b.GetComponent<NejiBody>().AddPoint(target.healthComponent);
        // Eight points are added and attack speed doubled; the expectation is scaled by 1.4, so
        // damage 12 expects 12 * 24 * 1.4 = 403.2.
        before = target.healthComponent.health; phase = "palms-points-fast"; b.baseAttackSpeed = 2f; b.RecalculateStats(); weapon.SetNextState(new SixtyFourPalms());
        yield return new WaitForSeconds(2.3f); Log("palms-points-fast total=" + (before - target.healthComponent.health) + " expected=" + (b.damage * 24f * 1.4f) + " remainingPoints=" + b.GetComponent<NejiBody>().points.Count);
        b.baseAttackSpeed = 1f; b.RecalculateStats();

        // The first target is left at 8 health so the barrage kills it early; the second target's
        // damage and firstAlive show whether the remaining hits move on.
        Reset(); SetFoot(target, home + new Vector3(-3f, 0f, 5f)); target.healthComponent.health = 8f;
        var second = Spawn("BeetleMaster", home + new Vector3(3f, 0f, 5f), 10000f, true); yield return new WaitForSeconds(2f);
        phase = "palms-redirect"; before = second.healthComponent.health; weapon.SetNextState(new SixtyFourPalms());
        yield return Record("64Palms-Redirect", 3.1f); Log("redirect secondDamage=" + (before - second.healthComponent.health) + " firstAlive=" + target.healthComponent.alive);

        Reset(); SetFoot(second, home + Vector3.forward * 8f); phase = "palms-cancel"; weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(0.5f);
        // Substitution is pushed 0.5 seconds into the barrage, and the log shows what barrage and
        // protection state remain after the cancel.
        weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(0.25f);
        Log("cancel barrage=" + b.GetComponent<NejiBody>().barrage + " protected=" + (Time.time < b.GetComponent<NejiBody>().protectionUntil));
        Reset(); SetFoot(second, home + Vector3.forward * 40f); yield return new WaitForSeconds(0.3f);
        // With the only target 40 units away, this logs whether the special can still start.
        Log("no-target canExecute=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special));
        // Both voice sends play with skin 0 and then with skin 1, spaced by 4 and 2 seconds.
        phase = "voice-en"; b.skinIndex = 0; NejiAudio.Send(b, 0); yield return new WaitForSeconds(4f); NejiAudio.Send(b, 1); yield return new WaitForSeconds(2f);
        phase = "voice-jp"; b.skinIndex = 1; NejiAudio.Send(b, 0); yield return new WaitForSeconds(4f); NejiAudio.Send(b, 1); yield return new WaitForSeconds(2f);

        // Health 0 skips the override and pin is false, so this enemy keeps its AI and default
        // health.
        phase = "normal-enemy"; Reset(); Spawn("LemurianMaster", home + Vector3.forward * 1.8f, 0f, false); yield return new WaitForSeconds(2f);
        d.attack = true; d.stopAt = 99; yield return Record("Normal-Enemy", 4f); d.attack = false;
        // A DONE file holding a UTC time stamp marks completion before the game quits.
        Log("DONE first fixture"); Object.Destroy(d); File.WriteAllText(Path.Combine(Root, "DONE"), System.DateTime.UtcNow.ToString("O")); Application.Quit();
    }
    /// <summary>
    /// Clears every input, restores forward aim and stopAt 4, returns the body to home and drops
    /// the weapon machine to its main state, so each scenario starts from the same pose.
    /// </summary>
    static void Reset() { d.move = Vector3.zero; d.sprint = d.attack = d.secondary = d.jump = d.utility = d.special = false; d.aim = Vector3.forward; d.stopAt = 4; SetFoot(b, home); weapon.SetNextStateToMain(); }
    static CharacterBody Spawn(string name, Vector3 p, float health, bool pin = true) {
        // Summons the named master on the monster team regardless of team size limits.
        var m = new MasterSummon { masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + name), position = p, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform();
        var cb = m.GetBody();
        // A pinned spawn loses all BaseAI components and gets a Pin.
        if (pin) { foreach (var ai in m.GetComponents<BaseAI>()) ai.enabled = false; cb.gameObject.AddComponent<Pin>(); }
        // A positive health gives a fixed maximum with no regen, so damage can be read as a plain
        // health difference.
        if (health > 0) { cb.baseMaxHealth = health; cb.baseRegen = 0f; cb.RecalculateStats(); cb.healthComponent.health = cb.maxHealth; }
        // SetFoot runs last, putting the foot exactly at p and storing that spot in any Pin.
        SetFoot(cb, p); return cb;
    }
    /// <summary>
    /// Each loop captures one frame at end of frame and then waits 0.06 seconds, so a 1.2-second
    /// recording yields at most about 20 frames.
    /// </summary>
    static IEnumerator Record(string name, float duration, bool side = false) {
        var folder = Path.Combine(Root, name); Directory.CreateDirectory(folder);
        var start = Time.time; int f = 0;
        var timing = new List<string> { "frame,time,clip,grounded,jumps" };
        // f is incremented inside the file name, so the CSV row uses f - 1 to match the
        // zero-padded image index.
        while (Time.time - start < duration) { yield return new WaitForEndOfFrame(); Capture(Path.Combine(folder, (f++).ToString("D4") + ".png"), side); timing.Add((f - 1) + "," + (Time.time - start) + "," + v.current + "," + b.characterMotor.isGrounded + "," + b.characterMotor.jumpCount); yield return new WaitForSeconds(0.06f); }
        // timing.csv is written even when no frame was captured, with only the header row.
        File.WriteAllLines(Path.Combine(folder, "timing.csv"), timing); Log("capture=" + name + " frames=" + f);
    }
}
}
