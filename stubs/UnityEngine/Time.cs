// Stand-in for the Unity engine's player loop, Time, coroutines and Debug log: the engine cannot be had here.
// EngineLoop.Step plays one frame as the engine does: Start for new behaviours, FixedUpdate (with
// WaitForFixedUpdate), Update (with coroutines waiting on null, seconds or a condition), LateUpdate,
// OnGUI, end of frame, then the frame's Destroy calls. Hosts and tests drive time through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static int captureFramerate { get; set; }
    }

    /// <summary>The engine's frame loop (the stand-in's own entry point; the real engine runs it itself).</summary>
    public static class EngineLoop
    {
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<(Object target, float at)> destroys = new List<(Object, float)>();
        internal static void Register(Behaviour b) => behaviours.Add(b);
        internal static void QueueDestroy(Object o, float t) => destroys.Add((o, Time.time + t));

        /// <summary>Plays frames until the given seconds of game time have passed.</summary>
        public static void Run(float seconds) { float end = Time.time + seconds - 1E-4f; while (Time.time < end) Step(); }

        /// <summary>Plays one frame of one fixed step.</summary>
        public static void Step()
        {
            float dt = Time.fixedDeltaTime * Time.timeScale;
            Time.frameCount++;
            Time.unscaledDeltaTime = Time.fixedDeltaTime; Time.unscaledTime += Time.fixedDeltaTime;
            Time.deltaTime = dt; Time.time += dt; Time.fixedTime = Time.time;
            StartNew();
            Each("FixedUpdate");
            Resume(y => y is WaitForFixedUpdate);
            StartNew();
            Each("Update");
            Resume(y => y == null || y is WaitForSeconds w && Time.time >= w.until || y is CustomYieldInstruction c && !c.keepWaiting);
            Each("LateUpdate");
            Each("OnGUI");
            Resume(y => y is WaitForEndOfFrame);
            foreach (var d in destroys.Where(d => d.at <= Time.time).ToList()) { destroys.Remove(d); Object.DestroyImmediate(d.target); }
            behaviours.RemoveAll(b => !b);
        }

        static readonly Dictionary<Type, int> order = new Dictionary<Type, int>();
        /// <summary>A behaviour's place in the frame: its [DefaultExecutionOrder], 0 without one; ties keep their order.</summary>
        static int Order(Behaviour b)
        {
            Type t = b.GetType();
            if (!order.TryGetValue(t, out int o)) order[t] = o = t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).OfType<DefaultExecutionOrder>().FirstOrDefault()?.order ?? 0;
            return o;
        }
        static IEnumerable<Behaviour> Live() => behaviours.ToList().Where(b => b && b.isActiveAndEnabled).OrderBy(Order);
        static void StartNew()
        {
            foreach (var b in Live()) if (!b.started) { b.started = true; Messages.Send(b, "Start"); }
        }
        static void Each(string message) { foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) Messages.Send(b, message); }
        static void Resume(Func<object, bool> ready)
        {
            foreach (var m in behaviours.OfType<MonoBehaviour>().Where(m => m && m.isActiveAndEnabled).ToList())
                foreach (var c in m.coroutines.ToList()) if (!c.done && c.Ready(ready)) c.Advance(null);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds, until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float seconds) { until = Time.unscaledTime + seconds; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> condition;
        public WaitUntil(Func<bool> condition) { this.condition = condition; }
        public override bool keepWaiting => !condition();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> condition;
        public WaitWhile(Func<bool> condition) { this.condition = condition; }
        public override bool keepWaiting => condition();
    }

    /// <summary>A running coroutine: a stack of enumerators, the innermost one advanced when its wait is over.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Ready(Func<object, bool> ready) => waiting is Coroutine other ? other.done && ready(null) : ready(waiting);

        internal void Advance(object _)
        {
            while (!done && owner)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!more) { stack.Pop(); if (stack.Count == 0) { Finish(); return; } continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { stack.Push(nested); continue; }
                if (y is WaitForSeconds w) w.until = Time.time + w.seconds;
                waiting = y;
                return;
            }
        }
        void Finish() { done = true; owner?.coroutines.Remove(this); }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Each line the engine logs, as the host prints it.</summary>
        public static Action<LogType, string> sink = (t, s) => Console.WriteLine("[" + t + "] " + s);
        public static void Log(object m) => sink(LogType.Log, m?.ToString());
        public static void LogException(Exception e) => sink(LogType.Exception, e?.ToString());
    }
}
