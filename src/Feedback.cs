/*
 * Builds the shared materials and meshes for the character's effects and sends every gameplay cue
 * from server to clients through one registered effect prefab. Each helper returns early off the
 * server. Otherwise it fills an EffectData, packing a kind code into genericFloat and extra values
 * into start, scale and genericUInt. On each client, FeedbackCue.Start decodes the kind, resolves
 * the networked target and hands the data to the matching visual, sound or voice component. Init
 * has to run before any helper, because it creates the cue prefab and the glow material that other
 * effects copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    // Networked effect cue; FeedbackCue dispatches on genericFloat.
    public static class Feedback
    {
        static GameObject cue;
        public static Material glow;

        public static Material field;
        public static Mesh fieldMesh;

        public static Mesh rotationMesh;
        public static Material rotationMat;

        /// <summary>
        /// Incremented by every Voice call and sent as genericUInt, which gives each voice cue its
        /// own number.
        /// </summary>
        public static uint serial;
        /// <summary>
        /// Invoked on the server with the kind before each Emit spawns its cue.
        /// </summary>
        public static Action<int> Emitted;

        public static void Init()
        {
            glow = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap"));
            glow.SetColor("_TintColor", Color.white);
            glow.SetInt("_SrcBlend", 5);
            glow.SetInt("_DstBlend", 1);
            glow.SetInt("_ZWrite", 0);
            glow.SetInt("_Cull", 0);
            glow.SetFloat("_AlphaBoost", 1);
            glow.SetFloat("_AlphaBias", 0);
            glow.SetFloat("_Boost", 1);
            glow.SetFloat("_InvFade", 0);
            glow.EnableKeyword("DISABLEREMAP");
            glow.DisableKeyword("USE_CLOUDS");
            glow.DisableKeyword("CALCTEXTUREALPHA");
            glow.renderQueue = 3001;
            glow.mainTexture = Texture2D.whiteTexture;
            glow.SetTexture("_Cloud1Tex", Texture2D.whiteTexture);
            glow.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);

            field = new Material(glow);
            field.mainTexture = Icons.Texture("Field");
            field.SetColor("_TintColor", new Color(.65f, 1f, .85f, .6f));
            using (var stream = File.OpenRead(Path.Combine(Visual.Assets, "FieldMesh.json")))
            {
                var data = (FieldData)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(FieldData)).ReadObject(stream);
                // Each vertices entry is an x,y,z triple and each uv entry a u,v pair; triangles
                // is the flat index list.
                fieldMesh = new Mesh { vertices = data.vertices.Select(x => new Vector3(x[0], x[1], x[2])).ToArray(), uv = data.uv.Select(x => new Vector2(x[0], x[1])).ToArray(), triangles = data.triangles };
                fieldMesh.RecalculateBounds();
                // Bounds and normals are recomputed because the file supplies only positions, uvs
                // and indices.
                fieldMesh.RecalculateNormals();
            }

            rotationMat = new Material(Feedback.glow);
            rotationMat.mainTexture = Icons.Texture("RotationFlow");
            rotationMat.SetColor("_TintColor", new Color(.4f, .8f, 1f, .22f));
            rotationMesh = LoadMesh("RotationMesh.json");

            var go = new GameObject("YoungNejiFeedback");
            go.AddComponent<EffectComponent>();
            go.AddComponent<VFXAttributes>().DoNotPool = true;
            go.AddComponent<FeedbackCue>();
            // The clone becomes the prefab, so the temporary template is destroyed straight after.
            cue = PrefabAPI.InstantiateClone(go, "YoungNejiFeedback", false);
            UnityEngine.Object.DestroyImmediate(go);
            effects.Add(new EffectDef(cue));
        }

        public static readonly List<EffectDef> effects = new List<EffectDef>();

        public static Mesh LoadMesh(string filename)
        {
            using (var stream = File.OpenRead(Path.Combine(Visual.Assets, filename)))
            {
                var data = (FieldData)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(FieldData)).ReadObject(stream);
                var mesh = new Mesh { vertices = data.vertices.Select(x => new Vector3(x[0], x[1], x[2])).ToArray(), uv = data.uv.Select(x => new Vector2(x[0], x[1])).ToArray(), triangles = data.triangles };
                mesh.RecalculateBounds();
                mesh.RecalculateNormals();
                return mesh;
            }
        }

        // kind: 1 Smoke, 2 Counter ripple, 3 Rotation, 4 Clear, 5 Field, 6 Afterimage, 7 Final chakra.
        public static void Emit(int kind, Vector3 p, Vector3 end, float size)
        {
            if (!NetworkServer.active) return;
            Emitted?.Invoke(kind);
            // Origin, start and scale pass through unchanged, so BurstFx and FinalChakra read the
            // same three values on each client.
            EffectManager.SpawnEffect(cue, new EffectData { origin = p, start = end, scale = size, genericFloat = kind }, true);
        }

        public static void Owned(CharacterBody b, int kind, float value, Vector3? point = null)
        {
            if (!NetworkServer.active) return;
            // The value rides in start.x, for example the seconds OwnedFx.Begin uses, and origin
            // falls back to the body's core position.
            var d = new EffectData { origin = point ?? b.corePosition, scale = 1, genericFloat = kind, start = new Vector3(value, 0, 0) };
            d.SetNetworkedObjectReference(b.gameObject);
            EffectManager.SpawnEffect(cue, d, true);
        }

        public static void Trail(CharacterBody b, Vector3 start, Vector3 end)
        {
            if (!NetworkServer.active) return;
            // On the client, kind 6 stamps an afterimage at origin minus one unit up and also
            // fires a burst.
            var d = new EffectData { origin = start, start = end, scale = .7f, genericFloat = 6 };
            d.SetNetworkedObjectReference(b.gameObject);
            EffectManager.SpawnEffect(cue, d, true);
        }

        public static void Mark(CharacterBody b, HealthComponent target, int count)
        {
            if (!NetworkServer.active || !target) return;
            // scale carries the mark count and genericUInt the marking body's netId, so each
            // client picks the Awareness whose body matches; the effect is attached to the target.
            var d = new EffectData { genericFloat = 9, scale = count, genericUInt = b.netId.Value };
            d.SetNetworkedObjectReference(target.gameObject);
            EffectManager.SpawnEffect(cue, d, true);
        }

        // Start carries the fatal impulse.
        public static void Death(CharacterBody b, Vector3 impulse)
        {
            if (!NetworkServer.active) return;
            var d = new EffectData { genericFloat = -3, start = impulse };
            d.SetNetworkedObjectReference(b.gameObject);
            EffectManager.SpawnEffect(cue, d, true);
        }

        public static void Voice(CharacterBody b, int kind, uint token = 0)
        {
            if (!NetworkServer.active) return;
            // scale carries the skin index, which selects the voice, and start.x carries the
            // token; on the client, genericFloat minus 10 gives back kind.
            var d = new EffectData { genericFloat = 10 + kind, genericUInt = ++serial, scale = b.skinIndex, start = new Vector3(token, 0, 0) };
            d.SetNetworkedObjectReference(b.gameObject);
            EffectManager.SpawnEffect(cue, d, true);
        }
    }

    [System.Serializable]
    public class FieldData
    {
        public float[][] vertices, uv;
        public int[] triangles;
    }

    /// <summary>
    /// Runs once per spawned cue on each client. target is null when the networked reference cannot
    /// be resolved, so every branch that uses it checks first.
    /// </summary>
    public class FeedbackCue : MonoBehaviour
    {
        void Start()
        {
            var data = GetComponent<EffectComponent>().effectData;
            var target = data.ResolveNetworkedObjectReference();
            var kind = (int)data.genericFloat;
            // Kind -3 stores the impulse on NejiBody and, if a corpse already exists, pushes it
            // now.
            if (kind == -3) { if (target) { var n = target.GetComponent<NejiBody>(); if (n) { n.deathImpulse = data.start; if (n.corpse) n.corpse.ApplyImpulse(data.start); } } }
            else if (kind == -1) SubstitutionLog.Spawn(data.origin);
            else if (kind == -2) Smoke04.Emit(data.origin);
            else if (kind == -4) { if (target) { var s = target.GetComponent<BarrageSuspend04>(); if (s) s.SetPause(data.start.x > 0); } }
            else if (kind >= 10) { if (target) { var v = target.GetComponent<NejiVoice>() ?? target.AddComponent<NejiVoice>(); v.Play(kind - 10, (int)data.scale, data.genericUInt, (uint)data.start.x); } }
            else if (kind == 9) { if (target) { var hp = target.GetComponent<HealthComponent>(); foreach (var a in FindObjectsOfType<Awareness>()) if (a.body && a.body.netId.Value == data.genericUInt) a.Mark(hp, (int)data.scale); } }
            else switch (kind)
            {
                case 3: case 4: case 5:
                {
                    // Kind 4 clears whatever OwnedFx is showing; kinds 3 and 5 restart it, with
                    // start.x as its seconds.
                    if (target) { var o = target.GetComponent<OwnedFx>() ?? target.AddComponent<OwnedFx>(); if (kind == 4) o.Clear(); else o.Begin(kind, data.origin, data.start.x); }
                    break;
                }
                default:
                    if (kind == 6 && target) { var ghost = target.GetComponent<Afterimage>() ?? target.AddComponent<Afterimage>(); ghost.Stamp(data.origin - Vector3.up); }
                    if (kind == 2) { CounterStreak.Emit(data.origin, data.start); RotationTorrentRC.Intercept(data.origin); }
                    // Kinds 2 and 6 also reach BurstFx here, and kind 8 spawns no particles but
                    // still plays its sound.
                    if (kind == 7) FinalChakra.Emit(data.origin, data.start, data.scale);
                    else if (kind == 1) Smoke04.Emit(data.origin);
                    else if (kind != 8) BurstFx.Emit(data.origin, data.start, data.scale, kind);
                    LocalSound.OneShot(kind, data.origin);
                    break;
            }
            // Each cue object is destroyed after Start, since it holds no lasting state.
            Destroy(gameObject);
        }
    }
}
