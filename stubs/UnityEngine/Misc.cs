// Stand-in for smaller parts of the Unity engine (Application, Screen, Cursor, execution order, Addressables,
// the profiler's recorders): the engine cannot be had here. Application.Quit only sets a flag a host can
// read; the screen is 1920x1080; Addressables hands out the game's content that the game's stand-in builds
// and, for any other key, one blank placeholder asset named after it, since the game's art is not rebuilt;
// the profiler records nothing.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Set by Quit; the host decides what to do with it.</summary>
        public static bool quitRequested { get; private set; }
        public static void Quit() => quitRequested = true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool isFocused => true;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width; Screen.height = height;
            fullScreenMode = fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
    }

    /// <summary>The mouse cursor (the mod only names the type).</summary>
    public static class Cursor { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>A finished load: yielding it in a coroutine goes on at once.</summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        public AsyncOperationHandle(TObject result) { Result = result; }
        public TObject Result { get; }
        public TObject WaitForCompletion() => Result;
        public object Current => null;
        public bool MoveNext() => false;
        public void Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        static GameObject holder;

        /// <summary>The game's own content by key, which the game's stand-in builds (set when the game loads).</summary>
        internal static Func<string, Object> game;

        /// <summary>The game's content for the key, else one blank placeholder per key and type, named after the
        /// key; a GameObject one is kept under an inactive holder, so it never wakes.</summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string name = key?.ToString() ?? "";
            if (!loaded.TryGetValue((name, typeof(TObject)), out var asset) || !asset)
                loaded[(name, typeof(TObject))] = asset = game?.Invoke(name) is TObject content ? (Object)(object)content : Make(typeof(TObject), name);
            return new AsyncOperationHandle<TObject>((TObject)(object)asset);
        }

        static Object Make(Type type, string name)
        {
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                if (!holder) { holder = new GameObject("Addressables placeholders"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); }
                var go = new GameObject(name);
                go.transform.SetParent(holder.transform, false);
                return type == typeof(GameObject) ? (Object)go : go.GetComponent(type) ?? go.AddComponent(type);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type)) { var so = ScriptableObject.CreateInstance(type); so.name = name; return so; }
            var o = (Object)Object.Clone.New(type);
            o.name = name;
            return o;
        }
    }
}

namespace Unity.Profiling
{
    public struct ProfilerCategory
    {
        public static ProfilerCategory Any => default;
    }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, SumAllSamplesInFrame = 4, CollectOnlyOnCurrentThread = 8, WrapAroundWhenCapacityReached = 16, Default = StartImmediately | 64 }

    /// <summary>No profiler runs here: a recorder is never valid and holds no samples.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => default;
        public bool Valid => false;
        public int Count => 0;
        public long LastValue => 0;
        public void Dispose() { }
    }
}
