/*
 * Drives an automated in-game playtest as a coroutine. It prepares a local profile that is never
 * saved, hosts a lobby, picks the HenryYoungNejiBody survivor and takes a screenshot. It then
 * starts a run and builds an isolated platform high above the stage, with spawning disabled and
 * non-player bodies removed. Marker files in Visual.Assets pick which scenario runs: the first
 * marker found runs its routine and ends the coroutine. With no marker, a default fixture steps
 * through movement, primary, Substitution, rotation, Sixty-Four Palms, voice lines and a normal
 * enemy. Results go to Log, and a DONE file is written before the application quits.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    public static partial class Playtest
    {
        public static IEnumerator Run()
        {
            // The fixed 12-second delay gives the game time to finish starting up before any
            // profile or lobby work begins.
            yield return new WaitForSeconds(12f);
            // CreateDirectory does nothing if Root already exists, so repeated runs can write into
            // the same output folder.
            Directory.CreateDirectory(Root);
            // When no user is signed in, a user is built by reflection. It invokes the non-public
            // static LoadDefaultProfile, reads the defaultProfile field, and calls UserProfile's
            // constructor that takes that profile as its argument.
            if (!LocalUserManager.isAnyUserSignedIn)
            {
                typeof(UserProfile).GetMethod("LoadDefaultProfile",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                UserProfile source = (UserProfile)typeof(UserProfile).GetField("defaultProfile",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                UserProfile copy = (UserProfile)Activator.CreateInstance(typeof(UserProfile),
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { source }, null);
                // Turning off canSave means nothing done during the test is written back to the
                // profile on disk.
                copy.canSave = false;
                copy.name = "Young Neji isolated test";
                LocalUserManager.AddMainUser(copy);
            }
            // This also covers users who were already signed in, so an existing player profile is
            // not saved either.
            foreach (LocalUser owner in LocalUserManager.readOnlyLocalUsersList) owner.userProfile.canSave = false;
            RoR2.Console.instance.SubmitCmd(null, "host 1");
            // The loop polls once per second for at most 60 seconds until the lobby controller
            // exists. The next line handles a timeout.
            for (int i = 0; i < 60 && !PreGameController.instance; i++) yield return new WaitForSeconds(1f);
            if (!PreGameController.instance) { Log("FAIL lobby"); yield break; }
            // Only local-player NetworkUsers get the body preference. The selection is by body
            // name, so this depends on the mod's body being registered under that exact name.
            foreach (NetworkUser user in UnityEngine.Object.FindObjectsOfType<NetworkUser>())
                if (user.isLocalPlayer) user.SetBodyPreference(BodyCatalog.FindBodyIndex("HenryYoungNejiBody"));
            // The one-second pause lets the selection show on screen before the screenshot.
            yield return new WaitForSeconds(1f);
            ScreenCapture.CaptureScreenshot(Path.Combine(Root, "Selection.png"));
            // These selection checks do not exclude each other, so several selection routines can
            // run one after another. For example, RC02_RECHECK triggers SelectionRC here and
            // CorrectionRecheckRC02 later.
            if (File.Exists(Path.Combine(Visual.Assets, "RC_CHECK")) || File.Exists(Path.Combine(Visual.Assets, "FINISH02")) || File.Exists(Path.Combine(Visual.Assets, "CHECK03"))) yield return Selection02();
            if (File.Exists(Path.Combine(Visual.Assets, "RECHECK03"))) yield return SelectionGround03();
            if (File.Exists(Path.Combine(Visual.Assets, "RC02_RECHECK")) || File.Exists(Path.Combine(Visual.Assets, "RC_RECHECK")) || File.Exists(Path.Combine(Visual.Assets, "RC_UI_ONLY"))) yield return SelectionRC();
            // RC_UI_ONLY stops after the lobby checks and never starts a run.
            if (File.Exists(Path.Combine(Visual.Assets, "RC_UI_ONLY"))) { Log("RC_UI_DONE"); Application.Quit(); yield break; }
            PreGameController.instance.StartRun();
            // This wait does not fail on timeout. Control moves on after 60 seconds either way,
            // followed by a fixed 8-second settle.
            for (int i = 0; i < 60 && (!RoR2.Run.instance || !SceneInfo.instance); i++) yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(8f);
            NetworkUser localUser = UnityEngine.Object.FindObjectsOfType<NetworkUser>().FirstOrDefault(x => x.isLocalPlayer);
            // b is null when there is no local NetworkUser or it has no master. The next line
            // stops the test in that case.
            b = localUser && localUser.master ? localUser.master.GetBody() : null;
            if (!b) { Log("FAIL no player"); yield break; }
            // If the player body is still a passenger in a VehicleSeat at this point, it is
            // ejected, and the test waits 3 seconds before positions are measured.
            VehicleSeat seat = UnityEngine.Object.FindObjectsOfType<VehicleSeat>().FirstOrDefault(x => x.currentPassengerBody == b);
            if (seat)
            {
                seat.EjectPassenger();
                yield return new WaitForSeconds(3f);
            }
            v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            Log("CAPSULE center=" + b.characterMotor.Motor.Capsule.center + " height=" + b.characterMotor.Motor.Capsule.height +
                " radius=" + b.characterMotor.Motor.Capsule.radius + " footOffset=" + (b.footPosition - b.transform.position) +
                " BASELINE difficulty=" + RoR2.Run.instance.selectedDifficulty + " level=" + b.level + " damage=" + b.damage +
                " speed=" + b.moveSpeed + " jumpCount=" + b.maxJumpCount + " inventory=" + b.inventory.GetTotalItemCountOfTier(ItemTier.Tier1));
            // Disabling every CombatDirector stops new spawns, so only enemies spawned by the test
            // appear afterward.
            foreach (CombatDirector director in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) director.enabled = false;
            // The loop runs over an array copy so it does not walk the live instance list while
            // destroying bodies from it.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
                if (body != b && body.teamComponent.teamIndex != TeamIndex.Player) NetworkServer.Destroy(body.gameObject);
            // Only the colliders on MapZone objects are disabled. This keeps the zones from
            // reacting to the body on the raised platform.
            foreach (MapZone zone in UnityEngine.Object.FindObjectsOfType<MapZone>())
                foreach (Collider collider in zone.GetComponents<Collider>()) collider.enabled = false;
            // The cube is centred 300 units above the current foot position and measures 140 by 1
            // by 140. Its top surface sits 0.5 above its centre.
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Temporary Neji fixture";
            // It is put on the world layer so the character motor stands on it like terrain.
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = b.footPosition + Vector3.up * 300f;
            floor.transform.localScale = new Vector3(140f, 1f, 140f);
            floor.GetComponent<Renderer>().material = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
            floor.GetComponent<Renderer>().material.color = new Color(.26f, .31f, .35f);
            // Placing the foot 0.6 above the centre puts it 0.1 above the top surface, so the body
            // drops onto the platform instead of starting inside it.
            SetFoot(b, floor.transform.position + Vector3.up * .6f);
            yield return new WaitForSeconds(1f);
            // home is read after a one-second settle. All later positions, targets and
            // displacement logs are measured from this landed point.
            home = b.footPosition;
            d = b.gameObject.AddComponent<Probe>();
            d.body = b;
            // Scenario states are later forced onto the state machine whose customName is
            // "Weapon". First throws if the body has no such machine.
            weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
            // With zero crit, damage totals stay deterministic and can be compared with the
            // expected values logged later.
            b.baseCrit = 0f;
            b.baseMaxHealth = 100000f;
            // RecalculateStats applies the new base values. Current health is then set to the new
            // maximum separately, because raising the maximum does not refill it.
            b.RecalculateStats();
            b.healthComponent.health = b.maxHealth;
            // Checking stops at the first marker that exists, so when several markers are present
            // the one nearest the top wins.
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
            // The default fixture starts here and runs only when no scenario marker matched.
            phase = "locomotion";
            yield return Record("Idle", 1.2f, true);
            d.move = Vector3.forward;
            yield return Record("Run-Side", 2.8f, true);
            d.sprint = true;
            yield return Record("Sprint-Side", 2.8f, true);
            d.move = Vector3.left;
            d.sprint = false;
            yield return Record("Strafe", 1.5f, true);
            Reset();
            yield return new WaitForSeconds(.3f);
            // Each jump is a 0.08-second press pulse. The second pulse comes while still airborne
            // from the first, so it exercises the extra jump.
            d.jump = true;
            yield return new WaitForSeconds(.08f);
            d.jump = false;
            yield return Record("Jump", .5f, true);
            d.jump = true;
            yield return new WaitForSeconds(.08f);
            d.jump = false;
            yield return Record("ExtraJump-Fall-Land", 2.8f, true);
            Reset();
            yield return new WaitForSeconds(.4f);
            // The target is spawned 1.8 units in front of home so the primary attack reaches it.
            CharacterBody target = Spawn("BeetleMaster", home + Vector3.forward * 1.8f, 10000f, true);
            yield return new WaitForSeconds(2f);
            float[] speeds = { 1f, 2f };
            // Each speed runs with the target moved back to the same spot. For example, the
            // recording lasts 2.1/speed + 0.3 seconds: 2.4 s at speed 1 and 1.35 s at speed 2.
            for (int i = 0; i < speeds.Length; i++)
            {
                float speed = speeds[i];
                Reset();
                SetFoot(target, home + Vector3.forward * 1.8f);
                b.baseAttackSpeed = speed;
                b.RecalculateStats();
                phase = "primary-" + speed;
                d.attack = true;
                d.stopAt = 4;
                yield return Record("Primary-" + speed, 2.1f / speed + .3f, false);
                d.attack = false;
                yield return new WaitForSeconds(.4f);
                // The stack count is read from NejiBody.points for the target's HealthComponent. A
                // missing entry logs 0.
                Log(phase + " stacks=" + (b.GetComponent<NejiBody>().points.TryGetValue(target.healthComponent, out var point) ? point.count : 0));
            }
            // Attack speed goes back to 1 so later phases are not affected by the last primary
            // test.
            b.baseAttackSpeed = 1f;
            b.RecalculateStats();
            phase = "air-primary";
            Reset();
            // Starting 1.5 units above home makes the primary fire in the air.
            SetFoot(b, home + Vector3.up * 1.5f);
            d.attack = true;
            yield return Record("Air-Primary", 2.1f, true);
            d.attack = false;
            yield return new WaitForSeconds(.4f);
            // The target is moved 20 units away so the open-ground Substitution is measured away
            // from it.
            SetFoot(target, home + Vector3.forward * 20f);
            phase = "sub-open";
            Reset();
            d.move = Vector3.forward;
            // SetNextState forces the state directly on the Weapon machine. The travel distance is
            // then logged against home.
            weapon.SetNextState(new Substitution());
            yield return Record("Substitution-Open", .5f, false);
            Log("sub-open travel=" + Vector3.Distance(home, b.footPosition));
            Reset();
            // The wall is 8 wide, 5 tall and 0.4 thick, and starts 3 units ahead of home. This
            // lets the dash be checked for stopping at the obstacle.
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = home + new Vector3(0f, 2f, 3f);
            wall.transform.localScale = new Vector3(8f, 5f, .4f);
            // SyncTransforms brings the new wall's collider up to date at once, so physics queries
            // in the same frame see it.
            Physics.SyncTransforms();
            d.move = Vector3.forward;
            phase = "sub-wall";
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.2f);
            Log("sub-wall foot=" + (b.footPosition - home));
            UnityEngine.Object.Destroy(wall);
            Reset();
            phase = "sub-back";
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.2f);
            Log("sub-back foot=" + (b.footPosition - home));
            Reset();
            SetFoot(b, home + Vector3.up * 6f);
            d.move = Vector3.forward;
            d.aim = new Vector3(0f, .5f, 1f).normalized;
            phase = "sub-air";
            // Comparing jumpCount before and after shows how an airborne Substitution affects the
            // jumps already used.
            int jumpsBefore = b.characterMotor.jumpCount;
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.2f);
            Log("sub-air delta=" + (b.footPosition - home) + " jumpsBefore=" + jumpsBefore + " after=" + b.characterMotor.jumpCount);
            Reset();
            yield return new WaitForSeconds(.5f);
            phase = "rotation";
            d.secondary = true;
            // The secondary input is held for 0.3 seconds before health is sampled, so the hits
            // below land while rotation is active.
            yield return new WaitForSeconds(.3f);
            float health = b.healthComponent.health;
            // The bullet starts 6 units ahead and is aimed back at the body with a 10-unit range,
            // so it reaches the body. With a proc coefficient of 0, no item effects trigger, and
            // the logged loss is the bullet alone.
            new BulletAttack
            {
                owner = target.gameObject,
                origin = b.corePosition + Vector3.forward * 6f,
                aimVector = Vector3.back,
                maxDistance = 10f,
                damage = 10f,
                procCoefficient = 0f,
                radius = .2f,
                smartCollision = true
            }.Fire();
            Log("rotation-bullet loss=" + (health - b.healthComponent.health));
            health = b.healthComponent.health;
            // A direct fall-damage hit is logged separately so its loss can be compared with the
            // bullet's under the same rotation.
            b.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = target.gameObject,
                damage = 10f,
                position = b.corePosition,
                procCoefficient = 0f,
                damageType = DamageType.FallDamage
            });
            Log("rotation-fall loss=" + (health - b.healthComponent.health));
            // The projectile is fired only if the prefab loads. It starts 5 units ahead, faces the
            // body and has the target as owner, so it arrives during the Rotation recording.
            GameObject fireball = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/LemurianFireball");
            if (fireball) ProjectileManager.instance.FireProjectile(fireball, b.corePosition + Vector3.forward * 5f,
                Quaternion.LookRotation(Vector3.back), target.gameObject, 10f, 0f, false);
            yield return Record("Rotation", 1.2f, false);
            d.secondary = false;
            yield return new WaitForSeconds(.2f);
            // This logs whether rotating is still set 0.2 seconds after the secondary input is
            // released.
            Log("rotation-release active=" + b.GetComponent<NejiBody>().rotating);
            Reset();
            SetFoot(target, home + Vector3.forward * 6f);
            yield return new WaitForSeconds(.3f);
            phase = "palms-single";
            // Clearing points first means the single-target run starts with no stacks. Its total
            // is logged next to 24 times the body's damage.
            b.GetComponent<NejiBody>().points.Clear();
            health = target.healthComponent.health;
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("64Palms-Single", 3.1f, false);
            Log("palms-single total=" + (health - target.healthComponent.health) + " expected=" + (b.damage * 24f) +
                " protection=" + b.GetComponent<NejiBody>().barrage);
            Reset();
            SetFoot(target, home + Vector3.forward * 6f);
            // Eight points are added by hand before a run at attack speed 2. The total is then
            // compared with damage × 24 × 1.4, along with how many point entries remain.
            for (int i = 0; i < 8; i++) b.GetComponent<NejiBody>().AddPoint(target.healthComponent);
            health = target.healthComponent.health;
            phase = "palms-points-fast";
            b.baseAttackSpeed = 2f;
            b.RecalculateStats();
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(2.3f);
            Log("palms-points-fast total=" + (health - target.healthComponent.health) + " expected=" + (b.damage * 24f * 1.4f) +
                " remainingPoints=" + b.GetComponent<NejiBody>().points.Count);
            b.baseAttackSpeed = 1f;
            b.RecalculateStats();
            Reset();
            // The first target is left with 8 health next to a second target. The second target's
            // damage loss and the first target's alive flag are then logged for the palms-redirect
            // run.
            SetFoot(target, home + new Vector3(-3f, 0f, 5f));
            target.healthComponent.health = 8f;
            CharacterBody second = Spawn("BeetleMaster", home + new Vector3(3f, 0f, 5f), 10000f, true);
            yield return new WaitForSeconds(2f);
            phase = "palms-redirect";
            health = second.healthComponent.health;
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("64Palms-Redirect", 3.1f, false);
            Log("redirect secondDamage=" + (health - second.healthComponent.health) + " firstAlive=" +
                target.healthComponent.alive);
            Reset();
            SetFoot(second, home + Vector3.forward * 8f);
            phase = "palms-cancel";
            // Palms runs for 0.5 seconds and is then replaced by Substitution. The log shows the
            // barrage value and whether protectionUntil is still in the future after the cancel.
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(.5f);
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.25f);
            Log("cancel barrage=" + b.GetComponent<NejiBody>().barrage + " protected=" + (Time.time < b.GetComponent<NejiBody>().protectionUntil));
            Reset();
            // With the only other target moved 40 units away, the log records whether the special
            // skill's CanExecute passes.
            SetFoot(second, home + Vector3.forward * 40f);
            yield return new WaitForSeconds(.3f);
            Log("no-target canExecute=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special));
            phase = "voice-en";
            // Each voice phase sends cues 0 and 1 with skinIndex set first: 0 for the phase logged
            // as English and 1 for the phase logged as Japanese.
            b.skinIndex = 0;
            NejiAudio.Send(b, 0);
            yield return new WaitForSeconds(4f);
            NejiAudio.Send(b, 1);
            yield return new WaitForSeconds(2f);
            phase = "voice-jp";
            b.skinIndex = 1;
            NejiAudio.Send(b, 0);
            yield return new WaitForSeconds(4f);
            NejiAudio.Send(b, 1);
            yield return new WaitForSeconds(2f);
            phase = "normal-enemy";
            Reset();
            CharacterBody enemy = Spawn("LemurianMaster", home + Vector3.forward * 1.8f, 0f, false);
            yield return new WaitForSeconds(2f);
            d.attack = true;
            // With stopAt raised to 99, the attack input keeps going for the full 4-second
            // recording against the newly spawned Lemurian.
            d.stopAt = 99;
            yield return Record("Normal-Enemy", 4f, false);
            d.attack = false;
            Log("DONE first fixture");
            // The Probe component is destroyed before the run writes its completion marker.
            UnityEngine.Object.Destroy(d);
            // The DONE file holds the UTC completion time in round-trip "O" format, and its
            // presence marks a finished default fixture.
            File.WriteAllText(Path.Combine(Root, "DONE"), DateTime.UtcNow.ToString("O"));
            Application.Quit();
        }
    }
}
