/*
 * Times code only while diagnostics are on. The caller passes Start's stopwatch, or its null, back
 * to End with a tag.
 */
using System.Diagnostics;

namespace YoungNeji {
    // Profiling wrapper.
    //
    // - Start() returns null when diagnostics are disabled, End(tag,null) returns
    //   immediately, so wrapped code does no timing work when diagnostics are off.
    // - Only durations at or above 2 ms are logged as NEJI_PROF.
    public static class Prof01 {
        public static Stopwatch Start() {
            if (!Diagnostics03.enabled) return null;
            return Stopwatch.StartNew();
        }

        public static void End(string tag, Stopwatch sw) {
            if (sw == null) return;
            double ms = sw.Elapsed.TotalMilliseconds;
            // Diagnostics is checked again here, so turning it off mid-measurement drops the line.
            if (!Diagnostics03.enabled || ms < 2.0) return;
            Plugin.instance.Log.LogInfo("NEJI_PROF " + tag + " ms=" + ms.ToString("F1"));
        }
    }
}
