namespace PcPlatform
{
    public static class PcConfig
    {
        // Through Unity's log, so each line reaches Harness.Env's console and log file.
        public static void Log(string m) { UnityEngine.Debug.Log(m); }
    }
}
