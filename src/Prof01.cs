/*
 * Times a block only while Diagnostics03.enabled is set. Start returns null otherwise, End ignores
 * null, and only runs of 2 ms or more are logged.
 */
using System.Diagnostics;

namespace YoungNeji
{
    public static class Prof01
    {
        public static Stopwatch Start() { return Diagnostics03.enabled ? Stopwatch.StartNew() : null; }
        public static void End(string tag, Stopwatch sw)
        {
            if (sw == null) return;
            double ms = sw.Elapsed.TotalMilliseconds;
            if (Diagnostics03.enabled && ms >= 2) Plugin.instance.Log.LogInfo("NEJI_PROF " + tag + " ms=" + ms.ToString("F1"));
        }
    }
}
