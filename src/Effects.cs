/*
 * Drives the character's short-lived presentation. OwnedFx builds one technique visual at a time
 * and tears it down through Clear when the owner dies, the time runs out or the component goes
 * away. BurstFx rents particle bursts from a static pool of at most 32 instances, and Afterimage
 * reuses three baked silhouette slots that fade out over 0.3 s. LocalSound throttles short Wwise
 * accents that play on throwaway objects, and NejiAudio loads the sound bank. NejiVoice plays one
 * voice line per body and uses serial numbers, tokens and a generation counter to ignore stale
 * requests and callbacks.
 */
using R2API;
using RoR2;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace YoungNeji
{
    /// <summary>
    /// Every Begin clears the previous visual first, so a loop sound, camera handle or root never
    /// carries over from one technique to the next.
    /// </summary>
    public class OwnedFx : MonoBehaviour { uint loopSound;
        float nextFlow;
        GameObject root;
        object camHandle;
        /// <summary>
        /// True only when the root exists, is active in the hierarchy and has at least one enabled
        /// renderer on an active object; a destroyed or childless root gives false.
        /// </summary>
        public bool Visible {
            get {
                return root
                    && root.activeInHierarchy
                    && root.GetComponentsInChildren<Renderer>().Any(x => x.enabled && x.gameObject.activeInHierarchy);
            }
        }
        public GameObject Root => root;
        LineRenderer[] rings;
        float born, duration;
        int kind;
        CharacterBody body;
        /// <summary>
        /// Runs BeginNow between Prof01.Start and Prof01.End, labelled with the kind number; the
        /// finally block makes End run even when BeginNow throws.
        /// </summary>
        public void Begin(int k, Vector3 position, float seconds) {
            var w = Prof01.Start();
            try { BeginNow(k, position, seconds); }
            finally { Prof01.End("ownedfx.begin" + k, w); }
        }
        void BeginNow(int k, Vector3 position, float seconds) {
            // Stops any earlier loop sound and releases the old root before the new state
            // overwrites the fields that Clear relies on.
            Clear();
            body = GetComponentInParent<CharacterBody>();
            kind = k;
            born = Time.time;
            // Kind 3 lasts the configured rotation time plus 0.5 s and every other kind lasts the
            // requested seconds plus 0.3 s, so seconds 1.2 gives 1.5. Update applies this timeout
            // only to kinds other than 3.
            duration = k == 3 ? Tuning.RotationDuration.Value + 0.5f : seconds + 0.3f;
            if (k == 3) {
                AkSoundEngine.PostEvent("Play_YN04_rotation_start", gameObject);
                // The loop's playing ID is kept so that Clear can stop it and post the end event;
                // an ID of zero means there is nothing to stop.
                loopSound = AkSoundEngine.PostEvent("Play_YN04_rotation_loop", gameObject);
            }
            root = new GameObject("Neji local technique visual");
            // Only kind 3 is parented to this object, keeping its world position; the other kinds
            // stay unparented at the given point.
            if (k == 3) root.transform.SetParent(transform, true);
            root.transform.position = position;
            // Kinds other than 3 get two rings here: the outer one at the palms radius and the
            // inner one at the smaller of the inner and outer radii, so the inner ring is never
            // the larger.
            int count = k == 3 ? 0 : 2;
            rings = new LineRenderer[count];
            for (int i = 0; i < count; i++) {
                var ringObject = new GameObject("Chakra ring");
                ringObject.transform.SetParent(root.transform, false);
                var line = ringObject.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.loop = k != 3;
                line.positionCount = 64;
                line.sharedMaterial = Feedback.glow;
                line.widthMultiplier = k == 3 ? 0.13f : 0.07f;
                rings[i] = line;
                float radius = k == 3 ? Tuning.RotationRadius.Value * 0.75f
                    : i == 0 ? Tuning.PalmsRadius.Value : Mathf.Min(Tuning.PalmsInnerRadius.Value, Tuning.PalmsRadius.Value);
                line.startColor = k == 3 ? new Color(.55f, .9f, 1f, .02f)
                    : i == 0 ? new Color(.5f, .95f, 1f, .7f) : new Color(1f, .85f, .35f, .8f);
                line.endColor = k == 3 ? new Color(.55f, .9f, 1f, .45f) : line.startColor;
                if (k == 3) radius *= Mathf.Sqrt(1f - Mathf.Pow((i - 3) / 4f, 2f));
                for (int p = 0; p < 64; p++) {
                    // For kinds other than 3, the 64 points cover a full circle, which loop
                    // closes, and sit 0.05 above the root.
                    float angle = p * Mathf.PI * (k == 3 ? 1.65f : 2f) / 64f;
                    line.SetPosition(p, new Vector3(Mathf.Cos(angle) * radius, k == 3 ? (i - 3) * .36f : .05f, Mathf.Sin(angle) * radius));
                }
                if (k == 3) ringObject.transform.localRotation = Quaternion.Euler(0f, i * 53f, 0f);
            }
            if (k == 3) {
                var rotation = root.AddComponent<Kaiten01>();
                rotation.body = body;
            }
            // Kind 5 adds the field, palm trails, chakra tint and camera pull. The camera handle
            // is stored so that Clear can pass it back to CameraPull01.Remove, and an existing
            // BossCam01 is reused rather than added twice.
            if (k == 5) {
                Field02.Create(root.transform, body);
                PalmTrails01.Attach(body, root.transform);
                var ch = ChakraBody01.For(body);
                if (ch) ch.Want(root, new Color(.45f, .85f, 1f, .42f), false);
                camHandle = CameraPull01.Add(body, 1.75f, 1.2f, true);
                if (body) { var b = body.GetComponent<BossCam01>() ?? body.gameObject.AddComponent<BossCam01>(); b.body = body; }
            }
        }
        void Update() {
            if (!root) return;
            // Clears the visual when the body is gone or dead, or when a visual other than kind 3
            // has outlived its duration; kind 3 instead follows the body's core every frame.
            if (!body || !body.healthComponent.alive || (kind != 3 && Time.time - born > duration)) {
                Clear();
                return;
            }
            if (kind == 3) root.transform.position = body.corePosition;
        }
        /// <summary>
        /// Can be called again and again: loopSound, camHandle and root are reset after use, so
        /// later calls skip the sound and root steps.
        /// </summary>
        public void Clear() {
            if (loopSound != 0) {
                // Fades the loop out over 100 ms, then posts the separate end sound on this
                // object.
                AkSoundEngine.StopPlayingID(loopSound, 100);
                AkSoundEngine.PostEvent("Play_YN04_rotation_end", gameObject);
                loopSound = 0;
            }
            CameraPull01.Remove(body, camHandle, 0.5f);
            camHandle = null;
            if (root) {
                var field = root.GetComponentInChildren<Field02>();
                if (field) field.BreakUp();
                // A root that carries Kaiten01 is detached with its world pose kept and handed to
                // Release, so it can outlive this component; any other root is destroyed at once.
                var rotation = root.GetComponent<Kaiten01>();
                if (rotation) {
                    root.transform.SetParent(null, true);
                    rotation.Release();
                } else {
                    Destroy(root);
                }
            }
            root = null;
        }
        /// <summary>
        /// Clearing on disable and on destroy ends the loop sound and the camera pull together with
        /// the component.
        /// </summary>
        void OnDisable() { Clear(); }
        void OnDestroy() { Clear(); }
    }
    /// <summary>
    /// Pool shared by all callers: made counts the instances that exist, the queue holds idle ones,
    /// and rented marks an instance that is currently playing.
    /// </summary>
    public class BurstFx : MonoBehaviour { private static int made;
        static readonly Queue<BurstFx> pool = new Queue<BurstFx>();
        ParticleSystem ps;
        float until;
        bool rented;
        static BurstFx Create() {
            var g = new GameObject("Neji pooled chakra burst");
            // Kept across scene loads so pooled instances stay reusable.
            DontDestroyOnLoad(g);
            var f = g.AddComponent<BurstFx>();
            f.ps = g.AddComponent<ParticleSystem>();
            f.ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = f.ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.5f;
            main.startLifetime = 0.3f;
            main.startSpeed = 3f;
            main.startSize = 0.12f;
            main.maxParticles = 64;
            main.startColor = new Color(.5f, .88f, 1f, .7f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = f.ps.emission;
            // Emission is off, so particles come only from the explicit ps.Emit in Emit.
            emission.enabled = false;
            var shape = f.ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;
            f.ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = Feedback.glow;
            made++;
            return f;
        }
        public static void Emit(Vector3 point, Vector3 end, float size, int kind) {
            BurstFx f = null;
            while (pool.Count > 0 && !f) f = pool.Dequeue();
            if (!f && made < 32) f = Create();
            if (!f) return;
            f.gameObject.SetActive(true);
            f.rented = true;
            f.transform.position = point;
            // Kind 1 lasts 0.6 s and emits 32 large grey particles, and kind 7 emits 48 faster
            // ones. Every other kind emits 14 particles whose size scales with size, so size 2
            // gives 0.24.
            f.until = Time.time + (kind == 1 ? 0.6f : 0.4f);
            var main = f.ps.main;
            main.startSize = kind == 1 ? 0.45f : 0.12f * size;
            main.startSpeed = kind == 7 ? 8f : kind == 1 ? 3f : 3f;
            main.startColor = kind == 1 ? new Color(.7f, .73f, .72f, .7f) : new Color(.5f, .9f, 1f, .85f);
            f.ps.Emit(kind == 7 ? 48 : kind == 1 ? 32 : 14);
        }
        /// <summary>
        /// Keeps the cap count in step when a pooled object is destroyed, never going below zero.
        /// </summary>
        void OnDestroy() { made = Mathf.Max(0, made - 1); }
        /// <summary>
        /// When the rental ends, the system is cleared, deactivated and queued again. An inactive
        /// object gets no Update, so the entry stays idle until Emit reactivates it.
        /// </summary>
        void Update() { if (rented && Time.time > until) { rented = false; ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); gameObject.SetActive(false); pool.Enqueue(this); } }
    }
    /// <summary>
    /// Keeps three silhouette slots that are reused in turn; each slot's objects, meshes and
    /// material are created on first use and destroyed with this component.
    /// </summary>
    public class Afterimage : MonoBehaviour {
        readonly Ghost[] slots = new Ghost[3];
        int cursor;
        public void Stamp(Vector3 foot) {
            var w = Prof01.Start();
            try { StampNow(foot); }
            finally { Prof01.End("afterimage", w); }
        }
        void StampNow(Vector3 foot) {
            var b = GetComponent<CharacterBody>();
            if (!b || !b.modelLocator) return;
            // Keeps only the four skinned meshes with the most vertices, which drops small parts.
            var renderers = b.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>()
                .OrderByDescending(x => x.sharedMesh.vertexCount).Take(4).ToArray();
            // The cursor maps to slots 0, 1, 2, 0, and so on, so the fourth stamp reuses the
            // oldest slot.
            int i = cursor++ % 3;
            var g = slots[i];
            if (g == null) {
                // Each slot gets its own copy of the glow material, so its fade changes neither
                // the other slots nor the shared material.
                g = new Ghost { root = new GameObject("Neji pooled afterimage"), meshes = new Mesh[renderers.Length], material = new Material(Feedback.glow) };
                slots[i] = g;
                for (int m = 0; m < renderers.Length; m++) {
                    g.meshes[m] = new Mesh();
                    var o = new GameObject("Silhouette"); o.transform.SetParent(g.root.transform, false);
                    o.AddComponent<MeshFilter>().sharedMesh = g.meshes[m];
                    o.AddComponent<MeshRenderer>().sharedMaterial = g.material;
                }
            }
            g.root.SetActive(true);
            g.root.transform.position = foot;
            g.root.transform.rotation = Quaternion.identity;
            for (int m = 0; m < renderers.Length; m++) {
                renderers[m].BakeMesh(g.meshes[m]);
                var t = g.root.transform.GetChild(m);
                // Moves each part by the offset from the body's current foot to the stamp point,
                // so the silhouette keeps its pose relative to the feet but stands at foot.
                t.position = renderers[m].transform.position + (foot - b.footPosition);
                t.rotation = renderers[m].transform.rotation;
                t.localScale = renderers[m].transform.lossyScale;
            }
            g.end = Time.time + 0.3f;
        }
        void Update() {
            foreach (var g in slots) if (g != null && g.root) {
                    float left = g.end - Time.time;
                    // Hides expired slots and fades alpha linearly from 0.28 to 0 over the 0.3 s;
                    // with 0.15 s left, alpha is 0.14.
                    g.root.SetActive(left > 0f);
                    g.material.SetColor("_TintColor", new Color(.4f, .82f, 1f, Mathf.Clamp01(left / 0.3f) * .28f));
                }
        }
        void OnDestroy() {
            // The root, material and meshes were all created in code, so they are destroyed here
            // explicitly.
            foreach (var g in slots) if (g != null) {
                    Destroy(g.root); Destroy(g.material); foreach (var m in g.meshes) Destroy(m);
                }
        }
        class Ghost { public GameObject root; public Mesh[] meshes; public Material material; public float end; }
    }
    /// <summary>
    /// Each accent plays on its own object, which destroys itself 0.8 s of unscaled time after it
    /// is created.
    /// </summary>
    public class LocalSound : MonoBehaviour { private static float nextHit;
        static readonly HashSet<LocalSound> alive = new HashSet<LocalSound>();
        float until;
        /// <summary>
        /// Removes destroyed entries before counting, so the result counts only emitters that still
        /// exist.
        /// </summary>
        static int live { get { alive.RemoveWhere(x => !x); return alive.Count; } set { } }
        public static int Live => live;
        bool counted;
        void Awake() { alive.Add(this); }
        void OnDestroy() { alive.Remove(this); counted = false; }
        /// <summary>
        /// Uses unscaled time, so changes to the time scale do not stretch the 0.8 s lifetime.
        /// </summary>
        void Update() { if (Time.unscaledTime > until) Destroy(gameObject); }
        public static void OneShot(int kind, Vector3 pos) {
            var w = Prof01.Start();
            try { OneShotNow(kind, pos); }
            finally { Prof01.End("localsound" + kind, w); }
        }
        static void OneShotNow(int kind, Vector3 pos) {
            // Kind 7 goes to FinalSound053 and skips both throttles below.
            if (kind == 7) {
                FinalSound053.Play(pos);
                return;
            }
            // Kind 0 hits are spaced at least 0.055 s apart. Every kind except 1 is dropped while
            // 12 or more emitters are alive.
            if (kind == 0 && Time.unscaledTime < nextHit) return;
            if (live >= 12 && kind != 1) return;
            if (kind == 0) nextHit = Time.unscaledTime + 0.055f;
            var go = new GameObject("Neji short nonverbal accent");
            go.transform.position = pos;
            // AkGameObj registers the object with Wwise, so the event plays from pos.
            go.AddComponent<AkGameObj>();
            var sound = go.AddComponent<LocalSound>();
            sound.until = Time.unscaledTime + 0.8f;
            sound.counted = true;
            live++;
            // Kind 0 alternates between hakke_hit0 and hakke_hit1 through hitVariation; kinds not
            // listed use palm_hit.
            string time = kind == 1 ? "substitute_departure" : kind == 6 ? "substitute" : kind == 7 ? "finisher" : kind == 8 ? "swipe" : kind == 0 ? "hakke_hit" + (hitVariation++ % 2) : "palm_hit";
            AkSoundEngine.PostEvent("Play_YN04_" + time, go);
        }
        static int hitVariation;
    }
    public static class NejiAudio {
        public static void Init() {
            // Events in this file can play only after this bank has been registered with SoundAPI.
            SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Visual.Assets, "Audio/YoungNeji04.bnk")));
        }
        /// <summary>
        /// DeathReliability passes kind 99, which NejiVoice.PlayNow handles as a stop request.
        /// </summary>
        public static void Send(CharacterBody b, int k) { Feedback.Voice(b, k, 0); }
    }
    public class NejiVoice : MonoBehaviour {
        uint playing;
        public static Action<int, int, uint> VictoryPlayed;
        uint last, activeToken;
        int generation;
        public uint Playing => playing;
        public uint Token => activeToken;
        /// <summary>
        /// Returns 0 when nothing is playing; otherwise it returns Wwise's current play position in
        /// milliseconds.
        /// </summary>
        public int Position { get { int milliseconds = 0; if (playing != 0) AkSoundEngine.GetSourcePlayPosition(playing, out milliseconds); return milliseconds; } }
        /// <summary>
        /// Raising generation makes end callbacks from the old event ignore themselves. The emitter
        /// is destroyed after 0.16 s, which is past the 70 ms fade.
        /// </summary>
        void Stop() {
            generation++;
            if (playing != 0) AkSoundEngine.StopPlayingID(playing, 70);
            playing = 0;
            countsPaused = false;
            declarationUntil = 0;
            activeToken = 0;
            if (emitter) Destroy(emitter, .16f);
            emitter = null;
        }
        int kindActive;
        float declarationUntil, pauseStarted;
        float nextProbe;
        bool countsPaused;
        GameObject emitter;
        /// <summary>
        /// Works only while a kind 2 line is playing and the state actually changes. Time spent
        /// paused is added to declarationUntil, so pausing for 1.5 s moves the victory block 1.5 s
        /// later.
        /// </summary>
        public void PauseCounts(bool pause) {
            if (kindActive != 2 || playing == 0 || pause == countsPaused) return;
            countsPaused = pause;
            if (pause) pauseStarted = Time.unscaledTime; else declarationUntil += Time.unscaledTime - pauseStarted;
            AkSoundEngine.ExecuteActionOnPlayingID(pause ? AkActionOnEventType.AkActionOnEventType_Pause : AkActionOnEventType.AkActionOnEventType_Resume, playing, 10, AkCurveInterpolation.AkCurveInterpolation_Linear);
        }
        public void Play(int kind, int skin, uint serial, uint token = 0) {
            var w = Prof01.Start();
            try { PlayNow(kind, skin, serial, token); }
            finally { Prof01.End("voice" + kind, w); }
        }
        void PlayNow(int kind, int skin, uint serial, uint token) {
            // Serials must strictly increase; a repeated or older serial is ignored, stop requests
            // included.
            if (serial <= last) return;
            last = serial;
            if (kind == 99) {
                // A stop with token 0 stops whatever is playing; a nonzero token stops only the
                // line that started with it.
                if (token != 0 && token != activeToken) return;
                Stop();
                return;
            }
            // Kinds 40 to 98 are victory lines indexed from 40, so 42 picks the third name. They
            // are skipped while the previous line's window is still running, or when the index is
            // past the list.
            bool victory = kind >= 40 && kind < 99;
            if (victory && Time.unscaledTime < declarationUntil) return;
            string name;
            if (victory) {
                string[] names = skin == 1 ? Victory04.Japanese : Victory04.English;
                if (kind - 40 >= names.Length) return;
                name = names[kind - 40];
            } else {
                string side = skin == 1 ? "jp_" : "en_";
                // Kind 3 maps to counts_fast, 2 to counts and 0 to rotation, and anything else to
                // palms, with the jp_ prefix for skin 1 and en_ otherwise.
                string body = kind == 3 ? "counts_fast" : kind == 2 ? "counts" : kind == 0 ? "rotation" : "palms";
                name = side + body;
            }
            Stop();
            activeToken = token;
            kindActive = kind;
            // The callback captures this value to tell its own event apart from later ones.
            int mine = generation;
            emitter = new GameObject("Young Neji voice generation " + mine);
            emitter.transform.SetParent(transform, false);
            emitter.AddComponent<AkGameObj>();
            // Adds the _local suffix when this client has effective authority over the body.
            string eventName = "Play_YN04_" + name + (Util.HasEffectiveAuthority(gameObject) ? "_local" : "");
            playing = AkSoundEngine.PostEvent(eventName, emitter, 1048577, (cookie, type, info) => {
                // Ignores callbacks other than end of event, callbacks after this component is
                // destroyed, and those from an older generation, so a replaced line ending late
                // does not clear the current one.
                if (type != AkCallbackType.AK_EndOfEvent || !this || mine != generation) return;
                Diagnostics03.Write("AUDIO end generation=" + mine + " token=" + activeToken + " event=" + name);
                playing = 0;
                countsPaused = false;
                declarationUntil = 0;
                if (emitter) Destroy(emitter);
                emitter = null;
            }, null);
            // Starts counts only kind 2 lines that Wwise actually started.
            if (kind == 2 && playing != 0) Starts++;
            // The window during which victory lines are blocked is the length VoiceDurations041
            // reports for this line.
            declarationUntil = Time.unscaledTime + VoiceDurations041.Get(name);
            nextProbe = Time.unscaledTime + .25f;
            Diagnostics03.Write("AUDIO " + name + " id=" + playing + " token=" + token + " generation=" + mine + " emitter=" + emitter.GetInstanceID());
            // Reports the skin, the zero-based victory index and the Wwise playing ID.
            if (victory && playing != 0) VictoryPlayed?.Invoke(skin, kind - 40, playing);
        }
        void OnDisable() { Stop(); }
        void OnDestroy() { Stop(); }
        /// <summary>
        /// Stops any voice once the body is missing or dead. With diagnostics on, it logs progress
        /// first 0.25 s after the start and then once per second.
        /// </summary>
        void Update() {
            var b = GetComponent<CharacterBody>();
            if (!b || !b.healthComponent || !b.healthComponent.alive) {
                if (playing != 0 || emitter) Stop();
                return;
            }
            if (Diagnostics03.enabled && playing != 0 && Time.unscaledTime >= nextProbe) {
                nextProbe = Time.unscaledTime + 1f;
                Diagnostics03.Write("AUDIO progress id=" + playing + " token=" + activeToken + " positionMs=" + Position + " paused=" + countsPaused);
            }
        }
        public static int Starts;
    }
}
