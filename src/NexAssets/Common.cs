/*
 * Keeps a default user pointer for later reads, and reports NEX initialization as failed without
 * ever calling the given callback.
 */
namespace NexAssets
{
    public class Common
    {
        private static System.IntPtr user = System.IntPtr.Zero;
        public static void SetDefaultUser(System.IntPtr p) { user = p; }
        public static System.IntPtr GetDefaultUser() { return user; }
        public static bool InitializeNex() { return false; }
        public static bool InitializeNexAsync(NexPlugin.AsyncResultCB cb) { return false; }
    }
}
