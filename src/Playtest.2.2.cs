/*
 * Runs scripted playtests of the character in a live game and writes their evidence to disk. Init
 * only hooks in when a RUN_TEST file exists. Each player controller Update and FixedUpdate then
 * passes through Drive to the body's Probe, Run is started on load, and damage dealt by b is
 * logged. The coroutines follow one pattern: Reset, spawn dummies with Spawn, queue weapon states,
 * wait fixed times, then Log health loss, frame rates or captures. Record and Capture write PNG
 * frames and a timing CSV under TestEvidence. Physical04 and ReliabilityCheck end by calling
 * Application.Quit.
 */
using BepInEx;
using KinematicCharacterController;

using RoR2;
using RoR2.CharacterAI;
using RoR2.UI;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using static YoungNeji.Helpers2;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using static YoungNeji.Helpers;
using TMPro;

namespace YoungNeji {
  public static partial class Playtest {

    /// <summary>
    /// Runs two trials, at 6 and 14 units out; only the 14-unit trial attaches MovingFixture04.
    /// Then it times frames idle and during Rotation, and finally destroys d and quits.
    /// </summary>
    static IEnumerator Physical04() {
      Diagnostics03.enabled = true;
      foreach (var distance in new[] { 6f, 14f }) {
        Reset();
        var pest = Spawn("FlyingVerminMaster", home + new Vector3(0f, 3f, distance), 10000f, true);
        yield return new WaitForSeconds(3f);
        Wake(pest);
        foreach (var ai in pest.master.GetComponents<BaseAI>()) {
          // The field is looked up by name. An AI whose type has no public field of that name is
          // skipped instead of throwing.
          var field = ai.GetType().GetField("shouldMissFirstOffScreenShot");
          if (field != null) field.SetValue(ai, false);
        }
        yield return new WaitForSeconds(0.2f);
        phase = "verified-return04-" + distance;
        // Both health values are captured before the exchange, so the log reports loss as a
        // difference rather than reading single hits.
        float hp = b.healthComponent.health;
        float before = pest.healthComponent.health;
        d.secondary = true;
        weapon.SetNextState(new Rotation());
        var pestWeapon = pest.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
        pest.inputBank.aimDirection = (b.corePosition - pest.inputBank.aimOrigin).normalized;
        pestWeapon.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
        if (distance > 10f) pest.gameObject.AddComponent<MovingFixture04>();
        yield return Record("Rotation04-VerifiedReturn-" + distance, 1.5f, false);
        d.secondary = false;
        yield return new WaitForSeconds(0.2f);
        // For example, a pest going from 10000 to 9940 while b goes from 110 to 100 logs damage=60
        // playerLoss=10.
        Log(phase + " damage=" + (before - pest.healthComponent.health) + " playerLoss=" + (hp - b.healthComponent.health));
        Remove03(pest);
      }

      Reset();
      yield return new WaitForSeconds(0.3f);
      // Wall-clock time is used so a changed time scale does not skew the count. For example, 90
      // frames over 1.5 seconds logs idleFPS=60.
      float start = Time.realtimeSinceStartup;
      int frames = 0;
      while (Time.realtimeSinceStartup - start < 1.5f) {
        yield return null;
        frames++;
      }
      Log("PERF04 idleFPS=" + frames / (Time.realtimeSinceStartup - start));

      d.secondary = true;
      weapon.SetNextState(new Rotation());
      start = Time.realtimeSinceStartup;
      frames = 0;
      float maximum = 0f;
      while (Time.realtimeSinceStartup - start < 2f) {
        yield return null;
        frames++;
        // The unscaled delta keeps the worst single frame seen, which an average rate would hide.
        maximum = Mathf.Max(maximum, Time.unscaledDeltaTime);
      }
      Log("PERF04 rotationFPS=" + frames / (Time.realtimeSinceStartup - start) + " maxFrame=" + maximum);
      d.secondary = false;
      yield return new WaitForSeconds(0.3f);
      Log("PHYSICAL04_DONE");
      Object.Destroy(d);
      Application.Quit();
    }

    /// <summary>
    /// The whole row list is rewritten on every call, so results.txt always holds every row so far,
    /// even if the process quits right after. Each call costs more as rows grow.
    /// </summary>
    public static void Log(string s) {
      Plugin.instance.Log.LogInfo("NEJI_TEST " + s);
      rows.Add(s);
      Directory.CreateDirectory(Root);
      File.WriteAllLines(Path.Combine(Root, "results.txt"), rows);
    }

