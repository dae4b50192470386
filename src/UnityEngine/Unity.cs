/*
 * Minimal UnityEngine types: an empty class chain up to MonoBehaviour, application paths taken
 * from Harness.Env.Dir, a locked random range and Debug logging routed into Harness.Env.Log, plus
 * an in-place shuffle for lists.
 */
using System.IO;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public static class Application
    {
        public static string unityVersion = "2019.4.27f1";
        /// <summary>
        /// These initializers copy Env.Dir once, no later than the first use of Application, so a
        /// later change to Env.Dir is not seen here.
        /// </summary>
        public static string persistentDataPath = Harness.Env.Dir;
        public static string streamingAssetsPath = Path.Combine(Harness.Env.Dir, "StreamingAssets");
    }

    public static class Random
    {
        private static readonly System.Random r = new System.Random();
        /// <summary>
        /// Next's upper bound is exclusive, so Range(0, 3) gives 0, 1 or 2; the lock guards
        /// System.Random, which is not thread-safe.
        /// </summary>
        public static int Range(int min, int max) { lock (r) return r.Next(min, max); }
    }

    public static class Debug
    {
        public static void Log(object m) { Harness.Env.Log(m.ToString()); }
        public static void LogWarning(object m) { Harness.Env.Log("WARN " + m); }
        public static void LogError(object m) { Harness.Env.Log("ERROR " + m); }
    }
}

namespace INL1
{
    internal static class ExtensionsClass
    {
        private static System.Random rng = new System.Random();
        public static void Shuffle<T>(this IList<T> list)
        {
            int n = list.Count;
            // Fisher-Yates: for 3 items, position 2 swaps with one of 0..2, then position 1 with
            // 0..1.
            while (n > 1) { n--; int k = rng.Next(n + 1); T v = list[k]; list[k] = list[n]; list[n] = v; }
        }
    }
}
