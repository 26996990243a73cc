/*
 * Builds and animates the fighter's chakra effects from Unity objects created in code.
 * PalmTrails01 hangs trail renderers on the hand bones. Converge01 is refreshed by repeated Drive
 * calls during a charge and shows a growing palm point with inward streaks. FinalBlast01 spawns a
 * standalone object that poses its meshes, rings and particles from its age and destroys itself
 * after 1.15 s. Every entry point calls StormFx.Prepare before using the shared meshes and
 * materials. The blast also triggers a hit effect, a camera shake and a HitStop01 on the nearest
 * other body, which pauses that body's animator and then restores its speed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace YoungNeji
{
    // Thin translucent chakra streaks on both hands —
    // continuous trail geometry rather than particle dust.
    public class PalmTrails01 : MonoBehaviour
    {
        /// <summary>
        /// Adds the component to the owner even when the body or model is missing, so callers
        /// always get one back. A trail is made for every child transform named exactly hand.R or
        /// hand.L, so duplicate bones each get their own.
        /// </summary>
        public static PalmTrails01 Attach(RoR2.CharacterBody b, Transform owner)
        {
            StormFx.Prepare();
            PalmTrails01 p = owner.gameObject.AddComponent<PalmTrails01>();
            if (!b || !b.modelLocator || !b.modelLocator.modelTransform) return p;
            foreach (Transform c in b.modelLocator.modelTransform.GetComponentsInChildren<Transform>().Where(x => x.name == "hand.R" || x.name == "hand.L"))
            {
                GameObject go = new GameObject("Neji palm chakra trail");
                // With worldPositionStays false the trail sits at the bone's origin and records
                // the hand's path as it moves.
                go.transform.SetParent(c, false);
                var tr = go.AddComponent<TrailRenderer>();
                tr.sharedMaterial = StormFx.trailMat;
                // Keeps 0.2 s of history, adds a point only after 0.03 m of movement, and tapers
                // linearly from 0.34 wide at the head to zero at the tail.
                tr.time = 0.2f;
                tr.minVertexDistance = 0.03f;
                tr.widthCurve = AnimationCurve.Linear(0f, 0.34f, 1f, 0f);
                Gradient g = new Gradient();
                // Colour runs from white at the hand to pale blue at the tail while alpha falls
                // from 1 to 0, so each streak fades along its length.
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.45f, 0.85f, 1f), 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                tr.colorGradient = g;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The list lets OnDestroy remove the trail objects, which live under the hand
                // bones and not under this component's object.
                p.trails.Add(tr);
            }
            // Only reached when the model check passed, because the early return above skips it.
            ArmStreaks01 arms = p.gameObject.AddComponent<ArmStreaks01>();
            arms.body = b;
            return p;
        }
        /// <summary>
        /// Destroying the component does not remove objects parented to the hand bones, so they are
        /// destroyed here. The null check skips trails that were already destroyed with the model.
        /// </summary>
        void OnDestroy() { foreach (TrailRenderer t in trails) if (t) Destroy(t.gameObject); }
        readonly List<TrailRenderer> trails = new List<TrailRenderer>();
    }

    // Particles stream to the right palm while a tight glowing point condenses
    // and brightens with the charge progress.
    public class Converge01 : MonoBehaviour
    {
        /// <summary>
        /// Right hand bone, looked up on the first Set and reused afterwards.
        /// </summary>
        Transform hand;
        Transform point;
        MeshRenderer pr;
        ParticleSystem streaks;
        /// <summary>
        /// Charge progress from the caller, used only as a Mathf.Lerp factor, so values outside 0
        /// to 1 act as the nearest end.
        /// </summary>
        float progress;

        /// <summary>
        /// Finds or adds the single Converge01 on the body object and stores the progress t. Does
        /// nothing when the body has no model.
        /// </summary>
        public static void Drive(RoR2.CharacterBody b, float t)
        {
            if (!b || !b.modelLocator || !b.modelLocator.modelTransform) return;
            Converge01 c = b.GetComponent<Converge01>() ?? b.gameObject.AddComponent<Converge01>();
            c.Set(b, t);
        }
        void Set(RoR2.CharacterBody b, float t)
        {
            StormFx.Prepare();
            // If no child is named hand.R, every call returns here. The point is then never
            // created, and LateUpdate stays idle.
            if (!hand) hand = b.modelLocator.modelTransform.GetComponentsInChildren<Transform>().FirstOrDefault(x => x.name == "hand.R");
            if (!hand) return;
            // The point and the streak emitter are built once, parented to the hand so they follow
            // it.
            if (!point)
            {
                point = StormFx.Part(hand, "Neji final palm point", StormFx.disc, StormFx.coreMat);
                pr = point.GetComponent<MeshRenderer>();
                streaks = StormFx.Particles(hand, "Neji converging chakra", StormFx.hitMat, 64, false);
                var r = streaks.GetComponent<ParticleSystemRenderer>();
                // Stretch mode draws each particle along its velocity, so the inward-flying
                // particles read as short lines.
                r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.05f; r.lengthScale = 2f;
            }
            // LateUpdate shows the effect only within 0.12 s of this stamp. When the Drive calls
            // stop, the effect hides with no explicit end call.
            driven = Time.time;
            progress = t;
        }
        void LateUpdate()
        {
            if (!point) return;
            // Example: with driven at 10.00 and the frame at 10.13, the gap of 0.13 exceeds 0.12,
            // so the point is hidden and nothing is emitted.
            bool on = Time.time - driven < 0.12f;
            point.gameObject.SetActive(on);
            if (!on) return;
            Camera c = StormFx.View();
            // Aims the disc at the camera and then adds a fixed 90° yaw. The blast's contact flash
            // uses the same pair.
            if (c) point.rotation = Quaternion.LookRotation(c.transform.position - point.position) * Quaternion.Euler(0f, 90f, 0f);
            // World size grows from 0.08 to 0.45 with progress. Dividing by the hand's lossy scale
            // cancels the bone's scaling, and the 0.01 floor avoids division by zero. Example:
            // progress 0.5 and hand scale 2 give 0.265 / 2 = 0.1325.
            point.localScale = Vector3.one * Mathf.Lerp(0.08f, 0.45f, progress) / Mathf.Max(0.01f, hand.lossyScale.x);
            StormFx.Tint(pr, new Color(1f, 1f, 1f, Mathf.Lerp(0.5f, 1f, progress)));
            var e = new ParticleSystem.EmitParams();
            // Each frame, two particles spawn on a 1.4 m sphere around the hand and fly straight
            // at it. With a 0.17 s lifetime they travel 1.19 m at 7 m/s, dying just short of the
            // palm, and 2.04 m at 12 m/s, passing through it.
            for (int i = 0; i < 2; i++)
            {
                Vector3 d = Random.onUnitSphere;
                e.position = hand.position + d * 1.4f; e.velocity = -d * Mathf.Lerp(7f, 12f, progress);
                e.startLifetime = 0.17f; e.startSize = 0.07f; e.startColor = new Color(0.7f, 0.95f, 1f, 0.9f);
                streaks.Emit(e, 1);
            }
        }
        /// <summary>
        /// Set overwrites this in the same call that first creates the point.
        /// </summary>
        float driven = -1f;
    }

    // Final palm blast: a forward chakra body with travelling shock rings and an
    // air rush, plus a ground ring and dust where there is ground below.
    public class FinalBlast01 : MonoBehaviour
    {
        /// <summary>
        /// Takes the flat direction from source to exitPoint and bends it away from the camera's
        /// horizontal view direction when it points too far toward or along that direction. It then
        /// tilts the result slightly up. exit receives the exit point, moved when the direction is
        /// bent. A flat offset shorter than 0.1 m falls back to world forward.
        /// </summary>
        public static Vector3 SceneDirection(Vector3 exitPoint, Vector3 source, out Vector3 exit)
        {
            Vector3 outDir = exitPoint - source; outDir.y = 0f;
            // Normalize runs on every path, including the fallback.
            if (outDir.sqrMagnitude < 0.01f) outDir = Vector3.forward; outDir.Normalize();
            exit = exitPoint;
            // Turn the blast off the camera's view axis so it stays readable.
            Camera cam = StormFx.View();
            if (cam && exitPoint.y > -500f)
            {
                // The camera's forward flattened onto the ground plane. along is the blast's
                // cosine with it.
                Vector3 toCam = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
                float along = Vector3.Dot(outDir, toCam);
                // Below 0.3 (about 73° from the view direction), the blast is turned in 15° steps,
                // at most 14, toward a vector 45° between the view and the side the blast leans
                // to. Example: a blast aimed straight at the viewer starts at 180° and needs 8
                // steps to reach 60°, the first angle whose cosine is above 0.3.
                if (along < 0.3f)
                {
                    // blast points back toward the camera: swing it sideways and forward
                    Vector3 side = Vector3.Cross(Vector3.up, toCam);
                    float sgn = Vector3.Dot(outDir, side) >= 0f ? 1 : -1;
                    Vector3 curve = (side * sgn + toCam).normalized;
                    // The anchor lies 0.6 m back along the original direction, and the exit is
                    // re-placed 0.6 m along the new one. The blast therefore swings about the
                    // anchor rather than about the exit.
                    Vector3 anchor = exitPoint - outDir * 0.6f;
                    for (int i = 0; i < 14 && Vector3.Dot(outDir, toCam) < 0.3f; i++)
                        outDir = Vector3.RotateTowards(outDir, curve, Mathf.Deg2Rad * 15f, 0f);
                    exit = anchor + outDir * 0.6f;
                }
                else if (along > 0.65f)
                {
                    // Above 0.65 (about 49°), the blast is turned in 10° steps, at most 10, toward
                    // the side it already leans to. Example: a blast running straight along the
                    // view needs 5 steps, reaching 50°.
                    Vector3 side = Vector3.Cross(Vector3.up, toCam);
                    float sgn = Vector3.Dot(outDir, side) >= 0f ? 1 : -1;
                    Vector3 anchor = exitPoint - outDir * 0.6f;
                    for (int i = 0; i < 10 && Vector3.Dot(outDir, toCam) > 0.65f; i++)
                        outDir = Vector3.RotateTowards(outDir, side * sgn, Mathf.Deg2Rad * 10f, 0f);
                    exit = anchor + outDir * 0.6f;
                }
            }
            // The 0.08 upward component raises the result by about 4.6°.
            return (outDir + Vector3.up * 0.08f).normalized;
        }
        /// <summary>
        /// The blast object is not parented to the caller. It is placed at the possibly moved exit,
        /// faces the final direction, and removes itself from Update.
        /// </summary>
        public static void Emit(Vector3 exitPoint, Vector3 source, float scale)
        {
            StormFx.Prepare();
            GameObject go = new GameObject("Neji final chakra blast");
            FinalBlast01 b = go.AddComponent<FinalBlast01>();
            // The out argument writes the adjusted exit straight into the field, so both dir and
            // exit are set before Build reads them.
            b.dir = SceneDirection(exitPoint, source, out b.exit);
            go.transform.position = b.exit;
            go.transform.rotation = Quaternion.LookRotation(b.dir);
            b.Build(scale);
        }
        Vector3 dir;
        Vector3 exit;
        float born;
        /// <summary>
        /// Result of InsideFade, refreshed every frame and multiplied into most alphas.
        /// </summary>
        float camFade = 1f;
        Transform body, inner, groundRing, flash, air;
        Transform[] rings = new Transform[3];
        MeshRenderer flashR, bodyR, innerR, groundR, airR;
        MeshRenderer[] ringR = new MeshRenderer[3];
        Mesh bodyMesh;
        /// <summary>
        /// Vertex positions of the body mesh copy, read each frame to compute the per-vertex alpha
        /// stored in cols.
        /// </summary>
        Vector3[] dirs;
        Color[] cols;
        ParticleSystem jets;
        LineRenderer lineRing6;
        ParticleSystem dust;
        /// <summary>
        /// Set only when the downward ray hits world geometry. The ground ring, line ring and dust
        /// exist only in that case, and Update checks their references before touching them.
        /// </summary>
        bool grounded;
        Vector3 ground;

        // two crossed quads flaring forward, shared by all blasts
        static Mesh cone;
        static Mesh Cone()
        {
            if (cone) return cone;
            cone = new Mesh { name = "Neji blast air-rush cone" };
            var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            for (int f = 0; f < 2; f++)
            {
                int o = v.Count;
                Vector3 tan = f == 0 ? Vector3.right : Vector3.up;
                // One quad lies in the horizontal plane and one in the vertical plane. Each is
                // 0.24 wide at the origin and 1.0 wide at z = 1.
                v.Add(-tan * 0.12f); v.Add(tan * 0.12f); v.Add(-tan * 0.5f + Vector3.forward); v.Add(tan * 0.5f + Vector3.forward);
                u.Add(new Vector2(0f, 1f)); u.Add(new Vector2(1f, 1f)); u.Add(new Vector2(0f, 0f)); u.Add(new Vector2(1f, 0f));
                t.Add(o); t.Add(o + 2); t.Add(o + 1); t.Add(o + 1); t.Add(o + 2); t.Add(o + 3);
            }
            cone.vertices = v.ToArray(); cone.uv = u.ToArray(); cone.triangles = t.ToArray();
            // The explicit bounds span z -0.1 to 1.1 and x, y ±0.6, which enclose both quads for
            // culling.
            cone.RecalculateNormals(); cone.bounds = new Bounds(Vector3.forward * 0.5f, Vector3.one * 1.2f);
            DontDestroyOnLoad(cone);
            return cone;
        }

        /// <summary>
        /// Creates every part, fires the one-shot bursts, hit effect, shake and hit-stop, then runs
        /// Update once so the first rendered frame already shows posed parts.
        /// </summary>
        void Build(float scale)
        {
            born = Time.time;
            // The sphere is copied per blast because Update writes vertex colours into it.
            // OnDestroy frees this copy.
            bodyMesh = Instantiate(StormFx.sphere);
            dirs = bodyMesh.vertices;
            cols = new Color[dirs.Length];
            body = StormFx.Part(transform, "blast body", bodyMesh, StormFx.sphereMat);
            bodyR = body.GetComponent<MeshRenderer>();
            // The core shares the same mesh copy, so it gets the same per-vertex alpha.
            inner = StormFx.Part(transform, "blast core", bodyMesh, StormFx.coreMat);
            innerR = inner.GetComponent<MeshRenderer>();
            air = StormFx.Part(transform, "blast air rush", Cone(), Fix1.airMat);
            airR = air.GetComponent<MeshRenderer>();
            for (int i = 0; i < 3; i++)
            {
                rings[i] = StormFx.Part(transform, "travelling shock ring", StormFx.burst, StormFx.burstMat);
                ringR[i] = rings[i].GetComponent<MeshRenderer>();
            }
            // brief stretched impact crackle
            jets = StormFx.Particles(transform, "blast jets", StormFx.hitMat, 128, false);
            var jr = jets.GetComponent<ParticleSystemRenderer>();
            jr.renderMode = ParticleSystemRenderMode.Stretch; jr.velocityScale = 0.045f; jr.lengthScale = 2.5f;
            var e = new ParticleSystem.EmitParams();
            // 70 streaks leave the exit in a loose cone around dir. The integer Random.Range
            // yields speeds of 18 to 37. Every fourth streak is white.
            for (int i = 0; i < 70; i++)
            {
                Vector3 d = (dir + Random.insideUnitSphere * 0.3f).normalized;
                e.position = exit; e.velocity = d * Random.Range(18, 38); e.startLifetime = Random.Range(0.2f, 0.38f);
                e.startSize = Random.Range(0.3f, 0.65f); e.startColor = i % 4 == 0 ? Color.white : new Color(0.55f, 0.9f, 1f, 0.95f);
                jets.Emit(e, 1);
            }
            // Raycast — ground within reach below the exit gets the ring and dust.
            if (Physics.Raycast(exit + Vector3.up, Vector3.down, out RaycastHit hit, 6f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                grounded = true;
                ground = hit.point;
                // Placed in world space with a flat 90° X rotation and then parented keeping its
                // world pose, so the blast's own rotation does not tilt it.
                groundRing = StormFx.Part(null, "final 6 m ground ring", StormFx.burst, StormFx.burstMat);
                groundRing.position = ground + Vector3.up * 0.08f; groundRing.rotation = Quaternion.Euler(90f, 0f, 0f);
                groundR = groundRing.GetComponent<MeshRenderer>();
                groundRing.SetParent(transform, true);
                // wire ring at the exact 6 m XZ radius
                GameObject lr = new GameObject("final 6 m line ring") { transform = { position = ground + Vector3.up * 0.06f } };
                lr.transform.SetParent(transform, true);
                LineRenderer l = lr.AddComponent<LineRenderer>();
                l.useWorldSpace = false; l.loop = true; l.positionCount = 72;
                l.sharedMaterial = Fix1.lineGlowMat; l.widthMultiplier = 0.35f; l.alignment = LineAlignment.TransformZ;
                lr.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                for (int i = 0; i < 72; i++) { float ang = i * Mathf.PI * 2f / 72f; l.SetPosition(i, new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * 6f); }
                lineRing6 = l;
                // dust burst on the ground: outward and forward velocity,
                // tan-gray puffs
                dust = StormFx.Particles(transform, "final dust burst", Fix1.puffDustMat, 48, false);
                var dm = dust.main; dm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                var dc = dust.colorOverLifetime; dc.enabled = true;
                var gg = new Gradient();
                // Alpha rises over the first 10% of life and then falls to zero. The colour keys
                // are white, so each particle's tan start colour shows unchanged.
                gg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
                dc.color = gg;
                var de = new ParticleSystem.EmitParams();
                for (int i = 0; i < 26; i++)
                {
                    float an = Random.value * Mathf.PI * 2f;
                    Vector3 rd = new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an));
                    // Puffs start on a 0.8 m ring, 0.2 m above the hit point. They push outward at
                    // 4 to 8, along dir at 1 to 4 and upward at 0.5 to 2 m/s.
                    de.position = ground + rd * 0.8f + Vector3.up * 0.2f;
                    de.velocity = rd * Random.Range(4, 9) + dir * Random.Range(1, 5) + Vector3.up * Random.Range(0.5f, 2f);
                    de.startLifetime = Random.Range(0.45f, 0.75f); de.startSize = Random.Range(0.8f, 1.6f);
                    float tan = Random.Range(0.6f, 0.82f);
                    // Weighting red over green over blue turns a gray level into tan. At 0.7 this
                    // gives about (0.735, 0.658, 0.546).
                    de.startColor = new Color(tan * 1.05f, tan * 0.94f, tan * 0.78f, 0.9f);
                    dust.Emit(de, 1);
                }
            }
            // Receives a point 0.5 m back along the blast and the reversed blast direction.
            ChakraHit01.Emit(exit - dir * 0.5f, -dir, 2.6f);
            // contact flash
            flash = StormFx.Part(transform, "final contact flash", StormFx.disc, StormFx.coreMat);
            flashR = flash.GetComponent<MeshRenderer>();
            if (exit.y > -500f)
            {
                // Any exception from the shake is swallowed, so Build still reaches the hit-stop
                // and the first Update.
                try { RoR2.ShakeEmitter.CreateSimpleShakeEmitter(exit, new Wave { amplitude = 1.4f, frequency = 26f, cycleOffset = 0f }, 0.32f, 30f, true); }
                catch { }
            }
            if (exit.y > -500f) HitStop(exit - dir * 0.6f);
            Update();
        }

        // Inside fade: our geometry meets the camera near-plane when standing
        // inside the sphere/column. Fade our own objects near the camera axis.
        float InsideFade(Camera cam)
        {
            // Returns 1 unless the camera is inside a cone around the blast axis. The cone runs
            // from 0.5 m behind the exit to 10 m ahead, with a radius of 1.2 growing by 0.45 per
            // metre. Inside that radius the result is 0.25, and it ramps to 1 over the next metre.
            // Example: at 4 m ahead and 3.5 m off-axis, r is 3.0 and the result is 0.625.
            if (!cam) return 1f;
            Vector3 rel = cam.transform.position - exit;
            float along = Vector3.Dot(rel, dir);
            if (along < -0.5f || along > 10f) return 1f;
            float radial = (rel - dir * along).magnitude;
            float r = 1.2f + Mathf.Max(0f, along) * 0.45f;
            return radial < r ? 0.25f : radial < r + 1f ? Mathf.Lerp(0.25f, 1f, radial - r) : 1f;
        }

        // Brief hit-stop on the nearest other body within reach of the blast.
        static void HitStop(Vector3 at)
        {
            RoR2.CharacterBody hit = null;
            // Measures to each body's surface as centre distance minus radius. It keeps the
            // smallest value below 3.5 and skips bodies carrying NejiBody.
            float best = 3.5f;
            foreach (RoR2.CharacterBody b in RoR2.CharacterBody.readOnlyInstancesList)
            {
                if (!b || b.GetComponent<NejiBody>()) continue;
                float d = Vector3.Distance(b.corePosition, at) - b.radius;
                if (d < best) { best = d; hit = b; }
            }
            if (hit && hit.modelLocator && hit.modelLocator.modelTransform)
            {
                var anim = hit.modelLocator.modelTransform.GetComponent<Animator>();
                // The freeze component goes on the animator's own object and removes itself when
                // done.
                if (anim) anim.gameObject.AddComponent<HitStop01>().animator = anim;
            }
        }

        void Update()
        {
            float age = Time.time - born;
            // All parts are children of this object, so one Destroy removes them. OnDestroy then
            // frees the mesh copy.
            if (age > 1.15f) { Destroy(gameObject); return; }
            Camera cam = StormFx.View();
            camFade = InsideFade(cam);
            // strike forward over 0.1 s, then a held column that fades out
            float t = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.1f), 2f);
            // Stays at 1 until 0.14 s, then falls linearly to 0 at 0.74 s.
            float fade = Mathf.Clamp01(1f - (age - 0.14f) / 0.6f);
            float w0 = 2.2f + 1.6f * age;
            // The body slides from 0.6 to 4.8 ahead and lengthens to 4.4, while its width keeps
            // growing by 1.6 per second.
            body.localPosition = Vector3.forward * (0.6f + 4.2f * t);
            body.localScale = new Vector3(w0, w0 * 0.85f, 4.2f * t + 0.2f);
            if (flash)
            {
                // The flash lives 0.2 s, growing from 1.6 to 4.4 as it fades. The camera fade is
                // floored at 0.5 here, so it never dims the flash by more than half.
                float f = age / 0.2f;
                flash.gameObject.SetActive(f < 1f);
                if (f < 1f)
                {
                    flash.position = exit - dir * 0.3f;
                    if (cam) flash.rotation = Quaternion.LookRotation(cam.transform.position - flash.position) * Quaternion.Euler(0f, 90f, 0f);
                    flash.localScale = Vector3.one * Mathf.Lerp(1.6f, 4.4f, f);
                    StormFx.Tint(flashR, new Color(1.3f, 1.4f, 1.5f, (1f - f) * Mathf.Max(camFade, 0.5f)));
                }
            }
            // The core follows at 85% of the body's offset and half its size.
            inner.localPosition = body.localPosition * 0.85f;
            inner.localScale = body.localScale * 0.5f;
            // air rush widens over time and stretches with the strike
            air.localScale = new Vector3(4.5f + 2f * age, 3.4f + 1.5f * age, 9.5f * t + 0.3f);
            StormFx.Tint(airR, new Color(0.85f, 1.2f, 1.5f, 0.9f * fade * camFade));
            if (lineRing6)
            {
                // The line ring lasts 0.75 s. Its alpha rises over the first 12% and falls to zero
                // by the end, while its width narrows from 0.5 to 0.25. Example: at 0.3 s, lp is
                // 0.4 and alpha is about 0.68.
                float lp = age / 0.75f;
                lineRing6.enabled = lp < 1f;
                if (lp < 1f)
                {
                    float la = lp < 0.12f ? lp / 0.12f : 1f - (lp - 0.12f) / 0.88f;
                    Color lc = new Color(0.7f, 1.1f, 1.4f, la);
                    lineRing6.startColor = lineRing6.endColor = lc;
                    lineRing6.widthMultiplier = Mathf.Lerp(0.5f, 0.25f, lp);
                }
            }
            // camera-direction-masked alpha: vertices facing toward or away from
            // the camera stay opaque, grazing ones fade, and the rear end fades out.
            if (cam)
            {
                // Moves the camera into body space so it can be compared with the raw vertex
                // positions.
                Vector3 camL = body.InverseTransformPoint(cam.transform.position);
                for (int i = 0; i < dirs.Length; i++)
                {
                    Vector3 v = dirs[i];
                    // q is the absolute cosine between the vertex's outward direction and its line
                    // to the camera. Alpha reaches full at q = 0.5. rearZ is 1 up to local z 0.4
                    // and falls to 0 at z 1.
                    float q = Mathf.Abs(Vector3.Dot(v.normalized, (camL - v).normalized));
                    float rearZ = Mathf.SmoothStep(0f, 1f, (1f - v.z) / 0.6f);
                    cols[i] = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, q / 0.5f) * rearZ);
                }
                bodyMesh.colors = cols;
            }
            StormFx.Tint(bodyR, new Color(1.5f, 1.8f, 2.1f, fade * camFade));
            // The core additionally fades out over its first 0.4 s.
            StormFx.Tint(innerR, new Color(1.2f, 1.2f, 1.2f, 0.85f * fade * camFade * Mathf.Clamp01(1f - age / 0.4f)));
            for (int i = 0; i < 3; i++)
            {
                // The three rings start 0.07 s apart. Each travels for 0.5 s from 0.3 to 9 ahead,
                // growing from 1.4 to 5.2 and fading linearly, so ring 2 runs from 0.14 to 0.64 s.
                float ra = (age - i * 0.07f) / 0.5f;
                bool on = ra > 0f && ra < 1f;
                ringR[i].enabled = on;
                if (on)
                {
                    rings[i].localPosition = Vector3.forward * Mathf.Lerp(0.3f, 9f, ra);
                    rings[i].localRotation = Quaternion.Euler(0f, 0f, age * 300f);
                    rings[i].localScale = Vector3.one * Mathf.Lerp(1.4f, 5.2f, ra);
                    StormFx.Tint(ringR[i], new Color(1.1f, 1.3f, 1.5f, (1f - ra) * camFade));
                }
            }
            if (groundR)
            {
                // Lasts 0.55 s and expands from 1.5 to 6 on an ease-out curve. At ga 0.5 the ring
                // is already 1.5 + 4.5 × 0.75 = 4.875.
                float ga = age / 0.55f;
                groundR.enabled = ga < 1f;
                if (ga < 1f) { groundRing.localScale = Vector3.one * Mathf.Lerp(1.5f, 6f, 1f - (1f - ga) * (1f - ga)); StormFx.Tint(groundR, new Color(1.1f, 1.3f, 1.5f, 1f - ga)); }
            }
        }
        /// <summary>
        /// Frees only the per-blast mesh copy. The shared cone and materials stay.
        /// </summary>
        void OnDestroy() { if (bodyMesh) Destroy(bodyMesh); }
    }

    // Freezes an animator for 90 ms, then restores its speed.
    public class HitStop01 : MonoBehaviour
    {
        /// <summary>
        /// Assigned by the caller right after AddComponent, before Start runs. Start removes the
        /// component if it is still null.
        /// </summary>
        public Animator animator;
        float until;
        void Start()
        {
            if (!animator) { Destroy(this); return; }
            // The prior speed is kept so it can be restored after 0.09 s.
            speed = animator.speed;
            // An earlier freeze still running on this animator holds the real speed.
            foreach (HitStop01 o in GetComponents<HitStop01>())
                if (o != this && o.animator == animator && o.until > 0f) speed = o.speed;
            animator.speed = 0f;
            until = Time.time + 0.09f;
        }
        void Update() { if (Time.time >= until) { if (animator) animator.speed = speed; Destroy(this); } }
        /// <summary>
        /// Also restores the saved speed if the component goes away early, for example with its
        /// object, while the animator is still frozen.
        /// </summary>
        void OnDestroy() { if (animator && animator.speed == 0f) animator.speed = speed; }
        float speed = 1f;
    }
}