    /// <summary>
    /// Without the marker file nothing is hooked. In each hook the game's own controller runs
    /// first, so Probe input is applied after it. Update passes false and FixedUpdate passes true.
    /// </summary>
    public static void Init() {
      if (!File.Exists(Path.Combine(Visual.Assets, "RUN_TEST"))) return;
      On.RoR2.PlayerCharacterMasterController.Update += (orig, self) => {
        orig(self);
        Drive(self, false);
      };
      On.RoR2.PlayerCharacterMasterController.FixedUpdate += (orig, self) => {
        orig(self);
        Drive(self, true);
      };
      RoR2Application.onLoad += () => Plugin.instance.StartCoroutine(Run());
      Combat.OnDamage += (kind, owner, h, amount) => {
        // The distance is measured core to core between b and the damaged body.
        if (owner == b) Log(phase + " damage=" + kind + " victim=" + h.name + " amount=" + amount + " distance=" + Vector3.Distance(b.corePosition, h.body.corePosition));
      };
    }

    /// <summary>
    /// This is a no-op for a master with no body or a body without a Probe.
    /// </summary>
    static void Drive(PlayerCharacterMasterController pc, bool fixedInput) {
      var body = pc.master.GetBody();
      if (!body) return;
      var probe = body.GetComponent<Probe>();
      if (!probe) return;
      probe.Apply(fixedInput);
    }

    // The Pin holds a body at a chosen position, so a body that is moved here
    // has its pin point moved with it.
    public static void SetFoot(CharacterBody cb, Vector3 pos) {
      // The transform is offset by the gap between its position and the foot. For example, a
      // transform at y=10 with its foot at y=9 and a target of y=0 gives y=1, so the foot lands at
      // 0. Velocity is cleared so the motor does not carry old momentum past the new spot.
      var shift = pos + cb.transform.position - cb.footPosition;
      if (cb.characterMotor) {
        cb.characterMotor.Motor.SetPosition(shift, true);
        cb.characterMotor.velocity = Vector3.zero;
      } else cb.transform.position = shift;
      var pin = cb.GetComponent<Pin>();
      if (pin) pin.point = shift;
    }

    /// <summary>
    /// Clears every d input flag, sets stopAt to 4, puts b's foot back at home and returns the
    /// weapon machine to its main state, so each trial starts from the same point.
    /// </summary>
    static void Reset() {
      d.move = Vector3.zero;
      d.sprint = d.jump = d.attack = d.secondary = d.utility = d.special = false;
      d.aim = Vector3.forward;
      d.stopAt = 4;
      SetFoot(b, home);
      weapon.SetNextStateToMain();
    }

    /// <summary>
    /// Summons on the Monster team past the team member limit. A health of zero or less keeps the
    /// prefab's own stats.
    /// </summary>
    static CharacterBody Spawn(string name, Vector3 p, float health, bool pin) {
      var m = new MasterSummon { masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + name), position = p, rotation = Quaternion.identity, teamIndexOverride = RoR2.TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform();
      var cb = m.GetBody();
      if (pin) {
        // Scripted dummies hold still: with their own AI running, a dummy
        // walks away mid-observation.
        foreach (var ai in m.GetComponents<BaseAI>()) ai.enabled = false;
        cb.gameObject.AddComponent<Pin>();
      }
      // Fixing the dummy's stats makes the damage results deterministic.
      if (health > 0f) {
        cb.baseMaxHealth = health; cb.baseRegen = 0f; cb.RecalculateStats();
        // maxHealth is only derived inside RecalculateStats, so health is filled after it.
        cb.healthComponent.health = cb.maxHealth;
      }
      // Runs after the Pin is added, so SetFoot also writes the pin point.
      SetFoot(cb, p);
      return cb;
    }


    // Frames are stamped as they are taken, and the times are written beside
    // them.
    static string Root => Path.Combine(Visual.Assets, "TestEvidence");

    /// <summary>
    /// Captures roughly one frame every 0.06 seconds plus frame time, measured in scaled game time.
    /// Frames are named 0000.png, 0001.png and so on, and each timing row uses the same number (f -
    /// 1, because f is incremented in the file name).
    /// </summary>
    static IEnumerator Record(string name, float duration, bool side) {
      var folder = Path.Combine(Root, name);
      Directory.CreateDirectory(folder);
      float start = Time.time;
      int f = 0;
      var timing = new List<string> { "frame,time,clip,grounded,jumps" };
      while (Time.time - start < duration) {
        // Waiting for end of frame lets the capture see the finished frame.
        yield return new WaitForEndOfFrame();
        Capture(Path.Combine(folder, (f++).ToString("D4") + ".png"), side);
        timing.Add((f - 1) + "," + (Time.time - start) + "," + v.current + "," + b.characterMotor.isGrounded + "," + b.characterMotor.jumpCount);
        yield return new WaitForSeconds(0.06f);
      }
      File.WriteAllLines(Path.Combine(folder, "timing.csv"), timing);
      Log("capture=" + name + " frames=" + f);
    }

