/*
 * Supplies cosmetic and targeting helpers for one fighter. Camera-driven components fade a dome
 * effect each frame. A per-cast presenter keeps an OwnedFx alive while the body is rotating, and a
 * lobby watcher posts a Wwise voice line when a local player switches to this body. Smoke puffs
 * and falling logs are recycled from small static pools instead of being destroyed. The static
 * geometry helpers gather a target's live hurtbox colliders and use them for reach, line-of-sight,
 * capsule clearance and a search for a reachable foot position beside the target.
 */
using UnityEngine;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace YoungNeji
{
    /// <summary>
    /// Fades a shared material's tint alpha as the current camera moves close to the owner. The
    /// fade scales with Tuning.RotationRadius, so it stays in proportion when the dome size
    /// changes.
    /// </summary>
    public class RotationNearCamera05 : MonoBehaviour
    {
        public Material material;
        public Transform owner;
        public float alpha;

        /// <summary>
        /// Unity calls this once for each camera about to draw the object, so the tint is
        /// recomputed per camera from that camera's own distance.
        /// </summary>
        private void OnWillRenderObject()
        {
            if (!material || !owner || !Camera.current) return;
            float distance = Vector3.Distance(Camera.current.transform.position, owner.position);
            // Below 0.3 radius the fade bottoms out at 0.12, and from 0.85 radius up it is 1. For
            // example, with radius 10, distances of 3 or less give 0.12, 8.5 or more give 1, and
            // 5.75 gives t = 0.5, so 0.12 + 0.88 × 0.5 = 0.56.
            float nearFade = Mathf.SmoothStep(0.12f, 1f, Mathf.Clamp01((distance - Tuning.RotationRadius.Value * 0.30f) / (Tuning.RotationRadius.Value * 0.55f)));
            material.SetColor("_TintColor", new Color(1f, 1f, 1f, alpha * nearFade));
        }
    }

    /// <summary>
    /// Dims the mesh's vertex colors wherever a vertex's derived normal turns away from the current
    /// camera. The result is a soft silhouette edge, and it is recomputed for every camera that
    /// renders the object.
    /// </summary>
    public class RotationPressureEdge : MonoBehaviour
    {
        private Mesh mesh;
        private Vector3[] points;
        private Color[] colors;
        private Color[] original;
        /// <summary>
        /// Must run before the first render, because the callback below only checks mesh and would
        /// otherwise index null arrays. The untouched vertex colors are kept in original, so every
        /// pass starts from the authored alpha rather than compounding it.
        /// </summary>
        public void Init(Mesh value) { mesh = value; points = mesh.vertices; original = mesh.colors; colors = new Color[points.Length]; }
        private void OnWillRenderObject()
        {
            if (!mesh || !Camera.current) return;
            // The camera position is moved into the object's local space so it can be compared
            // directly with the mesh's local vertices.
            Vector3 cameraLocal = transform.InverseTransformPoint(Camera.current.transform.position);
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 point = points[i];
                float og = (point.y + 0.72f) / 0.86304104f;
                // Builds an approximate outward direction from x, z and the remapped y, not from
                // the mesh's stored normals.
                Vector3 normal = new Vector3(point.x, og, point.z).normalized;
                float facesCamera = Vector3.Dot(normal, (cameraLocal - point).normalized);
                Color color = original[i];
                // The alpha reaches full at a facing of 0.2 or more and zero at 0 or below. A
                // facing of 0.1 gives t = 0.5, so the alpha is halved.
                color.a *= Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(facesCamera / 0.20f));
                colors[i] = color;
            }
            // Writes the whole color array back to the mesh, which all renderers of this mesh
            // share.
            mesh.colors = colors;
        }
    }

    /// <summary>
    /// Owns the visual for one Rotation cast. It rebuilds the effect when the effect disappears,
    /// and tears everything down when the cast or the body ends.
    /// </summary>
    public class RotationVisualRC02 : MonoBehaviour
    {
        private Rotation owner;
        private CharacterBody body;
        private OwnedFx effect;
        private bool ended;
        private float retry;
        public int rebuilds;
        public bool Visible => !ended && effect && effect.Visible;

        /// <summary>
        /// Creates a child object under the body so the presenter follows it, then tries to build
        /// the effect immediately.
        /// </summary>
        public static RotationVisualRC02 Begin(CharacterBody b, Rotation state)
        {
            GameObject gameObject = new GameObject("Rotation cast-owned presentation");
            gameObject.transform.SetParent(b.transform, false);
            RotationVisualRC02 value = gameObject.AddComponent<RotationVisualRC02>();
            value.body = b; value.owner = state;
            value.Ensure(state);
            return value;
        }
        /// <summary>
        /// Only acts for the cast it was created for, while that cast is still running and the body
        /// is alive. Rebuild attempts are throttled to one every 0.1 s, and each one is counted and
        /// logged.
        /// </summary>
        public void Ensure(Rotation state)
        {
            if (ended || owner != state || !body || !body.healthComponent.alive) return;
            if (effect && effect.Visible) return;
            if (Time.time < retry) return; retry = Time.time + 0.1f;
            if (!effect) effect = gameObject.AddComponent<OwnedFx>();
            // The same OwnedFx component is reused, and Begin is called again on it instead of
            // adding a new one.
            effect.Begin(3, body.corePosition, 0f);
            rebuilds++; Diagnostics03.Write("ROTATION_FX rebuild=" + rebuilds + " cast=" + GetInstanceID());
        }
        public void End(Rotation state)
        {
            // Ignores calls for another cast and repeated calls, so End can be reached from
            // Shutdown, LateUpdate or an external caller without double teardown.
            if (owner != state || ended) return;
            ended = true;
            if (effect) effect.Clear(); gameObject.SetActive(false); Destroy(gameObject);
        }
        private void LateUpdate()
        {
            if (ended) return;
            // Ends the cast as soon as the body dies or NejiBody stops reporting rotating, even if
            // nobody calls End explicitly.
            if (!body || !body.healthComponent.alive || !body.GetComponent<NejiBody>().rotating) { End(owner); return; }
            Ensure(owner);
        }
        public void Shutdown() { End(owner); }
        /// <summary>
        /// Clears the effect without marking the presenter ended, so LateUpdate resumes rebuilding
        /// if the object is enabled again.
        /// </summary>
        private void OnDisable() { if (effect) effect.Clear(); }
    }

    // Plays a victory voice line when a local player picks this character in the lobby.
    public sealed class SelectionVoice : MonoBehaviour
    {
        /// <summary>
        /// Counts posts across all instances and is used only in the log line.
        /// </summary>
        public static int Plays;
        /// <summary>
        /// Remembers each local user's last seen body choice, so a voice is posted only when the
        /// preference changes. A user seen for the first time counts as a change.
        /// </summary>
        private readonly Dictionary<NetworkUser, BodyIndex> choices = new Dictionary<NetworkUser, BodyIndex>();
        private GameObject emitter;
        private uint playing;
        private void Update()
        {
            // Leaving the lobby forgets all choices, so picking the character again in a later
            // lobby replays the line.
            if (!PreGameController.instance) { choices.Clear(); Stop(); return; }
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (!user || !user.isLocalPlayer) continue;
                BodyIndex choice = user.bodyIndexPreference;
                if (choices.TryGetValue(user, out var previous) && previous == choice) continue;
                choices[user] = choice;
                // Switching to any other body silences a line that is still playing.
                if (choice != BodyCatalog.FindBodyIndex("HenryYoungNejiBody")) { Stop(); continue; }
                VoiceLoadout.Lang language = VoiceLoadout.Get(user.localUser?.userProfile?.loadout, choice);
                bool jp = language == VoiceLoadout.Lang.Japanese;
                // Only one emitter and one playing ID are tracked, so the previous line is stopped
                // before a new one starts.
                Stop();
                emitter = new GameObject("Neji selection-only voice");
                emitter.AddComponent<AkGameObj>();
                string voice = (jp ? "jp_" : "en_") + "victory_1";
                playing = AkSoundEngine.PostEvent("Play_YN04_" + voice + "_local", emitter);
                Plays++;
                // The emitter lives for the clip's listed duration plus 0.3 s, then is destroyed.
                UnityEngine.Object.Destroy(emitter, VoiceDurations041.Get(voice) + 0.3f);
                Diagnostics03.Write("SELECTION voice=" + voice + " id=" + playing + " choiceCount=" + Plays);
            }
        }
        private void Stop()
        {
            // Stops the tracked playback with a 60 ms Wwise transition. A zero ID means nothing is
            // tracked.
            if (playing != 0) AkSoundEngine.StopPlayingID(playing, 60);
            playing = 0;
            if (emitter) UnityEngine.Object.Destroy(emitter, 0.08f);
            emitter = null;
        }
        private void OnDestroy() { Stop(); }
    }

    /// <summary>
    /// Plays short smoke bursts from a static pool of at most 16 particle objects that persist
    /// across scene loads.
    /// </summary>
    public class Smoke04 : MonoBehaviour
    {
        private static int made;
        private static Material material;
        private static readonly Queue<Smoke04> pool = new Queue<Smoke04>();
        private ParticleSystem ps;
        private float until;
        private bool active;
        /// <summary>
        /// Builds the shared soft round texture and material only once, on first use.
        /// </summary>
        private static void Material()
        {
            if (material) return;
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Trilinear;
            Color[] pixels = new Color[256 * 256];
            for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
            {
                float nx = (x - 127.5f) / 127.5f, ny = (y - 127.5f) / 127.5f;
                float r = Mathf.Sqrt(nx * nx + ny * ny);
                // The puff is opaque up to r ≈ 0.73 and zero from r = 0.98. At r = 0.85, cloud =
                // 0.52, its square is about 0.27, and multiplied by 1 − 0.72 that gives about
                // 0.075 before noise.
                float cloud = Mathf.Clamp01((0.98f - r) * 4f);
                // Perlin noise is remapped to between 0.55 and 1, so it only thins the puff and
                // never removes it.
                float noise = Mathf.PerlinNoise(nx * 3f + 4f, ny * 3f + 7f) * 0.45f + 0.55f;
                float a = Mathf.Pow(cloud, 2f) * Mathf.Clamp01(1f - r * r) * noise;
                pixels[y * 256 + x] = new Color(0.84f, 0.87f, 0.89f, a);
            }
            texture.SetPixels(pixels); texture.Apply();
            material = new Material(Feedback.glow);
            material.mainTexture = texture;
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetColor("_TintColor", Color.white);
        }
        private static Smoke04 Create()
        {
            Material();
            GameObject parent = new GameObject("Neji pooled soft smoke");
            UnityEngine.Object.DontDestroyOnLoad(parent);
            Smoke04 value = parent.AddComponent<Smoke04>();
            value.ps = parent.AddComponent<ParticleSystem>();
            // Stops and clears at once, so nothing plays before the first Emit. Particles appear
            // only through explicit Emit calls, since emission is turned off below.
            value.ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = value.ps.main;
            main.loop = false; main.playOnAwake = false; main.duration = 0.7f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.65f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.38f, 0.80f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.7f, 2.8f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.maxParticles = 32;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = new Color(0.7f, 0.75f, 0.78f, 0.65f);
            var rate = value.ps.emission; rate.enabled = false;
            var shape = value.ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.3f;
            var color = value.ps.colorOverLifetime; color.enabled = true;
            Gradient gradient = new Gradient(); gradient.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new GradientAlphaKey[] { new GradientAlphaKey(0.1f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(0.6f, 0.4f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            var size = value.ps.sizeOverLifetime; size.enabled = true;
            // Each particle's size grows linearly from 0.7 to 1.6 times its start size over its
            // lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.6f));
            value.ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            made++;
            return value;
        }
        public static void Emit(Vector3 point)
        {
            Smoke04 smoke = null;
            while (pool.Count > 0 && !smoke) smoke = pool.Dequeue();
            // New objects are created only while fewer than 16 exist. Otherwise the burst is
            // dropped.
            if (!smoke && made < 16) smoke = Create();
            if (!smoke) return;
            // If ground lies within 0.7 below the point, the puff is raised to at least 0.4 above
            // it, so it does not spawn inside the floor.
            if (Physics.Raycast(point + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 1.1f, LayerIndex.world.mask)) point.y = Mathf.Max(point.y, hit.point.y + 0.4f);
            smoke.gameObject.SetActive(true); smoke.active = true; smoke.transform.position = point; smoke.until = Time.time + 0.75f;
            // Twenty-six particles are emitted in one burst, which fits within the cap of 32.
            smoke.ps.Emit(26);
        }
        /// <summary>
        /// Lets Emit create replacements for pooled objects that were destroyed. Emit's dequeue
        /// loop already skips those dead references.
        /// </summary>
        private void OnDestroy() { made = Mathf.Max(0, made - 1); }
        private void Update()
        {
            // After 0.75 s the object is cleared, deactivated and queued again. Every particle has
            // expired by then, since the longest lifetime is 0.65 s.
            if (active && Time.time >= until) { active = false; ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); gameObject.SetActive(false); pool.Enqueue(this); }
        }
    }

    /// <summary>
    /// Drops a decorative log that falls to the ground, lies there, then shrinks away. At most 8
    /// logs exist, and they are reused.
    /// </summary>
    public class SubstitutionLog : MonoBehaviour
    {
        private static readonly List<SubstitutionLog> pool = new List<SubstitutionLog>();
        private static Material bark, wood;
        private float born;
        private Vector3 from, to;
        private Quaternion tilt;
        public static void Spawn(Vector3 position)
        {
            // Removes destroyed entries first, so the lookups below never touch a dead object.
            pool.RemoveAll(x => !x);
            SubstitutionLog log = pool.Find(x => !x.gameObject.activeSelf);
            if (!log && pool.Count < 8) { GameObject made = new GameObject("Neji cosmetic substitution log"); log = made.AddComponent<SubstitutionLog>(); log.Build(); pool.Add(log); }
            // When all 8 are busy, the first entry is taken. Because of the move-to-end step
            // below, that is the least recently spawned log.
            if (!log) log = pool[0];
            pool.Remove(log); pool.Add(log);
            log.gameObject.SetActive(true);
            log.born = Time.time; log.from = position + Vector3.up * 0.30f;
            // The log lands 0.22 above ground found within 100 below a point 1 above the spawn.
            // With no ground, it simply drops 4 below the spawn.
            log.to = Physics.Raycast(position + Vector3.up, Vector3.down, out RaycastHit hit, 100f, LayerIndex.world.mask) ? hit.point + Vector3.up * 0.22f : position - Vector3.up * 4f;
            // A missed raycast leaves hit.collider null, so the log keeps an upright tilt.
            log.tilt = Quaternion.FromToRotation(Vector3.up, hit.collider ? hit.normal : Vector3.up);
            log.transform.position = log.from;
        }
        /// <summary>
        /// Uses the StormFx log mesh when one is available. Otherwise it assembles a log from
        /// collider-free primitives.
        /// </summary>
        private void Build()
        {
            StormFx.Prepare();
            if (StormFx.log)
            {
                GameObject visual = new GameObject("Storm 4 kawarimi log");
                visual.transform.SetParent(transform, false);
                visual.AddComponent<MeshFilter>().sharedMesh = StormFx.log;
                visual.AddComponent<MeshRenderer>().sharedMaterial = StormFx.logMat;
                Bounds b = StormFx.log.bounds;
                // Scales the mesh to 1.2 units tall and 0.62 times as wide, then offsets it so its
                // bounds center sits on the root origin.
                float scale = 1.2f / Mathf.Max(0.01f, b.size.y);
                visual.transform.localScale = new Vector3(scale * .62f, scale, scale * .62f);
                visual.transform.localPosition = -Vector3.Scale(b.center, visual.transform.localScale);
                transform.rotation = Quaternion.Euler(0f, 25f, 90f);
                return;
            }
            if (!bark)
            {
                bark = new Material(Shader.Find("Hopoo Games/Deferred/Standard")); bark.color = new Color(.24f, .12f, .055f);
                wood = new Material(bark); wood.color = new Color(.58f, .39f, .19f);
            }
            // Unity's cylinder primitive is 2 tall with radius 0.5, so this bark is 1.26 tall with
            // radius 0.21. The cut ends at ±0.635 and the ridges at radius 0.205 sit on its
            // surface.
            Part("Bark", PrimitiveType.Cylinder, Vector3.zero, new Vector3(.42f, .63f, .42f), bark);
            foreach (float y in new[] { -.635f, .635f }) Part("Cut end", PrimitiveType.Cylinder, new Vector3(0, y, 0), new Vector3(.40f, .014f, .40f), wood);
            for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4f; Part("Bark ridge", PrimitiveType.Cube, new Vector3(Mathf.Cos(a) * .205f, 0, Mathf.Sin(a) * .205f), new Vector3(.035f, 1.2f, .025f), bark); }
            transform.rotation = Quaternion.Euler(0, 25, 90);
        }
        private void Part(string name, PrimitiveType type, Vector3 p, Vector3 scale, Material m)
        {
            GameObject o = GameObject.CreatePrimitive(type); o.name = name; o.transform.SetParent(transform, false); o.transform.localPosition = p; o.transform.localScale = scale;
            // The collider is removed immediately, so the cosmetic log never takes part in
            // physics, not even for one frame.
            DestroyImmediate(o.GetComponent<Collider>()); o.GetComponent<Renderer>().sharedMaterial = m;
        }
        private void Update()
        {
            float age = Time.time - born;
            if (age >= 10f) { gameObject.SetActive(false); return; }
            // The fall eases in over 0.45 s. At 0.225 s, fall is 0.5, so the log has covered 0.25
            // of the drop while rolling from 70° toward 90°.
            float fall = Mathf.Clamp01(age / 0.45f);
            transform.position = Vector3.Lerp(from, to, fall * fall);
            transform.rotation = tilt * Quaternion.Euler(0, 25, Mathf.Lerp(70, 90, fall));
            // Shrinks over the last half second. At age 9.75 the scale is 0.5, and at 10 s the log
            // is deactivated.
            transform.localScale = Vector3.one * (age < 9.5f ? 1f : Mathf.Clamp01((10f - age) * 2f));
        }
    }

    // Every active, enabled hurtbox collider of the target contributes.
    public static class TargetGeometry053
    {
        /// <summary>
        /// This is lazy, so each caller re-reads the hurtbox list. Hurtboxes that point at another
        /// health component are skipped.
        /// </summary>
        public static IEnumerable<Collider> Parts(HealthComponent h)
        {
            if (!h || !h.body || !h.body.hurtBoxGroup) yield break;
            foreach (HurtBox hurtBox in h.body.hurtBoxGroup.hurtBoxes)
            {
                if (!hurtBox || hurtBox.healthComponent != h || !hurtBox.gameObject.activeInHierarchy) continue;
                Collider collider = hurtBox.GetComponent<Collider>();
                if (collider && collider.enabled) yield return collider;
            }
        }
        public static bool Attackable(HealthComponent h)
        {
            // A target with no usable collider is never attackable, even if it is alive and not
            // immune.
            return h && h.alive && h.body && !h.body.HasBuff(RoR2Content.Buffs.Immune) && !h.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && Parts(h).Any();
        }
        public static Collider Nearest(HealthComponent h, Vector3 from)
        {
            // Returns null when the target has no parts.
            return Parts(h).OrderBy(c => (c.ClosestPoint(from) - from).sqrMagnitude).FirstOrDefault();
        }
        public static Vector3 Point(HealthComponent h, Vector3 from)
        {
            Collider c = Nearest(h, from);
            // Falls back to the body's core, then to from itself, when no part exists.
            return c ? c.ClosestPoint(from) : (h && h.body ? h.body.corePosition : from);
        }
        public static bool InCylinder(HealthComponent h, Vector3 center, float radius, float above, float below)
        {
            foreach (Collider collider in Parts(h))
            {
                Bounds b = collider.bounds;
                // Skips parts whose bounds lie entirely above or below the slab. Example: for a
                // center at y 0 with above 2 and below 1, bounds spanning y 1.5 to 4 pass this
                // check.
                if (b.min.y > center.y + above || b.max.y < center.y - below) continue;
                // Clamps the query height into the part's bounds, so the closest point is sought
                // at the nearest height the part actually spans.
                Vector3 reference = new Vector3(center.x, Mathf.Clamp(center.y, b.min.y, b.max.y), center.z);
                Vector3 point = collider.ClosestPoint(reference);
                Vector3 flat = point - center;
                if (flat.x * flat.x + flat.z * flat.z <= radius * radius && point.y <= center.y + above && point.y >= center.y - below) return true;
            }
            return false;
        }
        private static bool Belongs(Collider c, HealthComponent h)
        {
            // A collider belongs to the target if its hurtbox points at it, or if it sits under
            // the body's transform or its model transform.
            if (!c) return false;
            HurtBox box = c.GetComponent<HurtBox>();
            return (box && box.healthComponent == h) || (h && h.body && (c.transform.IsChildOf(h.body.transform) || (h.body.modelLocator && h.body.modelLocator.modelTransform && c.transform.IsChildOf(h.body.modelLocator.modelTransform))));
        }
        public static bool Line(Vector3 a, Vector3 p, HealthComponent target)
        {
            // Ignore triggers. Any world solid not owned by the selected target blocks the view.
            return !Physics.RaycastAll(a, (p - a).normalized, Vector3.Distance(a, p), LayerIndex.world.mask, QueryTriggerInteraction.Ignore).Any(hit => !Belongs(hit.collider, target));
        }
        public static bool Reach(CharacterBody b, HealthComponent h)
        {
            if (!Combat.Enemy(b, h) || !Attackable(h)) return false;
            Vector3 core = b.corePosition;
            // The target is reachable if any part's closest point lies within Tuning.PrimaryReach
            // of the core and has a clear line.
            return Parts(h).Any(c => { Vector3 p = c.ClosestPoint(core); return Vector3.Distance(core, p) <= Tuning.PrimaryReach.Value && Line(core, p, h); });
        }
        // The candidate foot's complete capsule at full body radius must be
        // clear of the world, and so must the traveled sweep.
        public static bool Safe(CharacterBody b, HealthComponent h, Vector3 foot, Vector3 origin)
        {
            CapsuleCollider motor = b.characterMotor.Motor.Capsule;
            float radius = motor.radius;
            float height = motor.height;
            // With radius 0.5 and height 2, the capsule spans centers from 0.535 to 1.5 above the
            // foot. The extra 0.035 keeps the floor under the foot from counting as an overlap.
            Vector3 lower = foot + Vector3.up * (radius + 0.035f);
            Vector3 upper = foot + Vector3.up * Mathf.Max(radius, height - radius);
            if (Physics.OverlapCapsule(lower, upper, radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore).Any(c => !Belongs(c, h))) return false;

            Vector3 sweep = foot - origin;
            // The sweep is skipped for moves shorter than about 0.03.
            if (sweep.sqrMagnitude > 0.001f && Physics.CapsuleCastAll(origin + Vector3.up * (radius + 0.035f), origin + Vector3.up * Mathf.Max(radius, height - radius), radius, sweep.normalized, sweep.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore).Any(x => !Belongs(x.collider, h))) return false;

            // The destination must not overlap another body's hurtboxes.
            return !Physics.OverlapCapsule(lower, upper, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
                .Any(c => { var hurt = c.GetComponent<HurtBox>(); return hurt && hurt.healthComponent && hurt.healthComponent.body != b; });
        }
        /// <summary>
        /// Searches for a foot position from which the target can be hit and that can be reached
        /// from origin. The first candidate that passes wins, so the order of parts and directions
        /// sets the preference.
        /// </summary>
        public static bool Approach(CharacterBody b, HealthComponent h, Vector3 origin, out Vector3 foot)
        {
            foot = origin;
            if (!Combat.Enemy(b, h) || !Attackable(h)) return false;
            // The core-to-foot height is measured on the live body and reused for every candidate.
            float cOffset = b.corePosition.y - b.footPosition.y;
            Vector3 core = origin + Vector3.up * cOffset;
            // Staying put is accepted first, but only when origin is effectively the body's
            // current foot.
            if (Vector3.Distance(origin, b.footPosition) < 0.1f && Reach(b, h) && Safe(b, h, origin, origin)) return true;
            // Tries at most the 32 parts nearest the core, closest first.
            foreach (Collider part in Parts(h).OrderBy(x => (x.ClosestPoint(core) - core).sqrMagnitude).Take(32))
            {
                Vector3 contact = part.ClosestPoint(core);
                Vector3 baseDir = (core - contact).normalized;
                // ClosestPoint returns the query point itself when the core is inside the part,
                // which gives a zero direction. The part's center is used instead.
                if (baseDir.sqrMagnitude < 0.1f) baseDir = (core - part.bounds.center).normalized;
                Vector3 orbit = Vector3.ProjectOnPlane(baseDir, Vector3.up).normalized;
                // A purely vertical direction has no horizontal component, so the orbit falls back
                // to behind the character's facing.
                if (orbit.sqrMagnitude < 0.1f) orbit = -b.characterDirection.forward;
                var rays = new List<Vector3> { baseDir, Vector3.up, Vector3.down };
                // After the direct, up and down rays, yaw offsets around the horizontal direction
                // are tried nearest first, ending with the opposite side.
                foreach (float angle in new[] { 0f, 30f, -30f, 60f, -60f, 100f, -100f, 180f }) rays.Add(Quaternion.AngleAxis(angle, Vector3.up) * orbit);
                foreach (Vector3 dir in rays)
                {
                    if (dir.sqrMagnitude < 0.1f) continue;
                    // Starts far outside the bounds along dir and snaps back onto the part, which
                    // finds the surface facing that direction.
                    Vector3 entry = part.ClosestPoint(part.bounds.center + dir * (part.bounds.extents.magnitude + 10f));
                    // Vertical rays add the core-to-foot offset to the padding, so a spot above or
                    // below still leaves the body clear of the part.
                    float radialPadding = b.radius + 0.28f + Mathf.Abs(dir.y) * cOffset;
                    Vector3 candidateCore = entry + dir * radialPadding;
                    Vector3 candidateFoot = candidateCore - Vector3.up * cOffset;
                    // For near-horizontal rays, the core is kept at its current height, clamped to
                    // the part's span with a 0.1 margin. Example: core y 5, bounds 0 to 3 and an
                    // offset of 1 give a clamped 2.9 and a foot at 1.9.
                    if (Mathf.Abs(dir.y) < 0.2f) candidateFoot.y = Mathf.Clamp(core.y, part.bounds.min.y + 0.10f, part.bounds.max.y - 0.10f) - cOffset;
                    candidateCore = candidateFoot + Vector3.up * cOffset;
                    Vector3 hit = part.ClosestPoint(candidateCore);
                    if (Vector3.Distance(candidateCore, hit) > Tuning.PrimaryReach.Value) continue;
                    // The attack endpoint must be visible from both the current
                    // core and the candidate core.
                    if (Line(core, hit, h) && Line(candidateCore, hit, h) && Safe(b, h, candidateFoot, origin))
                    {
                        foot = candidateFoot;
                        return true;
                    }
                }
            }
            // No candidate passed, so foot keeps the origin set at the start.
            return false;
        }
    }
}
