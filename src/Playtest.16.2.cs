/*
 * Scripted in-game test routines. bn, bq and br are enumerators whose state field starts at the
 * constructor argument and is advanced by MoveNext; Dispose sets it to -2 so later calls return
 * false. bn logs, for every Visual in the scene, its lowest baked skinned-mesh vertex and what a
 * short downward raycast from there hits. bq runs nine Substitution movement scenarios on
 * temporary geometry and logs foot displacement, velocity and jump counts. br checks
 * VictoryShuffleBag041 picks offline, captures victory audio for two skin indices, then logs
 * victory-event counts for cancel, out-of-range, full-run and direct voice.Play cases before
 * quitting.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace YoungNeji {
 public static partial class Playtest {
  private sealed partial class bl : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable {
   /// <summary>
   /// Both Current views return akj, and Reset is not supported.
   /// </summary>
   object System.Collections.Generic.IEnumerator<object>.Current => this.akj;
   [System.Diagnostics.DebuggerHidden]
   void System.Collections.IEnumerator.Reset() => throw new System.NotSupportedException();
   object System.Collections.IEnumerator.Current => this.akj;
  }
  private sealed class bn : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable {
   /// <summary>
   /// The state is 0 before the first step and 1 after the first yield. It is -1 while running and
   /// when done, and -2 after Dispose.
   /// </summary>
   private int state;
   private object current;
   private Visual[] models;
   private int modelIndex;
   private Visual model;
   private Playtest.j sole;
   /// <summary>
   /// Starts at 99999 so any real vertex replaces it; a model with no skinned vertices keeps its
   /// own transform position as the sole point.
   /// </summary>
   private float lowest;
   private RaycastHit[] floorHits;
   private SkinnedMeshRenderer[] renderers;
   private int rendererIndex;
   private SkinnedMeshRenderer skinned;
   private Mesh baked;
   private Vector3[] vertices;
   private int vertexIndex;
   private Vector3 vertex;
   private Vector3 world;
   [System.Diagnostics.DebuggerHidden]
   public bn(int a) {
    this.state = a;
   }
   [System.Diagnostics.DebuggerHidden]
   void System.IDisposable.Dispose() {
    this.models = null;
    this.model = null;
    this.sole = null;
    this.floorHits = null;
    this.renderers = null;
    this.skinned = null;
    this.baked = null;
    this.vertices = null;
    this.state = -2;
   }
   /// <summary>
   /// The first call only yields the value from Playtest.Selection02. The second call does the
   /// whole scan within that one call and then ends.
   /// </summary>
   bool System.Collections.IEnumerator.MoveNext() {
    switch (this.state) {
    case 0:
     this.state = -1;
     this.current = Playtest.Selection02();
     this.state = 1;
     return true;
    case 1:
     this.state = -1;
     this.models = UnityEngine.Object.FindObjectsOfType<Visual>();
     this.modelIndex = 0;
     while (this.modelIndex < this.models.Length) {
      this.model = this.models[this.modelIndex];
      this.sole = new Playtest.j();
      this.lowest = 99999f;
      this.sole.point = this.model.transform.position;
      this.renderers = this.model.GetComponentsInChildren<SkinnedMeshRenderer>();
      this.rendererIndex = 0;
      while (this.rendererIndex < this.renderers.Length) {
       this.skinned = this.renderers[this.rendererIndex];
       this.baked = new Mesh();
       // BakeMesh snapshots the current skinned pose, and TransformPoint on the renderer's
       // transform turns each vertex into world space. The strict less-than keeps the first of
       // equally low vertices.
       this.skinned.BakeMesh(this.baked);
       this.vertices = this.baked.vertices;
       this.vertexIndex = 0;
       while (this.vertexIndex < this.vertices.Length) {
        this.vertex = this.vertices[this.vertexIndex];
        this.world = this.skinned.transform.TransformPoint(this.vertex);
        if (this.world.y < this.lowest) {
         this.lowest = this.world.y;
         this.sole.point = this.world;
        }
        this.vertexIndex++;
       }
       this.vertices = null;
       // Each renderer gets its own temporary Mesh, destroyed as soon as its vertices are read so
       // meshes do not pile up across models.
       UnityEngine.Object.Destroy(this.baked);
       this.baked = null;
       this.skinned = null;
       this.rendererIndex++;
      }
      this.renderers = null;
      // Casts from 0.5 above the sole, 3 units down, on all layers and ignoring triggers, so it
      // reports surfaces from 0.5 above to 2.5 below the lowest vertex. RaycastAll does not sort
      // hits by distance, so they are logged in the order returned.
      this.floorHits = Physics.RaycastAll(this.sole.point + Vector3.up * 0.5f, Vector3.down, 3f, -1, QueryTriggerInteraction.Ignore);
      Playtest.Log("SELECTION03 model=" + this.model.transform.position.ToString() + " sole=" + this.sole.point.ToString() + " floorHits=" + string.Join(";", System.Linq.Enumerable.Select<UnityEngine.RaycastHit, string>(this.floorHits, new System.Func<UnityEngine.RaycastHit, string>(this.sole.jp))));
      this.sole = null;
      this.floorHits = null;
      this.model = null;
      this.modelIndex++;
     }
     this.models = null;
     return false;
    default:
     return false;
    }
   }
   object System.Collections.Generic.IEnumerator<object>.Current => this.current;
   [System.Diagnostics.DebuggerHidden]
   void System.Collections.IEnumerator.Reset() => throw new System.NotSupportedException();
   object System.Collections.IEnumerator.Current => this.current;
  }
  private sealed class bq : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable {
   private int state;
   private object current;
   private IEnumerator<object> steps;
   [System.Diagnostics.DebuggerHidden]
   public bq(int a) {
    this.state = a;
   }
   [System.Diagnostics.DebuggerHidden]
   void System.IDisposable.Dispose() {
    if (this.steps != null) this.steps.Dispose();
    this.steps = null;
    this.state = -2;
   }
   /// <summary>
   /// Creates the Run iterator on first use and forwards each of its values; once Run finishes,
   /// state -1 keeps later calls returning false.
   /// </summary>
   bool System.Collections.IEnumerator.MoveNext() {
    if (this.state == 0) {
     this.state = 1;
     this.steps = this.Run();
    }
    if (this.state != 1) return false;
    if (!this.steps.MoveNext()) {
     this.state = -1;
     return false;
    }
    this.current = this.steps.Current;
    return true;
   }
   private IEnumerator<object> Run() {
    // Scenarios run in this order, each after Playtest.Reset and a 0.3 second wait; the name
    // chooses the setup below.
    string[] tests = new string[]{"flat-down", "uphill", "downhill", "uneven", "wall", "ledge", "air-up", "air-down", "backward"};
    for (int index = 0; index < tests.Length; index++) {
     string test = tests[index];
     Playtest.Reset();
     yield return new UnityEngine.WaitForSeconds(0.3f);
     List<GameObject> created = new List<GameObject>();
     Vector3 start = Playtest.home;
     if (test == "uphill" || test == "downhill" || test == "uneven") {
      GameObject slope = GameObject.CreatePrimitive(PrimitiveType.Cube);
      slope.layer = LayerIndex.world.intVal;
      slope.transform.localScale = new UnityEngine.Vector3(8f, 1f, 38f);
      // A cube 8 wide and 38 long, tilted 15 degrees about X. +15 lowers its +Z end, giving the
      // downhill case, while uphill and uneven use -15.
      slope.transform.rotation = Quaternion.Euler(test == "downhill" ? 15f : -15f, 0f, 0f);
      slope.transform.position = Playtest.home + new UnityEngine.Vector3(0f, 6f, 14f);
      created.Add(slope);
      // Pushes the new cube's transform to physics so the raycast just below can hit it in this
      // same frame.
      Physics.SyncTransforms();
      RaycastHit hit;
      Physics.Raycast(Playtest.home + Vector3.up * 20f, Vector3.down, out hit, 30f, LayerIndex.world.mask);
      start = hit.point + Vector3.up * 0.12f;
      Playtest.SetFoot(Playtest.b, start);
      yield return new UnityEngine.WaitForSeconds(0.4f);
      // After 0.4 seconds of settling, the actual foot position replaces the placement point, so
      // the logged delta measures only the Substitution move.
      start = Playtest.b.footPosition;
      if (test == "uneven") {
       // Three flattened spheres, 5 by 1 by 5, placed 6, 10 and 14 units forward and rising 0.25
       // per bump from 5 units up.
       for (int bumpIndex = 0; bumpIndex < 3; bumpIndex++) {
        GameObject bump = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        bump.layer = LayerIndex.world.intVal;
        bump.transform.position = Playtest.home + new UnityEngine.Vector3(0f, 5f + bumpIndex * 0.25f, 6 + bumpIndex * 4);
        bump.transform.localScale = new UnityEngine.Vector3(5f, 1f, 5f);
        created.Add(bump);
       }
      }
     }
     if (test == "wall") {
      GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
      wall.layer = LayerIndex.world.intVal;
      wall.transform.position = Playtest.home + new UnityEngine.Vector3(0f, 4f, 6f);
      // A slab 12 wide, 9 tall and 0.5 thick, 6 units ahead, blocks the forward path.
      wall.transform.localScale = new UnityEngine.Vector3(12f, 9f, 0.5f);
      created.Add(wall);
      Physics.SyncTransforms();
     }
     if (test == "ledge") {
      start = Playtest.home + Vector3.forward * 65f;
      Playtest.SetFoot(Playtest.b, start);
      yield return new UnityEngine.WaitForSeconds(0.2f);
     }
     if (test.StartsWith("air")) {
      start = Playtest.home + Vector3.up * 12f;
      Playtest.SetFoot(Playtest.b, start);
      // Starts 12 units above home and forces the motor out of its grounded state so the move
      // begins airborne.
      Playtest.b.characterMotor.Motor.ForceUnground();
     }
     // Backward gives no move input. Aim tilts up for air-up, down for air-down and slightly down
     // otherwise, with each vector normalized.
     Playtest.d.move = test == "backward" ? Vector3.zero : Vector3.forward;
     Playtest.d.aim = test == "air-up" ? new UnityEngine.Vector3(0f, 0.7f, 1f).normalized : test == "air-down" ? new UnityEngine.Vector3(0f, -0.3f, 1f).normalized : new UnityEngine.Vector3(0f, -0.1f, 1f).normalized;
     Playtest.d.Apply(true);
     Playtest.phase = "sub-" + test;
     // Captured before the state change so the log can show the jump count before and after.
     int jumps = Playtest.b.characterMotor.jumpCount;
     Playtest.weapon.SetNextState(new Substitution());
     // The result is read one physics step after Substitution is queued. The spawned geometry then
     // lives 0.2 seconds more before being destroyed.
     yield return new UnityEngine.WaitForFixedUpdate();
     Playtest.Log("SUB_RESULT " + test + " delta=" + (Playtest.b.footPosition - start).ToString("F3") + " distance=" + Vector3.Distance(start, Playtest.b.footPosition).ToString() + " velocity=" + Playtest.b.characterMotor.velocity.ToString() + " jumps=" + jumps.ToString() + "->" + Playtest.b.characterMotor.jumpCount.ToString());
     yield return new UnityEngine.WaitForSeconds(0.2f);
     foreach (GameObject created1 in created) UnityEngine.Object.Destroy(created1);
    }
   }
   object System.Collections.Generic.IEnumerator<object>.Current => this.current;
   [System.Diagnostics.DebuggerHidden]
   void System.Collections.IEnumerator.Reset() => throw new System.NotSupportedException();
   object System.Collections.IEnumerator.Current => this.current;
  }
  private sealed class br : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable {
   private int state;
   private object current;
   private IEnumerator<object> steps;
   [System.Diagnostics.DebuggerHidden]
   public br(int a) {
    this.state = a;
   }
   [System.Diagnostics.DebuggerHidden]
   void System.IDisposable.Dispose() {
    if (this.steps != null) this.steps.Dispose();
    this.steps = null;
    this.state = -2;
   }
   bool System.Collections.IEnumerator.MoveNext() {
    if (this.state == 0) {
     this.state = 1;
     this.steps = this.Run();
    }
    if (this.state != 1) return false;
    if (!this.steps.MoveNext()) {
     this.state = -1;
     return false;
    }
    this.current = this.steps.Current;
    return true;
   }
   private IEnumerator<object> Run() {
    Playtest.u tally = new Playtest.u();
    Diagnostics03.enabled = true;
    // A fixed seed makes the shuffle check draw the same numbers on each run.
    System.Random random = new System.Random(41022);
    bool balanced = true;
    // 100 bags of 100 rounds with 4 picks each gives 40,000 picks. A round fails if its four picks
    // are not all different, or if any pick equals the one before it, including across rounds of
    // the same bag; previous resets only per bag. One failure leaves balanced false.
    for (int bagIndex = 0; bagIndex < 100; bagIndex++) {
     VictoryShuffleBag041 bag = new VictoryShuffleBag041();
     int previous = -1;
     for (int round = 0; round < 100; round++) {
      HashSet<int> seen = new System.Collections.Generic.HashSet<int>();
      for (int pick = 0; pick < 4; pick++) {
       int selected = bag.Next(new System.Func<int, int, int>(random.Next));
       if (selected == previous || !seen.Add(selected)) balanced = false;
       previous = selected;
      }
      if (seen.Count != 4) balanced = false;
     }
    }
    Playtest.Log("SHUFFLE041 40000 selections balanced bags/no consecutive repeat=" + balanced.ToString());
    tally.events = 0;
    tally.selected = new System.Collections.Generic.List<int>();
    // The static hook is routed to tally.js for the voice checks, and each later phase logs the
    // change in tally.events since its start.
    NejiVoice.VictoryPlayed = new System.Action<int, int, uint>(tally.js);
    uint[] languages = new uint[]{0u, 1u};
    for (int languageIndex = 0; languageIndex < languages.Length; languageIndex++) {
     uint language = languages[languageIndex];
     // Skin index 0 is named English in file names, and 1 is named Japanese.
     Playtest.b.skinIndex = language;
     tally.selected.Clear();
     int before = tally.events;
     // Wwise output capture runs across all five clears for this skin index and stops after them.
     Playtest.Log("CAPTURE041 language=" + language.ToString() + " result=" + AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(Playtest.Root, "Victory041-" + (language == 0u ? "English" : "Japanese") + ".wav")).ToString());
     for (int clear = 0; clear < 5; clear++) {
      Playtest.Reset();
      CharacterBody target = Playtest.Spawn("WispMaster", Playtest.home + new UnityEngine.Vector3(0f, 3f, 5f), 10f, true);
      yield return new UnityEngine.WaitForSeconds(3f);
      Playtest.Wake(target);
      yield return new UnityEngine.WaitForSeconds(0.15f);
      Playtest.phase = "clear041-" + language.ToString() + "-" + clear.ToString();
      Playtest.weapon.SetNextState(new SixtyFourPalms());
      // Only the first clear per skin index goes through Playtest.Record; the other four just wait
      // the same 5 seconds.
      if (clear == 0) {
       yield return Playtest.Record("Victory041-" + (language == 0u ? "English" : "Japanese"), 5f, false);
      }
      else {
       yield return new UnityEngine.WaitForSeconds(5f);
      }
      Playtest.Remove03(target);
      Playtest.Log(Playtest.phase + " totalEvents=" + (tally.events - before).ToString());
     }
     AkSoundEngine.StopOutputCapture();
     // firstBagUnique asks whether the first four recorded selections all differ. boundaryNoRepeat
     // needs exactly five, with the fifth unlike the fourth. For 2,0,3,1,2 both are true.
     Playtest.Log("POOL041 language=" + language.ToString() + " sequence=" + string.Join<int>(",", tally.selected) + " firstBagUnique=" + (System.Linq.Enumerable.Count<int>(System.Linq.Enumerable.Distinct<int>(System.Linq.Enumerable.Take<int>(tally.selected, 4))) == 4).ToString() + " boundaryNoRepeat=" + (tally.selected.Count == 5 && !(tally.selected[3] == tally.selected[4])).ToString() + " events=" + (tally.events - before).ToString());
    }
    Playtest.Reset();
    int start = tally.events;
    CharacterBody boss = Playtest.Spawn("WispMaster", Playtest.home + new UnityEngine.Vector3(0f, 3f, 5f), 10000f, true);
    yield return new UnityEngine.WaitForSeconds(3f);
    Playtest.Wake(boss);
    Playtest.phase = "cancel041";
    // Jump is held for 0.1 seconds, starting 0.1 seconds after SixtyFourPalms is queued, and
    // events are counted 1 second after release.
    Playtest.weapon.SetNextState(new SixtyFourPalms());
    yield return new UnityEngine.WaitForSeconds(0.1f);
    Playtest.d.jump = true;
    yield return new UnityEngine.WaitForSeconds(0.1f);
    Playtest.d.jump = false;
    yield return new UnityEngine.WaitForSeconds(1f);
    Playtest.Log("CANCEL041 victoryEvents=" + (tally.events - start).ToString());
    Playtest.Remove03(boss);
    Playtest.Reset();
    start = tally.events;
    boss = Playtest.Spawn("WispMaster", Playtest.home + new UnityEngine.Vector3(0f, 3f, 5f), 10000f, true);
    yield return new UnityEngine.WaitForSeconds(3f);
    Playtest.Wake(boss);
    Playtest.phase = "out-of-range041";
    Playtest.weapon.SetNextState(new SixtyFourPalms());
    yield return new UnityEngine.WaitForSeconds(0.1f);
    // 0.1 seconds in, the boss is moved 60 units forward of home, and events are counted after one
    // more second.
    Playtest.SetFoot(boss, Playtest.home + Vector3.forward * 60f);
    yield return new UnityEngine.WaitForSeconds(1f);
    Playtest.Log("INVALID041 victoryEvents=" + (tally.events - start).ToString());
    Playtest.Remove03(boss);
    Playtest.Reset();
    start = tally.events;
    Playtest.phase = "full-budget041";
    boss = Playtest.Spawn("WispMaster", Playtest.home + new UnityEngine.Vector3(0f, 3f, 5f), 10000f, true);
    yield return new UnityEngine.WaitForSeconds(3f);
    Playtest.Wake(boss);
    Playtest.weapon.SetNextState(new SixtyFourPalms());
    // Nothing interrupts this run; events are counted after a 6 second wait.
    yield return new UnityEngine.WaitForSeconds(6f);
    Playtest.Log("FULL041 victoryEvents=" + (tally.events - start).ToString());
    Playtest.Remove03(boss);
    Playtest.Reset();
    start = tally.events;
    Playtest.phase = "priority041";
    // Calls Play directly, with no clear involved. The first pair is counted after 0.1 seconds;
    // then comes a pair whose calls repeat the third argument 1000003, counted under the DEDUPE
    // label.
    NejiVoice voice = Playtest.b.GetComponent<NejiVoice>();
    voice.Play(0, 1, 1000000u, 0u);
    voice.Play(40, 1, 1000001u, 0u);
    yield return new UnityEngine.WaitForSeconds(0.1f);
    Playtest.Log("PRIORITY041 victoryEvents=" + (tally.events - start).ToString());
    voice.Play(99, 1, 1000002u, 0u);
    voice.Play(40, 1, 1000003u, 0u);
    voice.Play(40, 1, 1000003u, 0u);
    yield return new UnityEngine.WaitForSeconds(0.2f);
    Playtest.Log("DEDUPE041 victoryEvents=" + (tally.events - start).ToString());
    // No count is logged for this final call. The static hook is cleared right after, so later
    // victory events no longer reach tally.
    voice.Play(99, 1, 1000004u, 0u);
    NejiVoice.VictoryPlayed = null;
    Playtest.Log("VICTORY041_DONE");
    // Destroys Playtest.d and quits the application, ending the run.
    UnityEngine.Object.Destroy(Playtest.d);
    Application.Quit();
   }
   object System.Collections.Generic.IEnumerator<object>.Current => this.current;
   [System.Diagnostics.DebuggerHidden]
   void System.Collections.IEnumerator.Reset() => throw new System.NotSupportedException();
   object System.Collections.IEnumerator.Current => this.current;
  }
 }
}