    // Gameplay frames are the game's own screen; all others are rendered by a
    // scratch camera framed on the body.
    static void Capture(string path, bool side) {
      // The path text selects the mode, so the names given to Record decide how frames are taken.
      if (path.Contains("Gameplay")) {
        ScreenCapture.CaptureScreenshot(path);
        return;
      }

      // An inactive rig set to the Player team is handed to every CharacterModel's UpdateForCamera
      // with fading disabled, then thrown away before the scratch camera renders. The team is
      // written through the property's backing field by reflection.
      var obs = new GameObject("Test observer");
      obs.SetActive(false);
      var cam = obs.AddComponent<CameraRigController>();
      var any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
      typeof(CameraRigController).GetField("<targetTeamIndex>k__BackingField", any).SetValue(cam, TeamIndex.Player);
      foreach (var m in Object.FindObjectsOfType<CharacterModel>()) {
        typeof(CharacterModel).GetField("disableFade", any).SetValue(m, true);
        typeof(CharacterModel).GetMethod("UpdateForCamera", any).Invoke(m, new object[] { cam });
      }
      Object.Destroy(obs);

      var go = new GameObject("Neji fixture camera");
      var c = go.AddComponent<Camera>();
      var center = b.footPosition + Vector3.up;
      // Paths containing 64Palms or Rotation pull the camera out by 2.2. For example, the default
      // offset (3,2,-5) becomes (6.6,4.4,-11).
      bool slow = path.Contains("64Palms") || path.Contains("Rotation");
      c.transform.position = center + (side ? new Vector3(4f, 0.5f, 0f) : new Vector3(3f, 2f, -5f)) * (slow ? 2.2f : 1f);
      // Eyes paths replace both the position and the look target, so the offsets above have no
      // effect on them.
      if (path.Contains("Eyes")) {
        // A head-height camera in front of the body, looking back at its head.
        // EyesSide moves the camera across to the body's right.
        center = v.bones.First(x => x.name == "head").position;
        c.transform.position = center + b.characterDirection.forward * 0.65f + Vector3.up * 0.02f;
        if (path.Contains("EyesSide")) c.transform.position += b.characterDirection.transform.right * 0.45f;
      }
      // LookAt comes after the Eyes branch, so it aims at the head when that branch moved center.
      c.transform.LookAt(center);
      c.fieldOfView = 45;
      c.renderingPath = RenderingPath.DeferredShading;
      // The fill light points the same way as the camera and lights what it sees.
      var fill = new GameObject("Test fill").AddComponent<Light>();
      fill.type = LightType.Directional; fill.transform.rotation = c.transform.rotation; fill.intensity = 0.8f;
      var rt = new RenderTexture(640, 540, 24);
      c.targetTexture = rt;
      c.Render();
      // ReadPixels reads from the active render texture. The previous one is restored afterwards
      // so other rendering is left as it was.
      var prev = RenderTexture.active; RenderTexture.active = rt;
      var tex = new Texture2D(640, 540, TextureFormat.RGB24, false);
      tex.ReadPixels(new Rect(0, 0, 640, 540), 0, 0); tex.Apply();
      File.WriteAllBytes(path, tex.EncodeToPNG());
      RenderTexture.active = prev;
      // Every object made for this frame is destroyed here, so repeated captures do not pile up
      // textures, cameras or lights.
      Object.Destroy(tex); Object.Destroy(rt); Object.Destroy(go); Object.Destroy(fill.gameObject);
    }

    /// <summary>
    /// After 5.15 seconds, kills the living target nearest to b by squared distance. If none is
    /// alive or present, it does nothing.
    /// </summary>
    static IEnumerator KillTarget03(List<CharacterBody> targets) {
      yield return new WaitForSeconds(5.15f);
      var current = targets
        .Where(x => x && x.healthComponent.alive)
        .OrderBy(x => (x.corePosition - b.corePosition).sqrMagnitude)
        .FirstOrDefault();
      if (current) {
        Log("WIN D UP TARGET REMOVED " + current.name + " strikesSoFar=" + hits03);
        current.healthComponent.Suicide(null, null, DamageType.Generic);
      }
    }

