/*
 * Logs tagged diagnostic lines, and writes nothing while the enabled flag is off.
 */
namespace YoungNeji {
    // Diagnostic writer; lines are logged only while enabled.
    public static class Diagnostics03 {
        public static bool enabled;

        public static void Write(string text) {
            if (!enabled) return;
            Plugin.instance.Log.LogInfo("NEJI03 " + text);
        }
    }
}
