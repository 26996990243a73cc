/*
 * Tracks nearby enemies and available purchase objects for the locally controlled body, within a
 * radius that grows with level, and draws screen markers for them. Update refreshes three caches
 * on separate timers: enemies every 0.2 s (which also prunes stale occlusion and mark entries),
 * purchase objects every second, and line of sight every 0.1 s. Other code calls Mark to set or
 * clear a target's stack count with an expiry. Draw reads those counts to set marker brightness
 * and stack pips, and OnGUI supplies the camera of the rig that targets this object.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
namespace YoungNeji
{
    public class Awareness : MonoBehaviour
    {
        public CharacterBody body;
        /// <summary>
        /// The value holds the stack count and its expiry time; the enemy scan drops expired, dead
        /// or destroyed entries.
        /// </summary>
        readonly Dictionary<HealthComponent, System.Tuple<int, float>> marks =
            new Dictionary<HealthComponent, System.Tuple<int, float>>();
        /// <summary>
        /// True when the last trace found the line blocked; keys are trimmed to the current enemy
        /// list on each scan.
        /// </summary>
        readonly Dictionary<CharacterBody, bool> occluded = new Dictionary<CharacterBody, bool>();
        List<CharacterBody> enemies = new List<CharacterBody>();
        PurchaseInteraction[] interactables = new PurchaseInteraction[0];
        float scan, objects, trace;
        GUIStyle style;
        static Texture2D dot;
        /// <summary>
        /// With base B, level 1 gives B and level 5 gives B + 10; Max stops levels below 1 from
        /// shrinking the range.
        /// </summary>
        public float DetectionRange { get { return Tuning.Awareness.Value + 2.5f * Mathf.Max(0f, body.level - 1); } }
        void Awake()
        {
            body = GetComponent<CharacterBody>();
            // The texture is static, so it is built only once for all instances.
            if (dot) return;
            dot = new Texture2D(24, 24, TextureFormat.RGBA32, false);
            for (int y = 0; y < 24; y++)
                for (int x = 0; x < 24; x++)
                {
                    // 11.5 is the centre of the 0 to 23 pixel grid; alpha stays 1 out to a
                    // distance of about 10.33 and fades to 0 at 11, giving a soft round dot.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(11.5f, 11.5f));
                    dot.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((11 - d) * 1.5f)));
                }
            dot.Apply();
        }
        public void Mark(HealthComponent h, int count)
        {
            if (!h) return;
            // A count of zero or less clears the entry.
            if (count <= 0) marks.Remove(h);
            else marks[h] = System.Tuple.Create(count, Time.time + Tuning.StackDuration.Value);
        }
        void Update()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            if (Time.time >= scan)
            {
                scan = Time.time + 0.2f;
                // Keeps at most the 40 nearest enemies, sorted nearest first.
                enemies = CharacterBody.readOnlyInstancesList.Where(x => x && Combat.Enemy(body, x.healthComponent) &&
                    (x.corePosition - body.corePosition).sqrMagnitude < DetectionRange * DetectionRange)
                    .OrderBy(x => (x.corePosition - body.corePosition).sqrMagnitude).Take(40).ToList();
                foreach (var h in occluded.Keys.ToArray()) if (!h || !enemies.Contains(h)) occluded.Remove(h);
                foreach (var h in marks.Keys.ToArray()) if (!h || !h.alive || marks[h].Item2 < Time.time) marks.Remove(h);
            }
            if (Time.time >= objects)
            {
                objects = Time.time + 1f;
                interactables = FindObjectsOfType<PurchaseInteraction>().Where(x => x.available &&
                    Vector3.Distance(x.transform.position, body.corePosition) < DetectionRange).Take(20).ToArray();
            }
            if (Time.time >= trace)
            {
                trace = Time.time + 0.1f;
                foreach (var e in enemies) if (e) occluded[e] = !Combat.ClearLine(body.corePosition, e.corePosition);
            }
        }
        void OnGUI()
        {
            if (!body || !body.healthComponent.alive) return;
            var rig = CameraRigController.readOnlyInstancesList.FirstOrDefault(x => x && x.target == gameObject);
            if (!rig || !rig.sceneCam) return;
            Draw(rig.sceneCam);
        }
        public void Draw(Camera cam)
        {
            if (style == null) { style = new GUIStyle(GUI.skin.label); style.fontSize = 15; style.normal.textColor = new Color(.9f, 1, 1, 1); style.alignment = TextAnchor.MiddleCenter; }
            foreach (var e in enemies)
                if (e && e.healthComponent.alive)
                {
                    var p = cam.WorldToScreenPoint(e.corePosition);
                    // A z of zero or less means the point is behind the camera.
                    if (p.z <= 0) continue;
                    int count = marks.TryGetValue(e.healthComponent, out System.Tuple<int, float> mark) ? mark.Item1 : 0;
                    bool blocked = occluded.TryGetValue(e, out bool b) && b;
                    // Screen points have their origin at the bottom left but GUI rects start at
                    // the top left, hence the flip. Alpha is .98 for marked and .78 for unmarked
                    // targets in clear view, and .36 or .22 when blocked.
                    float a = blocked ? (count > 0 ? .36f : .22f) : (count > 0 ? .98f : .78f), y = Screen.height - p.y;
                    GUI.color = new Color(.015f, .07f, .09f, a * .8f); GUI.DrawTexture(new Rect(p.x - 6, y - 6, 12, 12), dot);
                    GUI.color = new Color(.87f, .98f, 1, a); GUI.DrawTexture(new Rect(p.x - 4, y - 4, 8, 8), dot);
                    for (int i = 0; i < count; i++)
                    {
                        // Pips are centred over the marker: for 3 stacks, x offsets are -6, 0 and
                        // +6.
                        float x = p.x - (count - 1) * 3 + i * 6;
                        GUI.color = new Color(.015f, .07f, .09f, a * .8f); GUI.DrawTexture(new Rect(x - 3, y - 18, 6, 6), dot);
                        GUI.color = new Color(.87f, .98f, 1, a); GUI.DrawTexture(new Rect(x - 2, y - 17, 4, 4), dot);
                    }
                    GUI.color = Color.white;
                    if (count > 0) GUI.Label(new Rect(p.x - 20, y + 8, 40, 20), count.ToString(), style);
                }
            foreach (var i in interactables)
                if (i && i.available)
                {
                    var p = cam.WorldToScreenPoint(i.transform.position + Vector3.up);
                    if (p.z <= 0) continue;
                    GUI.color = new Color(1, .75f, .25f, .55f); GUI.DrawTexture(new Rect(p.x - 3, Screen.height - p.y - 3, 6, 6), Texture2D.whiteTexture);
                }
            GUI.color = Color.white;
        }
    }
}