    /// <summary>
    /// Logs each button with its label text until the first one matching by label or name. It
    /// clicks that button, screenshots and stops. With no match, only the log rows are written.
    /// </summary>
    static IEnumerator SelectionRC() {
      foreach (var button in Object.FindObjectsOfType<UnityEngine.UI.Button>()) {
        var text = string.Join(" ", button.GetComponentsInChildren<TMP_Text>().Select(x => x.text));
        Log("RC_UI button=" + button.name + " label=" + text);
        if (text.Trim() == "Skills" || button.name == "SkillsButton") {
          button.onClick.Invoke();
          yield return new WaitForSeconds(0.5f);
          ScreenCapture.CaptureScreenshot(Path.Combine(Root, "Selection-All-Icons.png"));
          yield return new WaitForSeconds(0.2f);
          break;
        }
      }
    }

    /// <summary>
    /// Counts only damage from b. Collateral hits are tallied apart and return early.
    /// </summary>
    static void Track053(string kind, CharacterBody owner, HealthComponent h, float amount) {
      if (owner != b) return;
      if (kind == "palms-collateral") {
        collateral053++;
        Log("COLLATERAL victim=" + h.GetInstanceID() + " amount=" + amount);
        return;
      }
      // Substring(6) skips "palms-", so "palms-12" is counted while "palms-x" and "palms-" are
      // ignored.
      if (!kind.StartsWith("palms-") || !int.TryParse(kind.Substring(6), out _)) return;
      count053++;
      // A second hit with the same kind string counts as a duplicate. The per-target tally below
      // still counts it.
      if (!indices053.Add(kind)) duplicates053++;
      var id = h.GetInstanceID();
      if (!targets053.ContainsKey(id)) targets053[id] = 0;
      targets053[id]++;
    }

    /// <summary>
    /// Zeroes every counter and empties both collections, so each measured run starts its tally
    /// from nothing.
    /// </summary>
    static void Clear053() {
      collateral053 = duplicates053 = count053 = 0;
      indices053.Clear();
      targets053.Clear();
    }

    /// <summary>
    /// Hatches a fresh egg 1.5 units ahead for each pass, first GentleFist and then Rotation. The
    /// egg is destroyed between passes so they do not share damage.
    /// </summary>
    static IEnumerator Eggs053() {
      Reset();
      yield return new WaitForSeconds(0.3f);
      var prefab = BodyCatalog.FindBodyPrefab("VultureEggBody");
      foreach (var rotation in new[] { false, true }) {
        var g = Object.Instantiate(prefab, home + Vector3.forward * 1.5f, Quaternion.identity);
        NetworkServer.Spawn(g);
        var egg = g.GetComponent<CharacterBody>();
        yield return new WaitForSeconds(0.5f);
        float before = egg.healthComponent.health;
        Log("EGG053 hp=" + before + " hurtboxes=" + TargetGeometry053.Parts(egg.healthComponent).Count() + " eligiblePalms=" + Combat.Enemy(b, egg.healthComponent));
        phase = rotation ? "egg-rotation" : "egg-primary";
        if (rotation) {
          d.secondary = true;
          weapon.SetNextState(new Rotation());
        } else weapon.SetNextState(new GentleFist());
        yield return new WaitForSeconds(0.7f);
        d.secondary = false;
        // If the egg is gone, its health reads as 0, so the logged loss equals the full starting
        // health.
        Log("EGG053 " + phase + " loss=" + (before - (egg ? egg.healthComponent.health : 0f)) + " alive=" + (egg && egg.healthComponent.alive) + " points=" + b.GetComponent<NejiBody>().points.Count);
        if (g) NetworkServer.Destroy(g);
        yield return new WaitForSeconds(0.3f);
      }
    }

