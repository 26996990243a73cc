// Stand-in for the game's audio engine (Wwise: AkSoundEngine, AkGameObj and their enums and callback), which
// cannot be had here. Nothing plays: PostEvent gives each event a new playing id and keeps it in a public list
// a host can print; stopping, pausing, switches and output capture keep the values they are given. Stopping an
// event ends it, so an end-of-event callback asked for then runs.
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2 }
public enum AkCallbackType { AK_EndOfEvent = 1 }
public enum AkActionOnEventType { AkActionOnEventType_Pause = 1, AkActionOnEventType_Resume = 2 }
public enum AkCurveInterpolation { AkCurveInterpolation_Linear = 4 }
public class AkCallbackInfo { }
public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

/// <summary>Marks a GameObject as a sound emitter.</summary>
public class AkGameObj : MonoBehaviour { }

public static class AkSoundEngine
{
    public sealed class PostedEvent
    {
        public uint playingId;
        public string name;
        public GameObject gameObject;
        public bool stopped, paused;
        internal uint flags;
        internal AkCallbackManager.EventCallback callback;
        internal object cookie;
        public override string ToString() => playingId + " " + name + " on " + (gameObject ? gameObject.name : "null") + (stopped ? " (stopped)" : paused ? " (paused)" : "");
    }

    /// <summary>Every posted event, in order.</summary>
    public static readonly List<PostedEvent> Posted = new List<PostedEvent>();
    /// <summary>Each switch set, in order: group, state, game object.</summary>
    public static readonly List<(string group, string state, GameObject gameObject)> Switches = new List<(string, string, GameObject)>();
    /// <summary>The file given to StartOutputCapture while a capture runs, else null; nothing is written to it.</summary>
    public static string CaptureFile;

    public static uint PostEvent(string eventName, GameObject gameObject) => PostEvent(eventName, gameObject, 0, null, null);

    public static uint PostEvent(string eventName, GameObject gameObject, uint flags, AkCallbackManager.EventCallback callback, object cookie)
    {
        var e = new PostedEvent { playingId = (uint)Posted.Count + 1, name = eventName, gameObject = gameObject, flags = flags, callback = callback, cookie = cookie };
        Posted.Add(e);
        return e.playingId;
    }

    static PostedEvent Find(uint playingId) => playingId >= 1 && playingId <= Posted.Count ? Posted[(int)playingId - 1] : null;

    public static void StopPlayingID(uint playingId, int transitionDuration)
    {
        var e = Find(playingId);
        if (e == null || e.stopped) return;
        e.stopped = true;
        if (e.callback != null && (e.flags & (uint)AkCallbackType.AK_EndOfEvent) != 0) e.callback(e.cookie, AkCallbackType.AK_EndOfEvent, new AkCallbackInfo());
    }

    public static void ExecuteActionOnPlayingID(AkActionOnEventType action, uint playingId, int transitionDuration, AkCurveInterpolation curve)
    {
        var e = Find(playingId);
        if (e != null) e.paused = action == AkActionOnEventType.AkActionOnEventType_Pause;
    }

    /// <summary>Nothing plays, so a live event is always at 0 ms.</summary>
    public static AKRESULT GetSourcePlayPosition(uint playingId, out int position)
    {
        position = 0;
        var e = Find(playingId);
        return e != null && !e.stopped ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
    }

    public static AKRESULT SetSwitch(string switchGroup, string switchState, GameObject gameObject)
    {
        Switches.Add((switchGroup, switchState, gameObject));
        return AKRESULT.AK_Success;
    }

    public static AKRESULT StartOutputCapture(string captureFileName)
    {
        CaptureFile = captureFileName;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT StopOutputCapture()
    {
        CaptureFile = null;
        return AKRESULT.AK_Success;
    }
}
