/*
 * Draws short bent streaks between two points, shrinking their width to zero over 0.18 s before
 * the object is destroyed.
 */
using UnityEngine;
namespace YoungNeji
{
    public class CounterStreak : MonoBehaviour
    {
        /// <summary>
        /// Count of live streaks: Emit refuses new ones at 16, and OnDestroy decrements it.
        /// </summary>
        static int live;
        LineRenderer line; float born;
        void OnDestroy() { live--; }
        public static void Emit(Vector3 start, Vector3 end)
        {
            if (live >= 16) return;
            live++;
            var o = new GameObject("Neji chakra counter streak");
            var s = o.AddComponent<CounterStreak>(); s.born = Time.time;
            s.line = o.AddComponent<LineRenderer>();
            s.line.sharedMaterial = Feedback.glow;
            s.line.positionCount = 3;
            // Raising the midpoint by 0.25 units bends the line into a slight arc.
            s.line.SetPositions(new[] { start, Vector3.Lerp(start, end, .5f) + Vector3.up * .25f, end });
            s.line.startColor = new Color(.7f, .95f, 1f, .9f); s.line.endColor = new Color(.4f, .8f, 1f, .5f);
            s.line.widthMultiplier = .12f;
            Destroy(o, .18f);
        }
        void Update() { line.widthMultiplier = .12f * Mathf.Clamp01(1f - (Time.time - born) / .18f); }
    }
}
