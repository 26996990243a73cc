/*
 * Emits a burst of 22 stretched spark particles at a point. They spread mostly across the plane
 * perpendicular to the given normal, with a small push along it. The shared particle system is
 * created on the first call, kept across scene loads and recreated if it has been destroyed.
 */
using UnityEngine;

namespace YoungNeji;

// 弾き返した地点で、法線に沿った面へ火花を散らす。

public static class ReflectSparks01
{
    static ParticleSystem? ps;
    public static void Emit(Vector3 at, Vector3 normal)
    {
        if (!ps)
        {
            var go = new GameObject("Neji reflect sparks");
            Object.DontDestroyOnLoad(go);
            ps = StormFx.Particles(go.transform, "sparks", StormFx.hitMat, 128);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.045f; r.lengthScale = 1.4f;
            var m = ps.main; m.gravityModifier = 0.4f;
        }
        var p = new ParticleSystem.EmitParams();
        for (int k = 0; k < 22; k++)
        {
            // A random direction flattened onto the plane. If the random vector lies along the
            // normal, the result is zero and the spark moves only along the normal.
            var v = Vector3.ProjectOnPlane(Random.onUnitSphere, normal).normalized;
            p.position = at;
            // Speed is 8 to 15 across the plane plus 0.5 to 3 along the normal.
            p.velocity = v * Random.Range(8f, 15f) + normal * Random.Range(0.5f, 3f);
            p.startSize = Random.Range(0.09f, 0.18f);
            p.startLifetime = Random.Range(0.16f, 0.3f);
            // Every third spark (k = 0, 3, …, 21), 8 of the 22, is white; the rest are pale cyan.
            p.startColor = k % 3 == 0 ? Color.white : new Color(0.55f, 0.92f, 1f, 1f);
            ps.Emit(p, 1);
        }
    }
}
