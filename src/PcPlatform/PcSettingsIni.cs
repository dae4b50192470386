using System.Collections.Generic;
using System.IO;

namespace PcPlatform
{
    // pc_settings.ini in the game folder (the folder that holds Dpr_Data): key=value lines.
    public static class PcSettingsIni
    {
        // Merged into Harness.Env.Ini, where keys the command line already set stay as they are.
        // A missing file means no lines.
        public static Dictionary<string, string> ReadAll()
        {
            var ini = Harness.Env.Ini;
            var f = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Harness.Env.Dir)), "pc_settings.ini");
            if (File.Exists(f))
                foreach (var line in File.ReadAllLines(f))
                {
                    var eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    if (!ini.ContainsKey(key)) ini[key] = line.Substring(eq + 1).Trim();
                }
            return ini;
        }
    }
}
