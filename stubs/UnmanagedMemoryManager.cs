// Stand-in for the game's networking plug-in's UnmanagedMemoryManager, which is not here:
// native memory for what PcPia hands to the game, through Marshal.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

public static class UnmanagedMemoryManager
{
    public static IntPtr Alloc(int size) { return Marshal.AllocHGlobal(Math.Max(1, size)); }

    // Zero is allowed and does nothing.
    public static void Free(IntPtr p) { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }

    // The items back to back; size is the byte count.
    public static IntPtr WriteList<T>(List<T> list, ref int size) where T : struct
    {
        int one = Marshal.SizeOf<T>();
        size = one * list.Count;
        IntPtr p = Alloc(size);
        for (int i = 0; i < list.Count; i++) Marshal.StructureToPtr(list[i], p + one * i, false);
        return p;
    }

    // Nul-terminated UTF-8; length counts the terminating zero.
    public static IntPtr WriteUtf8(string s, ref int length)
    {
        byte[] b = Encoding.UTF8.GetBytes(s ?? "");
        length = b.Length + 1;
        IntPtr p = Alloc(length);
        Marshal.Copy(b, 0, p, b.Length);
        Marshal.WriteByte(p, b.Length, 0);
        return p;
    }
}
