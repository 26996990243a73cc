// Stand-in for the Unity engine's animation types (curves, gradients, the legacy Animation component,
// Animator): the engine cannot be had here. Curves evaluate for real; gradients keep their keys. The legacy Animation
// plays its clips simply: each frame the playing state's time advances by its speed, and the clip's
// Transform curves are written onto the bones (no blending: Play and CrossFade switch at once), so a
// model's pose follows its clip. The Animator keeps its values and animates nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>A Hermite spline through its keys, held flat before the first and after the last.</summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] keys_ = new Keyframe[0];
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => (Keyframe[])keys_.Clone(); set => keys_ = value.OrderBy(k => k.time).ToArray(); }
        public int length => keys_.Length;
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public float Evaluate(float t)
        {
            var k = keys_;
            if (k.Length == 0) return 0f;
            if (t <= k[0].time) return k[0].value;
            if (t >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0; while (t > k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time, s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys (kept; nothing renders them).</summary>
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys.ToArray(); this.alphaKeys = alphaKeys.ToArray(); }
    }

    /// <summary>A legacy clip: float curves bound to Transform properties ("localPosition.x", ...) by path.</summary>
    public class AnimationClip : Object
    {
        [Serializable] internal class Binding { public string path, property; public AnimationCurve curve; }
        [SerializeField] internal List<Binding> bindings = new List<Binding>();
        public bool legacy;
        public float frameRate = 60f;
        public WrapMode wrapMode;
        public float length => bindings.Count == 0 ? 0f : bindings.Max(b => b.curve.length > 0 ? b.curve.keys[b.curve.length - 1].time : 0f);
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            bindings.RemoveAll(b => b.path == relativePath && b.property == propertyName);
            if (curve != null) bindings.Add(new Binding { path = relativePath, property = propertyName, curve = curve });
        }
        /// <summary>Flips the sign of rotation keys where needed, so each key is on the same side as the one before.</summary>
        public void EnsureQuaternionContinuity()
        {
            foreach (var path in bindings.Select(b => b.path).Distinct().ToList())
            {
                var c = "xyzw".Select(a => bindings.FirstOrDefault(b => b.path == path && b.property == "localRotation." + a)).ToArray();
                if (c.Any(b => b == null)) continue;
                var keys = c.Select(b => b.curve.keys).ToArray();
                int n = keys.Min(k => k.Length);
                for (int i = 1; i < n; i++)
                {
                    float dot = 0; for (int a = 0; a < 4; a++) dot += keys[a][i].value * keys[a][i - 1].value;
                    if (dot >= 0f) continue;
                    for (int a = 0; a < 4; a++) { var k = keys[a][i]; k.value = -k.value; k.inTangent = -k.inTangent; k.outTangent = -k.outTangent; keys[a][i] = k; }
                }
                for (int a = 0; a < 4; a++) c[a].curve.keys = keys[a];
            }
        }
    }

    /// <summary>One clip in an Animation, with its own time, speed and wrap mode.</summary>
    [Serializable]
    public sealed class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public float time, speed = 1f, weight;
        public bool enabled;
        public WrapMode wrapMode;
        public float length => clip ? clip.length : 0f;
        public static implicit operator bool(AnimationState s) => s != null;
        internal float ClipTime() => wrapMode == WrapMode.Loop ? Mathf.Repeat(time, Mathf.Max(length, 1E-6f)) : Mathf.Clamp(time, 0f, length);
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        [SerializeField] List<AnimationState> states = new List<AnimationState>();
        public AnimationCullingType cullingType;
        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => states.ToList().GetEnumerator();
        public bool IsPlaying(string name) => this[name] is AnimationState s && s.enabled;
        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { name = newName, clip = clip, wrapMode = clip.wrapMode });
        }
        /// <summary>Plays the clip, stopping (and rewinding) the others; a clip already playing is not rewound.</summary>
        public bool Play(string name)
        {
            var s = this[name]; if (s == null) return false;
            foreach (var o in states) if (o != s) { o.enabled = false; o.weight = 0f; o.time = 0f; }
            s.enabled = true; s.weight = 1f;
            return true;
        }
        public void CrossFade(string name, float fadeLength) => Play(name);
        public void Stop() { foreach (var s in states) { s.enabled = false; s.weight = 0f; s.time = 0f; } }
        /// <summary>Writes the playing clip's pose at its current time onto the bones.</summary>
        public void Sample()
        {
            var s = states.LastOrDefault(x => x.enabled && x.clip);
            if (s == null) return;
            float t = s.ClipTime();
            foreach (var group in s.clip.bindings.GroupBy(b => b.path))
            {
                Transform bone = group.Key == "" ? transform : transform.Find(group.Key);
                if (!bone) continue;
                Vector3 p = bone.localPosition, sc = bone.localScale; Quaternion q = bone.localRotation; bool rotated = false;
                foreach (var b in group)
                {
                    int dot = b.property.LastIndexOf('.'); if (dot < 0) continue;
                    int axis = "xyzw".IndexOf(b.property[dot + 1]); float v = b.curve.Evaluate(t);
                    switch (b.property.Substring(0, dot))
                    {
                        case "localPosition": if (axis < 3) p[axis] = v; break;
                        case "localScale": if (axis < 3) sc[axis] = v; break;
                        case "localRotation":
                            rotated = true;
                            if (axis == 0) q.x = v; else if (axis == 1) q.y = v; else if (axis == 2) q.z = v; else q.w = v;
                            break;
                    }
                }
                bone.localPosition = p; bone.localScale = sc;
                if (rotated) bone.localRotation = q.normalized;
            }
        }
        void Update()
        {
            foreach (var s in states) if (s.enabled) s.time += s.speed * Time.deltaTime;
            Sample();
        }
    }

    public class RuntimeAnimatorController : Object { }

    /// <summary>The engine's state-machine animator: keeps its values, animates nothing.</summary>
    public class Animator : Behaviour
    {
        public float speed = 1f;
        public RuntimeAnimatorController runtimeAnimatorController;
    }
}