    /// <summary>
    /// Regeneration is turned off first so losses stay measurable. The run checks in sequence: the
    /// effect root holding still during SixtyFourPalms, damage to a dummy arriving mid-barrage,
    /// Substitution travel with a slightly downward aim, and the state left when b dies
    /// mid-Rotation.
    /// </summary>
    static IEnumerator ReliabilityCheck() {
      Diagnostics03.enabled = true;
      b.baseRegen = 0f;
      b.RecalculateStats();
      bool baseline = File.Exists(Path.Combine(Visual.Assets, "BASELINE_CHECK"));
      Log("RELIABILITY baseline=" + baseline + " difficulty=" + RoR2.Run.instance.selectedDifficulty + " level=" + b.level + " items=" + b.inventory.GetTotalItemCountOfTier(ItemTier.Tier1) + " radius=" + Tuning.PalmsRadius.Value + " inner=" + Tuning.PalmsInnerRadius.Value);

      Reset();
      var wisp = Spawn("WispMaster", home + new Vector3(0f, 3f, 5f), 100000f, true);
      yield return new WaitForSeconds(2f);
      Wake(wisp);
      yield return new WaitForSeconds(0.3f);
      phase = "fixed-field";
      weapon.SetNextState(new SixtyFourPalms());
      yield return new WaitForSeconds(0.1f);
      var fx = b.GetComponent<OwnedFx>();
      // With no effect root both samples are the zero vector, so the logged shift is 0.
      var begin = fx && fx.Root ? fx.Root.transform.position : Vector3.zero;
      yield return new WaitForSeconds(1f);
      var end = fx && fx.Root ? fx.Root.transform.position : Vector3.zero;
      Log("FIELD diagramShift=" + Vector3.Distance(begin, end) + " neji=" + (b.footPosition - home));

      var newcomer = Spawn("WispMaster", home + new Vector3(14f, 12f, 8f), 100000f, true);
      yield return new WaitForSeconds(0.25f);
      Wake(newcomer);
      // The first wisp is moved 40 units out along z before recording, leaving the newcomer near
      // the barrage.
      SetFoot(wisp, home + new Vector3(0f, 3f, 40f));
      float before = newcomer.healthComponent.health;
      yield return Record("64Palms-LiveArrival", 4.7f, false);
      Log("LIVE arrivalDamage=" + (before - newcomer.healthComponent.health) + " barrage=" + b.GetComponent<NejiBody>().barrage + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);
      Remove03(wisp);
      Remove03(newcomer);

      Reset();
      yield return new WaitForSeconds(0.4f);
      d.move = Vector3.forward;
      d.aim = new Vector3(0f, -0.1f, 1f).normalized;
      phase = "slightly-down";
      weapon.SetNextState(new Substitution());
      yield return new WaitForSeconds(0.2f);
      Log("DOWN_AIM travel=" + Vector3.Distance(home, b.footPosition));

      Reset();
      yield return new WaitForSeconds(0.2f);
      d.secondary = true;
      weapon.SetNextState(new Rotation());
      yield return new WaitForSeconds(0.6f);
      phase = "death-rotation";
      // The death is forced 0.6 seconds into Rotation, while it is still active, so the log below
      // reflects its state at death.
      b.healthComponent.Suicide(null, null, default(DamageTypeCombo));
      yield return new WaitForSeconds(0.5f);
      var n = b.GetComponent<NejiBody>();
      Log("DEATH corpse=" + (bool)n.corpse + " active=" + (n.corpse && n.corpse.gameObject.activeInHierarchy) + " visible=" + (n.corpse ? n.corpse.GetComponentsInChildren<Renderer>().Count(x => x.enabled) : 0) + " rotation=" + n.rotating + " fx=" + b.GetComponentsInChildren<RotationVisualRC02>().Length);
      Capture(Path.Combine(Root, "Death-Rotation.png"), false);
      Log("RELIABILITY_DONE");
      Application.Quit();
    }

    /// <summary>
    /// Renders one 960 by 720 frame from a fixed high camera about 60 units off center, aimed 5
    /// units above it. Unlike Capture, it adds no fill light.
    /// </summary>
    static void CaptureField(string path, Vector3 center) {
      var go = new GameObject("Fixed field diagnostic camera");
      var c = go.AddComponent<Camera>();
      c.transform.position = center + new Vector3(32f, 34f, -38f);
      c.transform.LookAt(center + Vector3.up * 5f);
      c.fieldOfView = 53;
      c.renderingPath = RenderingPath.DeferredShading;
      var rt = new RenderTexture(960, 720, 24);
      c.targetTexture = rt;
      c.Render();
      var prev = RenderTexture.active; RenderTexture.active = rt;
      var tex = new Texture2D(960, 720, TextureFormat.RGB24, false);
      tex.ReadPixels(new Rect(0, 0, 960, 720), 0, 0); tex.Apply();
      File.WriteAllBytes(path, tex.EncodeToPNG());
      RenderTexture.active = prev;
      Object.Destroy(tex); Object.Destroy(rt); Object.Destroy(go);
    }
  }
}
