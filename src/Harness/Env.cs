/*
 * Gives the host a shared state: the game's data folder, a case-insensitive settings table and a
 * timestamped log that always writes to the console and also to a file once Open succeeds.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace Harness
{
    public static class Env
    {
        /// <summary>The game's Dpr_Data folder.</summary>
        public static string Dir = ".";
        public static string Name = "host";
        public static readonly Dictionary<string, string> Ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static StreamWriter log;
        private static readonly object gate = new object();

        /// <summary>
        /// If the file cannot be opened, the exception is swallowed and log stays null, so Log
        /// still writes to the console.
        /// </summary>
        public static void Open(string logPath) { try { log = new StreamWriter(logPath, true) { AutoFlush = true }; } catch (Exception) { } }
        /// <summary>
        /// The lock keeps lines from different threads from mixing on the console and in the file.
        /// </summary>
        public static void Log(string m) { string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + m; lock (gate) { Console.WriteLine(line); if (log != null) log.WriteLine(line); } }
    }
}
