/*
 * Plays the finisher sound at a point from a short-lived object and keeps at most four alive,
 * destroying the oldest before a fifth starts. Each one destroys itself 1.5 unscaled seconds
 * later, stops its nonzero playing id and leaves the live list.
 */
using System.Collections.Generic;
using UnityEngine;
namespace YoungNeji {
public class FinalSound053 : MonoBehaviour {
    static readonly List<FinalSound053> live = new List<FinalSound053>();
    uint playing; float until;
    public static void Play(Vector3 point) {
        live.RemoveAll(x => !x);
        if (live.Count >= 4) { var old = live[0]; live.RemoveAt(0); if (old) Destroy(old.gameObject); }
        var go = new GameObject("Neji final chakra impact sound");
        go.transform.position = point;
        go.AddComponent<AkGameObj>();
        var sound = go.AddComponent<FinalSound053>();
        sound.until = Time.unscaledTime + 1.5f;
        sound.playing = AkSoundEngine.PostEvent("Play_YN04_finisher", go);
        live.Add(sound);
        Diagnostics03.Write("FINAL_AUDIO id=" + sound.playing + " position=" + point);
    }
    void Update() { if (Time.unscaledTime >= until) Destroy(gameObject); }
    void OnDestroy() { if (playing != 0) AkSoundEngine.StopPlayingID(playing, 30); live.Remove(this); }
}
}
