/*
 * Drives the hit, body, camera and ground effects for the character's palm-strike state.
 * ChakraHit01 keeps a pool of up to 24 impact objects; each one sprays sparks, animates a ring and
 * a star flash, and then deactivates itself for reuse. ChakraBody01 clones every skinned renderer
 * on a model and tints the clones with the strongest colour any owner currently requests.
 * CameraPull01 adds and removes camera parameter overrides, and it reads or writes the local rig's
 * pitch by reflection. BossCam01 uses those helpers to frame large targets of the SixtyFourPalms
 * state, fades a target that blocks the view and eases the pitch back afterwards. Field01 reads
 * the strike count of the same state to brighten a field until BreakUp fades it.
 */
using BepInEx.Logging;
using R2API.Networking;
using R2API.Networking.Interfaces;
using EntityStates;
using HG.BlendableTypes;
using RoR2;
using RoR2.CameraModes;
using RoR2.Networking;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace YoungNeji
{
    public class ChakraHit01 : MonoBehaviour
    {
        /// <summary>
        /// Shared by every impact; entries survive scene loads through DontDestroyOnLoad, and
        /// destroyed ones are pruned on each emit.
        /// </summary>
        static readonly List<ChakraHit01> pool = new List<ChakraHit01>();
        // ~10 stretched sparks thrown in random directions, a brief ring, and a very short
        // star flash.
        ParticleSystem stars; Transform ring, star; MeshRenderer ringR, starR;
        /// <summary>
        /// born is the emit time that both Update timelines and the oldest-reuse choice measure
        /// from; until sets deactivation 0.32 s after emit; starLife and roll are picked fresh per
        /// emit.
        /// </summary>
        float born, size, until, starLife, roll;

        public static void Emit(Vector3 p, Vector3 normal, float size)
        {
            var profile = Prof01.Start();
            // The finally block makes Prof01.End run even when the emit throws.
            try { EmitNow(p, normal, size); } finally { Prof01.End("chakrahit", profile); }
        }

        static void EmitNow(Vector3 p, Vector3 normal, float size)
        {
            StormFx.Prepare();
            // Destroyed Unity objects compare false, so this removes them before the search below.
            pool.RemoveAll(x => !x);
            // An inactive entry has finished playing and is free.
            var a = pool.FirstOrDefault(x => !x.gameObject.activeSelf);
            if (!a)
            {
                // Once 24 exist the pool stops growing, and the entry with the earliest born is
                // restarted even if it is still playing.
                if (pool.Count >= 24) a = pool.OrderBy(x => x.born).First();
                else { var o = new GameObject("Neji chakra-point impact"); DontDestroyOnLoad(o); a = o.AddComponent<ChakraHit01>(); a.Build(); pool.Add(a); }
            }
            a.gameObject.SetActive(true);
            a.transform.position = p;
            // A near-zero normal (squared length 0.01 or less) is replaced by up so LookRotation
            // gets a usable direction.
            a.transform.rotation = Quaternion.LookRotation(normal.sqrMagnitude > 0.01f ? normal : Vector3.up);
            a.born = Time.time; a.size = size; a.until = Time.time + 0.32f;
            var e = default(ParticleSystem.EmitParams);
            // Random.Range(4, 9) is the integer overload and yields 4 to 8, so at size 1.5 speeds
            // are 6 to 12; sparks 0, 3, 6 and 9 are white and the others pale cyan.
            for (int i = 0; i < 10; i++)
            {
                Vector3 d = Random.onUnitSphere;
                e.position = p; e.velocity = d * Random.Range(4, 9) * size;
                e.startSize = Random.Range(0.18f, 0.42f) * size;
                e.startLifetime = Random.Range(0.10f, 0.20f);
                e.startColor = (Color32)(i % 3 == 0 ? Color.white : new Color(0.6f, 0.92f, 1f, 1f));
                a.stars.Emit(e, 1);
            }
            // One stationary, larger particle at the impact point; e still holds position p from
            // the loop.
            e.velocity = Vector3.zero; e.startSize = 1.1f * size;
            e.startLifetime = 0.09f; e.startColor = (Color32)Color.white;
            a.stars.Emit(e, 1);
            // The star flash length steps with size: 2 gives 0.16 s, 1.2 gives 0.12 s, 0.8 gives
            // 0.09 s.
            a.starLife = size >= 1.5f ? 0.16f : size >= 1f ? 0.12f : 0.09f;
            a.roll = Random.Range(0f, 90f);
            // Only big hits shake the camera, and positions at or below y = -500 never do; shake
            // failures are swallowed so the impact still plays.
            if (size >= 1.5f && p.y > -500f)
            {
                try { ShakeEmitter.CreateSimpleShakeEmitter(p, new Wave { amplitude = 0.22f, frequency = 30f, cycleOffset = 0 }, 0.1f, 10f, true); } catch { }
            }
            // Running Update now sizes and tints the ring and star for this emit before the first
            // render, instead of showing values left over from the previous use.
            a.Update();
        }

        void Build()
        {
            stars = StormFx.Particles(transform, "stars", StormFx.hitMat, 64, false);
            var pr = stars.GetComponent<ParticleSystemRenderer>();
            // Stretch mode with a velocity scale draws faster sparks as longer streaks.
            pr.renderMode = ParticleSystemRenderMode.Stretch; pr.velocityScale = 0.035f;
            pr.lengthScale = 1.6f;
            ring = StormFx.Part(transform, "ring", StormFx.burst, StormFx.burstMat);
            ringR = ring.GetComponent<MeshRenderer>();
            star = StormFx.Part(transform, "star flash", Fix1.quad, Fix1.starTopMat);
            starR = star.GetComponent<MeshRenderer>();
        }

        void Update()
        {
            // The ring runs 0.22 s with an ease-out 1-(1-t)^2; at t = 0.5 that gives 0.75, so the
            // scale is 0.6 × size and the alpha is 0.45.
            float t = (Time.time - born) / 0.22f;
            var cam = StormFx.View();
            ringR.enabled = t < 1f;
            if (t < 1f)
            {
                ring.localScale = Vector3.one * size * Mathf.Lerp(0.15f, 0.75f,
                    1f - (1f - t) * (1f - t));
                StormFx.Tint(ringR, new Color(0.85f, 0.97f, 1f, (1f - t) * 0.9f));
                // The ring turns toward the camera and then 90° about Y; without a camera it keeps
                // its last rotation.
                if (cam)
                    ring.rotation = Quaternion.LookRotation(cam.transform.position - transform.position)
                                  * Quaternion.Euler(0f, 90f, 0f);
            }
            // Max guards against a zero starLife dividing by zero.
            float s = (Time.time - born) / Mathf.Max(0.01f, starLife);
            starR.enabled = s < 1f;
            if (s < 1f)
            {
                // The square root makes the star grow fast early: at s = 0.25 the lerp gives
                // 0.925, so the width is about 0.72 × size.
                float w = size * 0.78f * Mathf.Lerp(0.7f, 1.15f, Mathf.Sqrt(s));
                star.localScale = Vector3.one * w;
                if (cam)
                    star.rotation = Quaternion.LookRotation(transform.position - cam.transform.position)
                                  * Quaternion.Euler(0f, 0f, roll);
                // overbright core fading out
                StormFx.Tint(starR, new Color(1.2f, 1.6f, 1.9f, Mathf.Clamp01(1f - s * s)));
            }
            // until (0.32 s) outlasts the ring (0.22 s), the longest star (0.16 s) and the longest
            // spark (0.20 s); Clear drops any stragglers, and deactivating frees the entry for the
            // pool.
            if (Time.time > until) { stars.Clear(); gameObject.SetActive(false); }
        }
    }

    // Materialization: Neji's chakra drawn OVER his own body. Every SkinnedMeshRenderer on
    // his model gets a sibling copy sharing its mesh + bones, drawn with an overlay whose
    // colour follows the strongest current demand; owners call Want and Drop.
    public class ChakraBody01 : MonoBehaviour
    {
        /// <summary>
        /// Filled once by Build; each copy sits beside its source under the same parent and shares
        /// its bones, so it follows the animation.
        /// </summary>
        readonly List<SkinnedMeshRenderer> copies = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Keys can be any object; null keys and destroyed Unity objects are purged each LateNow.
        /// </summary>
        readonly Dictionary<object, Color> wants = new Dictionary<object, Color>(); // per-owner demand; the strongest alpha is shown
        /// <summary>
        /// The displayed colour, eased toward the winning request every frame.
        /// </summary>
        Color current = new Color(1, 1, 1, 0);
        readonly HashSet<object> blendWants = new HashSet<object>(); // demands that want the blend overlay
        /// <summary>
        /// While positive, each LateNow shows every copy at zero alpha, alternates the overlay mode
        /// and skips the normal colour logic.
        /// </summary>
        public int forceFrames;
        bool built, blendMode;

        /// <summary>
        /// Returns the component already on the model transform, or adds one; returns null when the
        /// body has no model transform.
        /// </summary>
        public static ChakraBody01 For(CharacterBody b)
        {
            if (!b || !b.modelLocator || !b.modelLocator.modelTransform) return null;
            var t = b.modelLocator.modelTransform;
            return t.GetComponent<ChakraBody01>() ?? t.gameObject.AddComponent<ChakraBody01>();
        }

        /// <summary>
        /// A second call from the same owner replaces both its colour and its blend flag.
        /// </summary>
        public void Want(object owner, Color c, bool blend = false)
        {
            wants[owner] = c;
            if (blend) blendWants.Add(owner); else blendWants.Remove(owner);
        }
        public void Drop(object owner) { wants.Remove(owner); blendWants.Remove(owner); }

        /// <summary>
        /// Swaps every copy to one shared material per slot; when the mode is unchanged it returns
        /// early and does not reassign materials.
        /// </summary>
        void Mode(bool blend)
        {
            if (blend == blendMode) return;
            blendMode = blend;
            foreach (var sr in copies) if (sr) sr.sharedMaterials =
                System.Linq.Enumerable.Repeat(blend ? Fix1.overlayBlendMat : StormFx.overlayMat,
                                              sr.sharedMaterials.Length).ToArray();
        }

        public void Prebuild()
        {
            if (!built) Build();
        }

        /// <summary>
        /// built is set first so a later call cannot clone twice; inactive children are included,
        /// so the name-prefix check keeps copies from being cloned again.
        /// </summary>
        void Build()
        {
            built = true;
            StormFx.Prepare();
            foreach (var src in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!src.sharedMesh || src.name.StartsWith("Chakra overlay")) continue;
                var o = new GameObject("Chakra overlay " + src.name);
                o.transform.SetParent(src.transform.parent, false);
                o.transform.localPosition = src.transform.localPosition;
                o.transform.localRotation = src.transform.localRotation;
                o.transform.localScale = src.transform.localScale;
                var sr = o.AddComponent<SkinnedMeshRenderer>();
                sr.sharedMesh = src.sharedMesh;
                sr.bones = src.bones; sr.rootBone = src.rootBone;
                sr.localBounds = src.localBounds;                 // hand-baked bounds survive
                sr.updateWhenOffscreen = src.updateWhenOffscreen;
                // One overlay material per submesh, with at least one slot.
                sr.sharedMaterials = System.Linq.Enumerable.Repeat(StormFx.overlayMat,
                    Mathf.Max(1, src.sharedMesh.subMeshCount)).ToArray();
                // Copies cast no shadow and start hidden until LateNow enables them.
                sr.shadowCastingMode = ShadowCastingMode.Off;
                sr.enabled = false;
                copies.Add(sr);
            }
        }

        void LateUpdate()
        {
            var profile = Prof01.Start();
            try { LateNow(); } finally { Prof01.End("chakrabody", profile); }
        }
        void LateNow()
        {
            // Iterates over a key snapshot, because removing from a dictionary while enumerating
            // it throws.
            foreach (var k in wants.Keys.ToArray())
                if (k != null && !(k is UnityEngine.Object u && !u)) { } else wants.Remove(k);
            blendWants.RemoveWhere(k => !wants.ContainsKey(k));
            // The comparison is strict, so a request with zero alpha never wins, and on a tie the
            // first one enumerated keeps the win.
            Color pick = new Color(1, 1, 1, 0); object pickKey = null;
            foreach (var kv in wants) if (kv.Value.a > pick.a) { pick = kv.Value; pickKey = kv.Key; }
            // Only the winning owner's blend flag picks the material mode.
            if (pickKey != null && built) Mode(blendWants.Contains(pickKey));
            // At 60 fps the lerp factor is about 0.28 per frame; the clamp stops long frames from
            // overshooting the target.
            current = Color.Lerp(current, pick, Mathf.Clamp01(Time.deltaTime / 0.06f));
            if (forceFrames > 0) // DEBUG
            {
                forceFrames--;
                if (!built) Build();
                Mode(forceFrames % 2 == 0);
                foreach (var c in copies)
                    if (c) { c.enabled = true; StormFx.Tint(c, new Color(1f, 1f, 1f, 0f)); }
                return;
            }
            // Copies hide once the colour has faded below 0.01 with nothing requested; Build waits
            // for the first request, so models that are never asked get no clones.
            if (current.a < 0.01f && pick.a <= 0f) // nothing wants chakra
            {
                if (built) foreach (var c in copies) if (c) c.enabled = false;
                return;
            }
            if (!built) Build();
            foreach (var c in copies)
                if (c) { c.enabled = true; StormFx.Tint(c, current); }
        }

        void OnDestroy()
        {
            // Copies live in the model's hierarchy outside this component, so they are destroyed
            // here explicitly.
            foreach (var c in copies) if (c) Destroy(c.gameObject);
        }
    }

    // Camera Pull: while an owned Palms line is on, Neji's home camera gains height + back
    // distance via a CameraParamsOverrideRequest, so the palm field reads from above.
    public static class CameraPull01
    {
        // back scales the idealLocalCameraPos.z (more distance from target, palms filling
        // frame), up adds height; requested at priority 0.6.
        public static object Add(CharacterBody b, float back, float up, bool log = false)
        {
            try
            {
                // Only the body with effective authority changes its camera; any other body gets a
                // null handle.
                if (!b || !Util.HasEffectiveAuthority(b.gameObject)) return null; // local only
                var ctp = b.GetComponent<CameraTargetParams>();
                if (!ctp || !ctp.cameraParams) return null;
                var data = ctp.cameraParams.data;
                Vector3 baked = data.idealLocalCameraPos.value;
                // For example, baked (0, 0, -10) with back 1.5 and up 1 becomes (0, 1, -15).
                data.idealLocalCameraPos = new Vector3(baked.x, baked.y + up, baked.z * back);  // height and distance
                var h = ctp.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
                            { cameraParamsData = data, priority = 0.6f }, 0.2f);
                if (log) Plugin.instance.Log.LogInfo("NEJI_FIX1 CAMERA_PULL base=" + baked
                    + " want=" + data.idealLocalCameraPos.value + " " + Describe(b));
                // The returned handle is passed back to Remove; null means nothing was added.
                return h;
            }
            catch (System.Exception ex) { Diagnostics03.Write("CAMERA_PULL failed " + ex.Message); return null; }
        }
        // Debug summary: the size of the override list and the current ideal camera position,
        // both found by reflection.
        public static string Describe(CharacterBody b)
        {
            try
            {
                var ctp = b ? b.GetComponent<CameraTargetParams>() : null;
                if (!ctp) return "ctp=none";
                // Both loops let the last matching field win; overrides stays -1 when no List
                // field exists.
                var bf = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
                int overrides = -1;
                foreach (var f in typeof(CameraTargetParams).GetFields(bf))
                    if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)
                        && f.GetValue(ctp) is System.Collections.IList l) overrides = l.Count;
                string ideal = "?";
                foreach (var f in typeof(CameraTargetParams).GetFields(bf))
                    if (f.FieldType == typeof(CharacterCameraParamsData))
                    { var pd = (CharacterCameraParamsData)f.GetValue(ctp); ideal = pd.idealLocalCameraPos.value.ToString("F2"); }
                return "overrides=" + overrides + " ideal=" + ideal;
            }
            catch (System.Exception ex) { return "describe failed " + ex.Message; }
        }
        public static void Remove(CharacterBody b, object handle, float seconds = 0.5f)
        {
            // A null handle or a missing body does nothing; a handle of the wrong type throws in
            // the cast and the exception is written to Diagnostics03.
            if (handle == null || !b) return;
            try
            {
                var ctp = b.GetComponent<CameraTargetParams>();
                if (ctp) ctp.RemoveParamsOverride((CameraTargetParams.CameraParamsOverrideHandle)handle, seconds);
            }
            catch (System.Exception ex) { Diagnostics03.Write("CAMERA_RESTORE failed " + ex.Message); }
        }

        // Boss framing: tilt the aim high so the boss stays below Neji and in the lower half,
        // plus a short tight params push so the pair are both right-sized.
        public static object AddHigh(CharacterBody b, float pitch, float back, float up, float seconds)
        {
            try
            {
                if (!b || !Util.HasEffectiveAuthority(b.gameObject)) return null;
                var ctp = b.GetComponent<CameraTargetParams>();
                if (!ctp || !ctp.cameraParams) return null;
                var data = ctp.cameraParams.data;
                Vector3 baked = data.idealLocalCameraPos.value;
                // Applies the same offset as Add, also raises minPitch, and requests at 0.8
                // instead of 0.6 for the given number of seconds.
                data.idealLocalCameraPos = new Vector3(baked.x, baked.y + up, baked.z * back);
                data.minPitch = pitch;
                return ctp.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
                            { cameraParamsData = data, priority = 0.8f }, seconds);
            }
            catch (System.Exception ex) { Diagnostics03.Write("CAMERA_HIGH failed " + ex.Message); return null; }
        }
        // Reads (and optionally sets) the pitch held by the local camera rig's current camera
        // mode, found by reflection.
        public static bool Pitch(out float pitch, float? set = null)
        {
            pitch = 0f;
            try
            {
                // The local rig is the first live one that has a localUserViewer.
                var rig = System.Linq.Enumerable.FirstOrDefault(
                    RoR2.CameraRigController.readOnlyInstancesList,
                    r => r && (object)r.localUserViewer != null);
                if (!rig) return false;
                var bf = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                var mf = System.Linq.Enumerable.FirstOrDefault(typeof(CameraRigController).GetFields(bf),
                    f => typeof(RoR2.CameraModes.CameraModeBase).IsAssignableFrom(f.FieldType));
                // Uses the first field typed as a camera mode and falls back to a cameraMode
                // property.
                object mode = mf != null ? mf.GetValue(rig) : typeof(CameraRigController).GetProperty("cameraMode", bf)?.GetValue(rig);
                if (mode == null) return false;
                var atomsF = System.Linq.Enumerable.FirstOrDefault(typeof(RoR2.CameraModes.CameraModeBase).GetFields(bf),
                    f => typeof(System.Collections.IDictionary).IsAssignableFrom(f.FieldType));
                var atoms = atomsF?.GetValue(mode) as System.Collections.IDictionary;
                object atom = atoms != null && atoms.Contains(rig) ? atoms[rig] : null;
                // When the mode's dictionary has no entry for this rig but holds exactly one
                // entry, that single value is used.
                if (atom == null && atoms != null && atoms.Count == 1)
                    foreach (System.Collections.DictionaryEntry entry in atoms) atom = entry.Value;
                if (atom == null) return false;
                var pitchYawField = System.Linq.Enumerable.FirstOrDefault(atom.GetType().GetFields(bf),
                    f => f.FieldType == typeof(PitchYawPair));
                if (pitchYawField == null) return false;
                var curv = (PitchYawPair)pitchYawField.GetValue(atom);
                pitch = curv.pitch;
                // Writes a new pair that keeps the current yaw; every missing step and every
                // exception returns false with pitch 0.
                if (set != null) pitchYawField.SetValue(atom, new PitchYawPair(set.Value, curv.yaw));
                return true;
            }
            catch { return false; }
        }
    }
    // Boss framing during the palms: while the current target is big, the camera is raised
    // and pitched high, the target's model fades when it blocks the view, and the pitch eases
    // back afterwards.
    [UnityEngine.DefaultExecutionOrder(32000)]
    public class BossCam01 : MonoBehaviour
    {
        public RoR2.CharacterBody body;
        object handle;          // the override request
        float savedPitch;
        bool saved;
        /// <summary>
        /// releaseAt of -1 means no pitch ease is running; releaseFrom is where an ease starts.
        /// </summary>
        float releaseFrom = 0f, releaseAt = -1f; // ease the aim back down instead of snapping
        /// <summary>
        /// fade is the _Fade value last applied; lastBlock starts at -9 so the model starts without
        /// a recent block.
        /// </summary>
        float fade = 1f, lastBlock = -9f;
        /// <summary>
        /// Throttles the target check in Update to once every 0.1 s.
        /// </summary>
        float nextCheck;
        CharacterModel fadeModel;       // whichever model currently blocks the view
        MaterialPropertyBlock mpb;

        void LateUpdate()
        {
            // A model is chosen only for a Big target; when it changes, the old model returns to
            // full opacity and fade resets.
            var h = Target();
            var mdl = Big(h) && h.body.modelLocator && h.body.modelLocator.modelTransform
                      ? h.body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            var cam = StormFx.View();
            if (mdl != fadeModel)
            {
                if (fadeModel) Apply(fadeModel, 1f); // restore the one we leave
                fadeModel = mdl; fade = 1f;
            }
            if (!fadeModel || !cam) return;
            bool blocks = false;
            Bounds bb = default; bool has = false;
            // Merges the bounds of all live renderers into one box.
            foreach (var r in fadeModel.baseRendererInfos)
                if (r.renderer) { if (!has) { bb = r.renderer.bounds; has = true; } else bb.Encapsulate(r.renderer.bounds); }
            if (has)
            {
                // to runs from the camera to the character's core; the model blocks when the
                // camera is inside the padded box, or the ray meets the box before the core, for
                // example a hit at 6 with the core 10 away.
                Vector3 from = cam.transform.position, to = body.corePosition - from;
                bb.Expand(2f); // a margin around the boss
                float hit;
                blocks = bb.Contains(from)
                    || (bb.IntersectRay(new Ray(from, to.normalized), out hit) && hit < to.magnitude);
            }
            if (blocks) lastBlock = Time.time;
            // Fade stays at 0.28 for 0.8 s after the last block and moves at 1/0.3 per second, so
            // going from 1 to 0.28 takes about 0.22 s.
            fade = Mathf.MoveTowards(fade, Time.time - lastBlock < 0.8f ? 0.28f : 1f, Time.deltaTime / 0.3f);
            Apply(fadeModel, fade);
        }
        void Apply(CharacterModel m, float f)
        {
            // One block is reused; reading each renderer's block first keeps its other
            // per-renderer values.
            if (mpb == null) mpb = new MaterialPropertyBlock();
            foreach (var r in m.baseRendererInfos)
                if (r.renderer)
                {
                    r.renderer.GetPropertyBlock(mpb);
                    mpb.SetFloat("_Fade", f);
                    r.renderer.SetPropertyBlock(mpb);
                }
        }

        static bool Big(RoR2.HealthComponent h)
        {
            if (!h || !h.body) return false;
            var b = h.body;
            // Champions, or bodies with radius above 1.6 or a best-fit radius above 3.2, count as
            // big.
            return b.isChampion || b.radius > 1.6f || b.bestFitRadius > 3.2f;
        }

        RoR2.HealthComponent Target()
        {
            // Null unless one of the body's state machines is in SixtyFourPalms.
            if (!body) return null;
            foreach (var m in body.GetComponents<RoR2.EntityStateMachine>())
                if (m.state is SixtyFourPalms p) return p.CurrentTarget;
            return null;
        }

        void Update()
        {
            // Once the body is gone this component removes itself, and OnDestroy restores the
            // fade.
            if (!body) { Destroy(this); return; }
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.1f;
                bool wantBig = Big(Target());
                if (wantBig && handle == null)
                {
                    // The pitch is saved once per cycle; when the read fails, saved stays false
                    // and no ease back happens later.
                    if (!saved) { float p; saved = CameraPull01.Pitch(out p); savedPitch = p; }
                    // Minimum pitch 40, distance scaled by 1.25 and height raised by 2.2,
                    // requested for 0.4 s.
                    handle = CameraPull01.AddHigh(body, 40f, 1.25f, 2.2f, 0.4f); // high aim + pulled tight
                    releaseAt = -1f;
                    Plugin.instance.Log.LogInfo("NEJI_FIX1 BOSS_CAM high on saved=" + saved + " pitch=" + savedPitch.ToString("F1"));
                }
                else if (!wantBig && handle != null)
                {
                    CameraPull01.Remove(body, handle, 0.4f);
                    handle = null;
                    BeginRelease();
                }
            }
            if (releaseAt >= 0f && saved)
            {
                float k = Mathf.Clamp01((Time.time - releaseAt) / 0.45f);
                // Smoothstep k²(3−2k) over 0.45 s, so at k = 0.5 the pitch is halfway between
                // releaseFrom and savedPitch; nothing is written if the pitch cannot be read.
                if (CameraPull01.Pitch(out _)) CameraPull01.Pitch(out _, Mathf.Lerp(releaseFrom, savedPitch, k * k * (3 - 2 * k)));
                if (k >= 1f) { releaseAt = -1f; saved = false; }
            }
        }

        void BeginRelease()
        {
            // Starts the ease from the pitch the rig holds right now.
            if (saved && CameraPull01.Pitch(out float cur)) { releaseFrom = cur; releaseAt = Time.time; }
        }

        public void Finish()
        {
            // Lets an owner end the framing early, with the same ease back as when the target
            // stops being big.
            if (handle != null) { CameraPull01.Remove(body, handle, 0.4f); handle = null; BeginRelease(); }
        }

        void OnDestroy()
        {
            // The override is removed and the fade restored, but the pitch is not eased.
            if (handle != null && body) CameraPull01.Remove(body, handle, 0.4f);
            if (fadeModel) Apply(fadeModel, 1f);
        }
    }


    // The palms appear as ONE field under Neji that grows in and brightens as strikes land,
    // then detaches, swells slightly and fades out.
    public class Field01 : MonoBehaviour
    {
        public CharacterBody body;
        MeshRenderer r;
        /// <summary>
        /// broke is -1 while the field is still attached and growing.
        /// </summary>
        float born, broke = -1f;
        int lastStage;
        float stageFlash;

        /// <summary>
        /// Calling Update here sizes and tints the field before its first rendered frame.
        /// </summary>
        void Start() { born = Time.time; r = GetComponent<MeshRenderer>(); Update(); } // first frame visible

        // Strike count mapped to stages at 2, 4, 8, 16, 32 and 64 strikes.
        public static int Stage(CharacterBody b)
        {
            if (!b) return 0;
            foreach (var m in b.GetComponents<EntityStateMachine>())
                if (m.state is SixtyFourPalms p)
                {
                    int n = p.Strikes;
                    // For example, 10 strikes give stage 3 and 64 or more give stage 6.
                    return n >= 64 ? 6 : n >= 32 ? 5 : n >= 16 ? 4 : n >= 8 ? 3 : n >= 4 ? 2 : n >= 2 ? 1 : 0;
                }
            return 0;
        }

        // Detach the field and start its fade-out.
        public void BreakUp()
        {
            // Only the first BreakUp time counts; SetParent(null) keeps the world position, so the
            // field stays where it was.
            if (broke < 0f) broke = Time.time;
            transform.SetParent(null);
        }

        void Update()
        {
            if (!r) return;
            float b = Time.time - born;
            // Cubic ease-out over 0.25 s: halfway through e is 0.875, so the width is about 0.88 ×
            // radius, while the height is always the full radius.
            float e = 1f - Mathf.Pow(1f - Mathf.Clamp01(b / 0.25f), 3f);
            float rad = Tuning.PalmsRadius.Value;
            if (broke < 0f)
            {
                int st = Stage(body);
                // Each rise in stage restarts a flash that decays at 4 per second, about 0.25 s.
                if (st > lastStage) { lastStage = st; stageFlash = 1f; }
                stageFlash = Mathf.Max(0f, stageFlash - Time.deltaTime * 4f);
                transform.localScale = new Vector3(rad * Mathf.Lerp(.06f, 1f, e), rad,
                                                   rad * Mathf.Lerp(.06f, 1f, e));
                // For example, stage 3 with no flash gives 0.76 alpha, reached after a 0.12 s
                // ramp-in.
                float a = (0.55f + 0.07f * lastStage + 0.30f * stageFlash) * Mathf.Clamp01(b / 0.12f);
                StormFx.Tint(r, new Color(0.5f + 0.4f * stageFlash, .88f, 1f, a));
            }
            else
            {
                // The fade lasts 0.32 s: the scale grows to 1.18 × radius, and the alpha climbs
                // from 0.5 to 0.85 over the first 15% before falling linearly to 0.
                float t = (Time.time - broke) / 0.32f;
                if (t >= 1f) { Destroy(gameObject); return; }
                transform.localScale = new Vector3(rad * (1f + 0.18f * t), rad, rad * (1f + 0.18f * t));
                float a = t < 0.15f ? Mathf.Lerp(0.5f, 0.85f, t / 0.15f) : 0.85f * (1f - (t - 0.15f) / 0.85f);
                StormFx.Tint(r, new Color(.85f, .97f, 1f, a));
            }
        }
    }
}
