/*
 * Scripted playtest coroutines move the character through fixed scenarios and record what happens.
 * They press inputs through the Probe in d, log through Log or LogA, and capture screens or views.
 * The coroutines share static state: b, v, d, weapon, home, fwA and rtA. GoStageP2 re-acquires
 * that state after a stage change, and ClearA and ResetA restore it between sections. ResetA,
 * SpawnA and the wall helpers all need b, d, weapon and fwA to be set first. The investigation and
 * pest coroutines end by quitting the application, so each is the last step of its run.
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
        /// <summary>
        /// Five boss and elite masters are checked one at a time: spawn, wake, log body geometry,
        /// hurtboxes and state machines, then remove. After that it lists projectile and egg
        /// prefabs whose names match and quits.
        /// </summary>
        static IEnumerator Investigation053()
        {
            Diagnostics03.enabled = true;
            foreach (var name in new[]{"VagrantMaster","MagmaWormMaster","BellMaster","ClayBruiserMaster","BeetleGuardMaster"})
            {
                // The loaded prefab is used only to check that it exists; Spawn is given the name
                // and resolves it itself.
                var master = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/"+name);
                if (!master) { Log("MISSING "+name); continue; }
                // The enemy appears 6 units along world forward from home with 100000 health. The
                // 2-second wait gives it time to settle before Wake.
                var e = Spawn(name, home + Vector3.forward * 6f, 100000f, true);
                yield return new WaitForSeconds(2f);
                Wake(e);
                yield return new WaitForSeconds(.3f);
                // When the body has no HurtBoxGroup, the hurtbox count falls back to 0.
                Log("BODY "+name+" core="+(e.corePosition-home)+" foot="+(e.footPosition-home)+" bounds="+Position04.Bounds(e)+" hurtboxes="+(e.hurtBoxGroup?e.hurtBoxGroup.hurtBoxes.Length:0));
                if (e.hurtBoxGroup) foreach (var hb in e.hurtBoxGroup.hurtBoxes)
                {
                    if (!hb) continue;
                    var col=hb.GetComponent<Collider>();
                    // hp is true only when the hurtbox reports the same HealthComponent as the
                    // body, so hits on it reach the body's health.
                    Log("HB "+hb.name+" active="+hb.gameObject.activeInHierarchy+" enabled="+(col&&col.enabled)+" layer="+hb.gameObject.layer+" pos="+(hb.transform.position-home)+" bounds="+(col?col.bounds.ToString():"none")+" hp="+(hb.healthComponent==e.healthComponent));
                }
                if (name=="VagrantMaster")
                {
                    var bounds=Position04.Bounds(e);
                    // The character's foot goes 0.1 above the top-centre of the Vagrant's bounds,
                    // to test whether combat can start from on top of it.
                    SetFoot(b,new Vector3(bounds.center.x,bounds.max.y+.1f,bounds.center.z));
                    // The teleport must reach the physics scene before the Combat queries below
                    // run in the same frame.
                    Physics.SyncTransforms();
                    Log("BASELINE VAGRANT_TOP activation="+Combat.CanBegin(b,Combat.Targets(b,b.corePosition,false))+" reach="+Position04.Reach(b,e.healthComponent)+" approach="+Combat.Approach(b,e.healthComponent,out _));
                }
                foreach (var m in e.GetComponents<EntityStateMachine>()) Log("STATE "+name+" "+m.customName+" "+m.state.GetType());
                Remove03(e);
                // Removing and resetting, then waiting 0.3 s, keeps each master's results apart
                // from the next one's.
                Reset();
                yield return new WaitForSeconds(.3f);
            }
            // The name match ignores case, so "bell", "Bell" and "BELL" all count.
            foreach (var p in ProjectileCatalog.projectilePrefabs.Where(x=>x.name.IndexOf("Bell",StringComparison.OrdinalIgnoreCase)>=0||x.name.IndexOf("Sunder",StringComparison.OrdinalIgnoreCase)>=0||x.name.IndexOf("BeetleGuard",StringComparison.OrdinalIgnoreCase)>=0))
                Log("PROJECTILE "+p.name+" components="+string.Join(",",p.GetComponents<Component>().Select(x=>x.GetType().FullName)));
            foreach (var body in BodyCatalog.allBodyPrefabs.Where(x=>x.name.IndexOf("Egg",StringComparison.OrdinalIgnoreCase)>=0))
                Log("EGG "+body.name+" components="+string.Join(",",body.GetComponents<Component>().Select(x=>x.GetType().FullName))+" team="+body.GetComponent<TeamComponent>().teamIndex);
            Log("INVESTIGATION_DONE");
            Application.Quit();
        }

        /// <summary>
        /// Returns a one-line wall-run status, for example "RUN gap=0.012 attached=True ...". It
        /// returns "-" when there is no body or WallRun, and puts "-" in each field whose component
        /// is missing.
        /// </summary>
        static string WallNoteP2()
        {
            var w = b ? b.GetComponent<WallRun>() : null;
            return !w ? "-" : (w.Running ? (w.Standing ? "STAND" : "RUN") : "off") + " gap=" + (v ? v.WallFootGap.ToString("F3") : "-") +
                " attached=" + w.Attached + " steps=" + Visual.WallSteps + " vel=" + (b.characterMotor ? b.characterMotor.velocity.magnitude.ToString("F2") : "-") +
                " wind=" + Wind02.Spawned + "/" + Wind02.MaxReachSeen.ToString("F3");
        }
        // Wall-test direction: aimed at the wall and offset sideways 35deg.
        static Vector3 wallFwP2 => Quaternion.AngleAxis(35f, Vector3.up) * fwA;
        /// <summary>
        /// Cross(up, forward) is the horizontal right vector of the tilted wall direction.
        /// </summary>
        static Vector3 wallRtP2 => Vector3.Cross(Vector3.up, wallFwP2);
        /// <summary>
        /// Builds a solid test wall whose face points along wallFwP2. It is 16 wide and 18 tall,
        /// and only 0.8 deep along the approach direction. The caller owns the wall and must
        /// destroy it.
        /// </summary>
        static GameObject WallP2()
        {
            var w = GameObject.CreatePrimitive(PrimitiveType.Cube);
            w.name = "Pass02 QA wall";
            // The world layer lets raycasts using LayerIndex.world.mask, such as GroundA, and
            // movement collision hit the wall.
            w.layer = LayerIndex.world.intVal;
            w.transform.rotation = Quaternion.LookRotation(wallFwP2);
            w.transform.localScale = new Vector3(16f, 18f, .8f);
            // The centre is 3.4 units out along the test direction and 16 × 0.5 + 0.4 = 8.4 units
            // above home.
            w.transform.position = home + wallFwP2 * 3.4f + Vector3.up * (w.transform.localScale.x * .5f + .4f);
            var r = w.GetComponent<MeshRenderer>();
            var shader = Shader.Find("Hopoo Games/Deferred/Standard");
            // The material is replaced only when the shader is found; otherwise the primitive
            // keeps its default material.
            if (shader) { r.sharedMaterial = new Material(shader); r.sharedMaterial.color = new Color(.55f, .5f, .44f); }
            // Syncing makes the new collider usable right away, before the next physics step.
            Physics.SyncTransforms();
            return w;
        }
        /// <summary>
        /// Runs two wall scenarios against one shared wall. Each AtA delay counts from the moment
        /// it is scheduled, and the timers run alongside ShootA's recording.
        /// </summary>
        static IEnumerator WallSectionP2()
        {
            // === W1 ENTER: jump at the wall and hold forward ===
            ClearA(); ResetA(home);
            var wall = WallP2();
            yield return new WaitForSeconds(.6f);
            // Jumping while moving toward the wall starts the attempt to attach.
            AtA(.1f, () => { d.move = wallFwP2; d.jump = true; });
            AtA(1.2f, () => d.move = Vector3.zero);          // release so a bad surface is not rescued
            AtA(3.4f, () => d.move = rtA);                    // detach -> ordinary airborne strafe
            yield return ShootA("W1_Wall", 6.2f, 99, 1, new[]{ "Side" }, 3);
            // === W2 SUBJUMP FROM WALL: utility while attached, then leave the side ===
            ClearA(); ResetA(home);
            yield return new WaitForSeconds(.6f);
            AtA(.1f, () => { d.move = wallFwP2; d.jump = true; });
            AtA(1.0f, () => d.move = Vector3.zero);
            // Utility is held from 2.0 s to 2.3 s, a 0.3 s press made while still attached.
            AtA(2.0f, () => { d.move = -fwA * 0f; d.utility = true; });
            AtA(2.3f, () => d.utility = false);
            AtA(3.4f, () => d.jump = false);
            yield return ShootA("W2_SubFromWall", 4.4f, 99, 1, new[]{ "Side" }, 3);
            // The wall lasts through both scenarios, and only then is it removed and the body
            // moved back home.
            UnityEngine.Object.Destroy(wall);
            ResetA(home);
            yield return new WaitForSeconds(.3f);
        }

        static void ShirtTexP2(Texture2D t)
        {
            // Swaps the main texture on every skinned renderer except the eyes and byakugan.
            foreach (var r in v.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // This edits the shared material, so every renderer using it changes and the swap
                // stays until called again. Renderers without a main texture are skipped, and the
                // name filter matches case exactly.
                var m = r.sharedMaterial;
                if (m && m.mainTexture && !r.name.Contains("eye") && !r.name.Contains("byakugan")) m.mainTexture = t;
            }
        }
        // === Stage helper: advances the run for real (SceneInfo actually changes), then
        // re-acquires the local body. Bounded waits keep a failure as a logged failure. ===
        static IEnumerator GoStageP2(string scene)
        {
            // An unknown scene name logs and returns, leaving b and the other state unchanged.
            var def = SceneCatalog.FindSceneDef(scene);
            if (!def) { LogA("STAGE missing "+scene); yield break; }
            // If the run is already on that stage, nothing is re-acquired and the current state
            // stays as it is.
            if (SceneInfo.instance && SceneInfo.instance.sceneDef == def) yield break;
            // Turning off the fixed capture frame rate lets the waits during loading run on real
            // frame time.
            Time.captureFramerate = 0;
            var old = SceneInfo.instance;
            LogA("STAGE advancing to "+scene);
            RoR2.Run.instance.AdvanceStage(def);
            // Waits up to 90 one-second steps for a new, non-null SceneInfo to appear. The 8 s
            // after that lets spawning finish.
            for (int i = 0; i < 90 && (SceneInfo.instance == old || !SceneInfo.instance); i++) yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(8f);
            // The local player is found through its NetworkUser, because the previous body no
            // longer exists.
            var nu = UnityEngine.Object.FindObjectsOfType<NetworkUser>().FirstOrDefault(x => x.isLocalPlayer);
            b = nu && nu.master ? nu.master.GetBody() : null;
            if (!b) { LogA("STAGE FAIL no body"); yield break; }
            var seat = UnityEngine.Object.FindObjectsOfType<VehicleSeat>().FirstOrDefault(x => x.currentPassengerBody == b);
            // A body still sitting in a seat on arrival is ejected, and the wait lets it land.
            if (seat) { seat.EjectPassenger(); yield return new WaitForSeconds(2f); }
            // Turning off every director means only enemies spawned by the script appear on the
            // stage.
            foreach (var c in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) c.enabled = false;
            v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            // The new body needs a new Probe, because the old one went with the previous body.
            d = b.gameObject.AddComponent<Probe>(); d.body = b;
            // First requires a state machine named "Weapon" on the body.
            weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName=="Weapon");
            b.baseMaxHealth = 100000f; b.RecalculateStats(); b.healthComponent.health = b.maxHealth;
            home = b.footPosition;
            yield return new WaitForSeconds(1f);
            CameraPitchA(15f);
            yield return new WaitForSeconds(.6f);
            // Forward is the camera's view flattened onto the ground plane, so fwA and rtA follow
            // the new camera rather than world axes.
            fwA = Vector3.ProjectOnPlane(UnityEngine.Object.FindObjectOfType<CameraRigController>().sceneCam.transform.forward, Vector3.up).normalized;
            rtA = Vector3.Cross(Vector3.up, fwA);
            d.aim = fwA;
            LogA("STAGE now " + SceneInfo.instance.sceneDef.cachedName);
            // A fixed 30 frames per second gives steady timing for later captures.
            Time.captureFramerate = 30;
        }
        // === SHIRT AUDIT: on three real stages, capture the shirt with the original texture
        // (before) and the live one (after). Each scene session is labeled by level. ===
        static IEnumerator ShirtSectionP2()
        {
            // Without the original texture there is nothing to compare, so the whole audit stops.
            var origPath = Path.Combine(Visual.Assets, "QA_Neji_1nejbody_0_orig.png");
            if (!File.Exists(origPath)) { LogA("SHIRT missing "+origPath); yield break; }
            // The 2×2 size is only a starting point; LoadImage resizes the texture to fit the
            // image.
            shirtOrigP2 = new Texture2D(2,2); shirtOrigP2.LoadImage(File.ReadAllBytes(origPath));
            shirtNewP2 = new Texture2D(2,2); shirtNewP2.LoadImage(File.ReadAllBytes(Path.Combine(Visual.Assets, "Neji_1nejbody_0.png")));
            foreach (var stage in new[]{ "golemplains", "foggyswamp", "nest" })
            {
                yield return GoStageP2(stage);
                // If a stage leaves no body, the remaining stages are skipped.
                if (!b) yield break;
                var scene = SceneInfo.instance.sceneDef.cachedName;
                ClearA(); ResetA(home);
                // fwA comes from the camera, so aiming along -fwA turns the character back toward
                // the camera.
                d.aim = -fwA;
                yield return new WaitForSeconds(1.5f);
                var dir = Path.Combine(evA, "SHIRT_" + scene);
                Directory.CreateDirectory(dir);
                foreach (var tag in new[]{ "before", "after" })
                {
                    ShirtTexP2(tag == "before" ? shirtOrigP2 : shirtNewP2);
                    // Capturing must wait until the texture swap has been rendered and the frame
                    // has ended.
                    yield return null; yield return new WaitForEndOfFrame();
                    // Full-screen capture first, then isolated views.
                    var tex = ScreenCapture.CaptureScreenshotAsTexture();
                    // Each full-screen capture is saved at JPG quality 90, and the temporary
                    // texture is destroyed straight away.
                    File.WriteAllBytes(Path.Combine(dir, tag + "_G.jpg"), tex.EncodeToJPG(90)); UnityEngine.Object.Destroy(tex);
                    foreach (var view in new[]{ "NearFront", "Near" })
                    {
                        // Each view has its own try, so one failed render doesn't stop the other
                        // view or stage.
                        try { RenderViewA(view, Path.Combine(dir, tag + "_" + view + ".jpg")); }
                        catch (Exception e) { LogA("SHIRT view fail " + e.Message); }
                    }
                }
                d.aim = fwA;
                LogA("SHIRT captured " + scene);
            }
            ShirtTexP2(shirtNewP2); // leave the live texture on
        }
        // === PEST RECHECK: a spawned flying vermin spits at the body while the secondary
        // (Rotation) is held; logs the damage returned and the damage taken ===
        static IEnumerator PestRecheckRC02()
        {
            // A pinned flying pest is aimed straight at the body and made to spit while the
            // character holds Rotation. It retries until the pest takes damage.
            Diagnostics03.enabled = true;
            Reset();
            var bug = Spawn("FlyingVerminMaster", home + new Vector3(0f,3f,8f), 10000f, true);
            yield return new WaitForSeconds(3f);
            Wake(bug);
            yield return new WaitForSeconds(.3f);
            foreach (var ai in bug.master.GetComponents<RoR2.CharacterAI.BaseAI>())
            {
                // If the AI has a public field by this name, setting it false makes the first
                // off-screen shot a real shot. AIs without the field are left alone.
                var f = ai.GetType().GetField("shouldMissFirstOffScreenShot");
                if (f != null) f.SetValue(ai, false);
            }
            var bw = bug.GetComponents<EntityStateMachine>().First(x=>x.customName=="Weapon");
            phase="RC02-pest-confirm";
            float before=bug.healthComponent.health, hp=b.healthComponent.health;
            // Runs at most 4 attempts and stops as soon as the pest's health changes, meaning
            // damage came back to it.
            for (int attempt=0;attempt<4 && before==bug.healthComponent.health;attempt++)
            {
                Reset(); d.secondary=true;
                // Forcing Rotation on the body comes 0.1 s before the pest's weapon is reset, so
                // Rotation is already active when the spit arrives.
                weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(.1f);
                bw.SetNextStateToMain(); yield return new WaitForSeconds(.1f);
                bug.inputBank.aimDirection=(b.corePosition-bug.inputBank.aimOrigin).normalized;
                bw.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
                yield return Record("Pest-RC02-Confirmed-"+attempt, 1.1f, false);
                d.secondary=false; yield return new WaitForSeconds(.15f);
            }
            // Both values are health lost since the start. For example, pest 10000 → 9940 and body
            // 500 → 500 gives returned=60 incoming=0.
            Log("RC02_PEST_CONFIRMED returned="+(before-bug.healthComponent.health)+" incoming="+(hp-b.healthComponent.health));
            Remove03(bug);
            Log("RC02_PEST_DONE");
            Application.Quit();
        }

        /// <summary>
        /// Phase A is on only while the marker file exists in the asset folder.
        /// </summary>
        public static bool PhaseA => File.Exists(Path.Combine(Visual.Assets, "RUN_NEJI_PASS01A"));
        /// <summary>
        /// Logs with a prefix, keeps the row, and rewrites the whole results.txt each time. The
        /// file always holds every row so far, and a failed write never interrupts a test.
        /// </summary>
        static void LogA(string s)
        {
            Plugin.instance.Log.LogInfo("NEJI_P01A " + s);
            rowsA.Add(s);
            try { File.WriteAllLines(Path.Combine(evA, "results.txt"), rowsA); } catch { }
        }
        /// <summary>
        /// Looked up again on each access, so it follows whatever body b currently is.
        /// </summary>
        static NejiBody NA => b.GetComponent<NejiBody>();
        /// <summary>
        /// Casts down from 25 above p for 80 units, so ground between 25 above and 55 below is
        /// found. Triggers are ignored, and p is returned unchanged when nothing is hit.
        /// </summary>
        static Vector3 GroundA(Vector3 p)
        {
            return Physics.Raycast(p + Vector3.up * 25f, Vector3.down, out var hit, 80f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : p;
        }
        static IEnumerator LaterA(float t, Action a)
        {
            yield return new WaitForSeconds(t);
            a();
        }
        /// <summary>
        /// Starts an independent coroutine on the plugin, so the action runs t seconds later
        /// whether or not the caller is still running.
        /// </summary>
        static void AtA(float t, Action a) => Plugin.instance.StartCoroutine(LaterA(t, a));
        static void ClearA()
        {
            // Iterating a copy lets bodies be destroyed while the loop is running. The tested body
            // and anything on the player team are left alone.
            foreach (var e in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!e || e == b || e.teamComponent.teamIndex == TeamIndex.Player) continue;
                if (e.master) NetworkServer.Destroy(e.master.gameObject);
                if (e) NetworkServer.Destroy(e.gameObject);
            }
            // Leftover projectiles are cleared too, so none carry over into the next scenario.
            foreach (var p in UnityEngine.Object.FindObjectsOfType<ProjectileController>()) UnityEngine.Object.Destroy(p.gameObject);
        }
        /// <summary>
        /// Returns the tested body to a known starting point: inputs released, aim and facing along
        /// fwA, weapon back to its main state, cooldowns and health restored.
        /// </summary>
        static void ResetA(Vector3 foot)
        {
            d.move = Vector3.zero;
            d.sprint = d.attack = d.secondary = d.jump = d.utility = d.special = false;
            d.aim = fwA;
            d.stopAt = 99;
            SetFoot(b, foot);
            b.characterDirection.forward = fwA;
            weapon.SetNextStateToMain();
            b.skillLocator.ResetSkills();
            b.healthComponent.health = b.maxHealth;
        }
        /// <summary>
        /// Spawns a monster-team enemy on the ground below at, facing -fwA. It has no AI,
        /// optionally has a Pin, and keeps a fixed health.
        /// </summary>
        static CharacterBody SpawnA(string name, Vector3 at, float hp, bool pin)
        {
            // The enemy is placed 0.2 above the ground hit so it doesn't spawn inside the floor,
            // then its foot is set on the ground.
            var ground = GroundA(at);
            var master = new MasterSummon
            {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + name),
                position = ground + Vector3.up * .2f,
                rotation = Quaternion.LookRotation(-fwA),
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            }.Perform();
            if (!master) { LogA("SPAWN_FAIL " + name); return null; }
            var e = master.GetBody();
            // Removing every AI leaves the enemy acting only on the script's commands.
            foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) { ai.enabled = false; UnityEngine.Object.Destroy(ai); }
            if (pin) e.gameObject.AddComponent<Pin>();
            // Zero regen and zero health gained per level mean the enemy's health changes only
            // through damage.
            e.baseMaxHealth = hp; e.baseRegen = 0f; e.levelMaxHealth = 0f; e.RecalculateStats();
            e.healthComponent.health = e.maxHealth;
            SetFoot(e, ground);
            if (e.characterDirection) e.characterDirection.forward = -fwA;
            return e;
        }
        /// <summary>
        /// Builds one status line with the weapon state, NejiBody flags, grounding, clip, offset
        /// from home, camera, wall status and projectile counts. ownedProj is shown as owned/total.
        /// </summary>
        static string NoteA()
        {
            var state = weapon.state;
            var n = NA;
            return (state != null ? state.GetType().Name : "-") + " rot=" + (n && n.rotating) + " bar=" + (n && n.barrage) +
                " grounded=" + (b.characterMotor && b.characterMotor.isGrounded) + " clip=" + (v ? v.current : "-") +
                " foot=" + (b.footPosition - home).ToString("F2") + " camDist=" + CamDistA() + " " + CameraPull01.Describe(b) +
                " wall=" + WallNoteP2() + " ownedProj=" + UnityEngine.Object.FindObjectsOfType<ProjectileController>().Count(x => x.owner == b.gameObject) +
                "/" + UnityEngine.Object.FindObjectsOfType<ProjectileController>().Length;
        }
        /// <summary>
        /// Uses reflection to find the rig's camera mode and that mode's per-rig data, then sets
        /// every PitchYawPair in the data to the given pitch, keeping yaw. Each old value is logged
        /// first.
        /// </summary>
        static void CameraPitchA(float pitch)
        {
            var rig = UnityEngine.Object.FindObjectOfType<CameraRigController>();
            if (!rig) { LogA("CAMERA_PITCH no rig"); return; }
            const BindingFlags all = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            try
            {
                // Uses the first field whose type is a camera mode; if there is none, it falls
                // back to a property named cameraMode.
                var modeField = typeof(CameraRigController).GetFields(all).FirstOrDefault(f => typeof(RoR2.CameraModes.CameraModeBase).IsAssignableFrom(f.FieldType));
                var mode = modeField != null ? modeField.GetValue(rig) : typeof(CameraRigController).GetProperty("cameraMode", all)?.GetValue(rig);
                var table = typeof(RoR2.CameraModes.CameraModeBase).GetFields(all).FirstOrDefault(f => typeof(IDictionary).IsAssignableFrom(f.FieldType))?.GetValue(mode) as IDictionary;
                object data = table != null && table.Contains(rig) ? table[rig] : null;
                // If the rig isn't a key in the table but the table has exactly one entry, that
                // entry is used.
                if (data == null && table != null && table.Count == 1) foreach (DictionaryEntry entry in table) data = entry.Value;
                if (data == null) { LogA("CAMERA_PITCH no instance data"); return; }
                foreach (var field in data.GetType().GetFields(all))
                {
                    if (field.FieldType != typeof(PitchYawPair)) continue;
                    var p = (PitchYawPair)field.GetValue(data);
                    LogA("CAMERA_PITCH " + field.Name + " before pitch=" + p.pitch + " yaw=" + p.yaw);
                    field.SetValue(data, new PitchYawPair(pitch, p.yaw));
                }
            }
            catch (Exception e) { LogA("CAMERA_PITCH failed " + e.Message); }
        }
    }
}
