/*
 * Once 2.5 s have passed and a camera and StormFx.sphere exist, draws every known effect material
 * on a tiny mesh 1.5 units in front of the camera with a zero-alpha tint. This continues for four
 * frames, so first real use does not stall. On the first of those frames it also prebuilds the
 * chakra effects, emits one near-invisible particle per particle material and creates a trail and
 * a line renderer. Those extras sit under a temporary object destroyed after 0.4 s; after the
 * fourth frame the component logs and removes itself.
 */
using System.Linq;
using RoR2;
using UnityEngine;

namespace YoungNeji;

// 開始から 2.5 秒後、カメラ前に極小・透明で全メッシュと全マテリアルを数フレーム描き、
// パーティクル・トレイル・ラインの初回描画も済ませておく。

public class Prewarm02 : MonoBehaviour
{
    public CharacterBody body;
    float born;
    int frames;
    GameObject? parts;
    void Start() => born = Time.time;

    void LateUpdate()
    {
        if (!body) { Destroy(this); return; }
        var cam = StormFx.View();
        if (Time.time - born < 2.5f || !cam || !StormFx.sphere) return;
        var at = cam.transform.position + cam.transform.forward * 1.5f;
        var m = Matrix4x4.TRS(at, cam.transform.rotation, Vector3.one * 0.03f);
        var pb = new MaterialPropertyBlock();
        // A property block sets zero alpha for these draws only, leaving the shared materials
        // untouched.
        pb.SetColor("_TintColor", new Color(1f, 1f, 1f, 0f));
        var meshes = new[] { StormFx.sphere, Fix1.shellMesh[0], Fix1.streakSphere, Fix1.smearSheet, Fix1.quad, StormFx.crescent, StormFx.fan, StormFx.disc, StormFx.burst };
        // Where(x => x) drops materials that are null or destroyed.
        var mats = new[] { StormFx.sphereBodyMat, StormFx.sphereMat, StormFx.crescentMat, StormFx.smallMat, StormFx.fanMat, StormFx.coreMat, StormFx.burstMat, StormFx.dustMat, StormFx.chipMat, StormFx.gougeMat, StormFx.smokeMat, StormFx.smoke2Mat, StormFx.hitMat, StormFx.ringMat, StormFx.overlayMat, StormFx.trailMat, StormFx.ghostMat }.Concat(Fix1.All).Where(x => x).ToArray();
        for (int k = 0; k < mats.Length; k++)
            Graphics.DrawMesh(meshes[k % meshes.Length], m, mats[k], 0, cam, 0, pb, false, false);

        // パーティクルはマテリアルごとに 1 系統を作る。
        if (frames == 0)
        {
            var chakra = ChakraBody01.For(body);
            if (chakra)
            {
                chakra.Prebuild();
                chakra.forceFrames = 6;
            }
            parts = new GameObject("Neji Pass01 draw warm-up");
            parts.transform.position = at;
            var pmats = new Material[] { StormFx.hitMat, Fix1.puffDustMat, Fix1.puffSmokeMat, StormFx.chipMat, StormFx.dustMat };
            for (int k = 0; k < pmats.Length; k++)
            {
                var mat = pmats[k];
                var ps = StormFx.Particles(parts.transform, "warm particles", mat, 4);
                // Matches the stretched renderer set up in ReflectSparks01, so the same render
                // path gets warmed.
                if (mat == StormFx.hitMat)
                {
                    var r = ps.GetComponent<ParticleSystemRenderer>();
                    r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.04f; r.lengthScale = 1.5f;
                }
                var p = new ParticleSystem.EmitParams();
                p.position = at; p.velocity = cam.transform.right * 0.01f;
                // Alpha 0.004 keeps the particle practically invisible while still being drawn.
                p.startSize = 0.01f; p.startLifetime = 0.3f; p.startColor = (Color32)new Color(1f, 1f, 1f, 0.004f);
                ps.Emit(p, 1);
            }
            var tr0 = new GameObject("warm trail");
            tr0.transform.SetParent(parts.transform, false);
            var tr = tr0.AddComponent<TrailRenderer>();
            tr.sharedMaterial = StormFx.trailMat; tr.time = 0.1f; tr.widthMultiplier = 0.001f;
            var lr0 = new GameObject("warm line");
            lr0.transform.SetParent(parts.transform, false);
            var lr = lr0.AddComponent<LineRenderer>();
            lr.sharedMaterial = Fix1.lineGlowMat;
            lr.positionCount = 2; lr.useWorldSpace = true;
            lr.SetPosition(0, at); lr.SetPosition(1, at + cam.transform.right * 0.01f);
            lr.widthMultiplier = 0.001f;
            var tcol = new Color(1f, 1f, 1f, 0.004f);
            lr.startColor = lr.endColor = tcol;
            Destroy(parts, 0.4f);
        }
        // Draws happen for four LateUpdate calls, and the particle, trail and line setup happens
        // only on the first.
        if (++frames >= 4) { Plugin.instance.Log.LogInfo($"NEJI_FIX1 draw prewarm done mats={mats.Length} t={Time.time - born:F1}"); Destroy(this); }
    }
}
