/*
 * Draws a per-player overlay of nearby bodies that pass Combat.Enemy and of available purchase
 * interactables. Update refreshes the cached bodies, the interactables and the Combat.ClearLine
 * results on separate timers, and Mark stores stack counts with expiry times. OnGUI passes the
 * camera that follows this object to Draw, which renders these caches as dots, stack pips and
 * counts, dimmed where the line check failed.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace YoungNeji {
 public class Awareness : UnityEngine.MonoBehaviour {
  public RoR2.CharacterBody body;
  private float scan;
  private float objects;
  private float trace;
  private readonly Dictionary<RoR2.HealthComponent, Tuple<int, float>> marks = new Dictionary<RoR2.HealthComponent, Tuple<int, float>>();
  private readonly Dictionary<RoR2.CharacterBody, bool> occluded = new Dictionary<RoR2.CharacterBody, bool>();
  private List<RoR2.CharacterBody> enemies = new List<RoR2.CharacterBody>();
  private RoR2.PurchaseInteraction[] interactables = new RoR2.PurchaseInteraction[0];
  private GUIStyle style;
  private static Texture2D dot;
  /// <summary>
  /// Base value plus 2.5 per level above 1: level 5 adds 10, and level 1 or lower adds nothing.
  /// </summary>
  public float DetectionRange => Tuning.Awareness.Value + 2.5f * UnityEngine.Mathf.Max(0f, this.body.level - 1f);
  private void Awake() {
   this.body = this.GetComponent<RoR2.CharacterBody>();
   // Built once and shared by all instances. Alpha is clamp01((11 - d) * 1.5) for distance d from
   // the centre: 1 up to about 10.33, 0.75 at 10.5 and 0 from 11 outward, which gives a soft-edged
   // disc.
   if (!dot) {
    dot = new Texture2D(24, 24, TextureFormat.RGBA32, false);
    for (int b = 0; b < 24; b++) for (int c = 0; c < 24; c++) {
      float d = Vector2.Distance(new Vector2(c, b), new Vector2(11.5f, 11.5f));
      dot.SetPixel(c, b, new Color(1f, 1f, 1f, Mathf.Clamp01((11f - d) * 1.5f)));
     }
    dot.Apply();
   }
  }
  public void Mark(RoR2.HealthComponent h, int count) {
   if (!h) return;
   // A count of zero or less clears the entry; any other count replaces it and restarts the expiry
   // window.
   if (count <= 0) this.marks.Remove(h);
   else this.marks[h] = Tuple.Create(count, Time.time + Tuning.StackDuration.Value);
  }
  private void Update() {
   if (!this.body || !this.body.healthComponent || !this.body.healthComponent.alive) return;
   // Timers start at zero, so the first Update runs all three refreshes. The scan keeps at most 40
   // in-range bodies, nearest first. It then prunes occlusion entries for bodies no longer listed,
   // and marks that are dead, destroyed or expired.
   if (Time.time >= this.scan) {
    this.scan = Time.time + 0.2f;
    this.enemies = RoR2.CharacterBody.readOnlyInstancesList.Where(x => x && Combat.Enemy(this.body, x.healthComponent) && (x.corePosition - this.body.corePosition).sqrMagnitude < this.DetectionRange * this.DetectionRange).OrderBy(x => (x.corePosition - this.body.corePosition).sqrMagnitude).Take(40).ToList();
    foreach (var k in this.occluded.Keys.ToArray()) if (!k || !this.enemies.Contains(k)) this.occluded.Remove(k);
    foreach (var k in this.marks.Keys.ToArray()) if (!k || !k.alive || this.marks[k].Item2 < Time.time) this.marks.Remove(k);
   }
   if (Time.time >= this.objects) {
    this.objects = Time.time + 1f;
    // These are the first 20 found, not sorted by distance.
    this.interactables = UnityEngine.Object.FindObjectsOfType<RoR2.PurchaseInteraction>().Where(x => x.available && UnityEngine.Vector3.Distance(x.transform.position, this.body.corePosition) < this.DetectionRange).Take(20).ToArray();
   }
   if (Time.time >= this.trace) {
    this.trace = Time.time + 0.1f;
    foreach (var e in this.enemies) if (e) this.occluded[e] = !Combat.ClearLine(this.body.corePosition, e.corePosition);
   }
  }
  private void OnGUI() {
   if (!this.body || !this.body.healthComponent.alive) return;
   // Draws only when a camera rig follows this object.
   var rig = RoR2.CameraRigController.readOnlyInstancesList.FirstOrDefault(x => x && x.target == this.gameObject);
   if (!rig || !rig.sceneCam) return;
   this.Draw(rig.sceneCam);
  }
  public void Draw(Camera cam) {
   if (this.style == null) {
    this.style = new GUIStyle(GUI.skin.label) {
     fontSize = 15,
     normal = { textColor = new Color(0.9f, 1f, 1f, 1f) },
     alignment = TextAnchor.MiddleCenter
    };
   }
   foreach (var e in this.enemies) {
    if (!e || !e.healthComponent.alive) continue;
    Vector3 p = cam.WorldToScreenPoint(e.corePosition);
    // A non-positive z means the point is behind the camera.
    if (p.z <= 0f) continue;
    int count = this.marks.TryGetValue(e.healthComponent, out Tuple<int, float> value) ? value.Item1 : 0;
    bool block = this.occluded.TryGetValue(e, out bool blocked) && blocked;
    // Visible: 0.98 if marked, 0.78 if not; blocked: 0.36 if marked, 0.22 if not.
    float opacity = block ? count > 0 ? 0.36f : 0.22f : count > 0 ? 0.98f : 0.78f;
    // Screen points count y from the bottom, while GUI rects count it from the top.
    float y = Screen.height - p.y;
    GUI.color = new Color(0.015f, 0.07f, 0.09f, opacity * 0.8f);
    GUI.DrawTexture(new Rect(p.x - 6f, y - 6f, 12f, 12f), dot);
    GUI.color = new Color(0.87f, 0.98f, 1f, opacity);
    GUI.DrawTexture(new Rect(p.x - 4f, y - 4f, 8f, 8f), dot);
    for (int i = 0; i < count; i++) {
     // Pips sit 6 pixels apart, centred on the target: a count of 3 puts them at p.x - 6, p.x and
     // p.x + 6.
     float x = p.x - (count - 1) * 3 + i * 6;
     GUI.color = new Color(0.015f, 0.07f, 0.09f, opacity * 0.8f);
     GUI.DrawTexture(new Rect(x - 3f, y - 18f, 6f, 6f), dot);
     GUI.color = new Color(0.87f, 0.98f, 1f, opacity);
     GUI.DrawTexture(new Rect(x - 2f, y - 17f, 4f, 4f), dot);
    }
    GUI.color = Color.white;
    if (count > 0) GUI.Label(new Rect(p.x - 20f, y + 8f, 40f, 20f), count.ToString(), this.style);
   }
   foreach (var i in this.interactables) {
    if (!i || !i.available) continue;
    Vector3 p = cam.WorldToScreenPoint(i.transform.position + UnityEngine.Vector3.up);
    if (p.z <= 0f) continue;
    GUI.color = new Color(1f, 0.75f, 0.25f, 0.55f);
    GUI.DrawTexture(new Rect(p.x - 3f, Screen.height - p.y - 3f, 6f, 6f), Texture2D.whiteTexture);
   }
   GUI.color = Color.white;
  }
 }
}
