/*
 * While Field01.Stage reports 5, spawns a short streak quad in front of the body every 0.03 s from
 * a pool of 14 and fades each one out over 0.11 s. Slots are reused oldest first. The quads are
 * built lazily as unparented world objects, so OnDestroy removes both them and their meshes.
 */
using RoR2;
using UnityEngine;

namespace YoungNeji;

// 段階 5 の間、施術者の前方に短く光る腕の筋を次々に出す。

public class ArmStreaks01 : MonoBehaviour
{
    public CharacterBody body;

    /// <summary>
    /// Parallel arrays indexed by pool slot.
    /// </summary>
    readonly Transform[] q = new Transform[14];
    readonly MeshRenderer[] r = new MeshRenderer[14];
    readonly float[] born = new float[14];
    readonly Mesh[] meshes = new Mesh[14];
    float next;

    /// <summary>
    /// The quad spans x from 0 to 1, so scaling x lengthens the streak out from its origin; the
    /// bounds are set by hand.
    /// </summary>
    static Mesh ArmQuad()
    {
        var m = new Mesh { name = "Neji arm streak" };
        m.vertices = new[] { new Vector3(0, -0.5f, 0), new Vector3(1, -0.5f, 0), new Vector3(0, 0.5f, 0), new Vector3(1, 0.5f, 0) };
        m.uv = new[] { new Vector2(0.05f, 0.76f), new Vector2(0.98f, 0.76f), new Vector2(0.05f, 0.92f), new Vector2(0.98f, 0.92f) };
        m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        m.RecalculateNormals();
        m.bounds = new Bounds(Vector3.right * 0.5f, Vector3.one * 1.2f);
        return m;
    }

    void Update()
    {
        // Removes only this component, and OnDestroy then clears the pool.
        if (!body) { Destroy(this); return; }
        bool show = Field01.Stage(body) == 5;
        var cam = StormFx.View();
        if (show && Time.time >= next)
        {
            next = Time.time + 0.03f;
            // Picks the slot with the oldest spawn time. Unused slots have time 0, so they fill
            // first; with 0.03 s spacing and 0.11 s life, about four streaks show at once.
            int k = System.Array.IndexOf(born, System.Linq.Enumerable.Min(born));
            if (!q[k])
            {
                meshes[k] = ArmQuad();
                q[k] = StormFx.Part(null, "Neji 32-palm arm streak", meshes[k], Fix1.armMat);
                r[k] = q[k].GetComponent<MeshRenderer>();
            }
            born[k] = Time.time;
            var fwd = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            var side = Vector3.Cross(Vector3.up, fwd).normalized;
            var origin = body.corePosition + fwd * 0.15f + side * Random.Range(-0.35f, 0.35f) + Vector3.up * Random.Range(-0.25f, 0.35f);
            var longAxis = (fwd + side * Random.Range(-0.35f, 0.35f) + Vector3.up * Random.Range(-0.2f, 0.2f)).normalized;
            // 進行向きは長軸に直交（カメラから見て上下を取る）
            var dir = Vector3.ProjectOnPlane(cam ? (cam.transform.position - origin).normalized : -fwd, longAxis).normalized;
            // Falls back when the camera lies almost on the long axis and the projection
            // collapses.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.up;
            q[k].position = origin;
            q[k].rotation = Quaternion.LookRotation(-dir, Vector3.Cross(dir, longAxis));
            // The forward axis faces away from dir, and the up axis is the cross of −dir and
            // longAxis, which leaves local x, the streak's length, along longAxis.
            q[k].rotation = Quaternion.LookRotation(-dir, Vector3.Cross(-dir, longAxis));
            // x sets the length (1.1 to 1.6) and y the thickness.
            q[k].localScale = new Vector3(Random.Range(1.1f, 1.6f), Random.Range(0.3f, 0.45f), 1);
        }
        for (int k = 0; k < q.Length; k++)
        {
            if (!q[k]) continue;
            float u = (Time.time - born[k]) / 0.11f;
            bool on = u < 1;
            // Expired quads are hidden rather than destroyed, so their slot can be reused.
            q[k].gameObject.SetActive(on);
            // RGB above 1 and alpha falling from 0.9 to 0 over the lifetime.
            if (on) StormFx.Tint(r[k], new Color(0.7f, 1.1f, 1.4f, (1 - u) * 0.9f));
        }
    }

    void OnDestroy()
    {
        for (int k = 0; k < q.Length; k++)
        {
            if (q[k]) Destroy(q[k].gameObject);
            if (meshes[k]) Destroy(meshes[k]);
        }
    }
}
