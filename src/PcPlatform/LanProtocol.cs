/*
 * Defines the flat LAN wire format and the shared state for carrying it, both over direct TCP and
 * through the world relay tunnel. Senders start a frame with LanWriter.Frame, append little-endian
 * fields, and call FrameBytes to patch the length; LanConn.Send then queues the frame. Receivers
 * parse fields with LanReader and check Bad once at the end, since short reads return zeros
 * instead of throwing. Tunnel packets enter through LanTunnel.Receive under a lock, each tagged
 * with a due time, and Take drains the due ones into a single reused list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PcPlatform
{
    // Flat shared LAN protocol.
    internal static class LanMsg
    {
        /// <summary>
        /// Four ASCII bytes that, per the comment below, prefix each UDP discovery datagram before
        /// its type byte.
        /// </summary>
        public static readonly byte[] Magic = { Convert.ToByte('B'), Convert.ToByte('D'), Convert.ToByte('L'), Convert.ToByte('N') };
        // TCP: u16 length + payload.
        public const byte JoinReq = 1, JoinAck = 2, StationJoin = 3, StationLeave = 4, Data = 5, Ping = 6, Pong = 7, Leave = 8, SessionEnd = 9;
        // UDP discovery datagram: magic + u8 type.
        public const byte Probe = 1, Beacon = 2;
        public const int MaxFrame = 4096;
    }

    // Little-endian builder. Integers are truncated per byte, so values wider than the field
    // keep only their low bytes instead of throwing.
    internal sealed class LanWriter
    {
        /// <summary>
        /// Starting capacity; Need grows it on demand.
        /// </summary>
        private byte[] buf = new byte[256];
        private int len;
        public int Length { get { return len; } }
        /// <summary>
        /// Doubles the capacity, or grows straight to len + n when doubling is not enough; with len
        /// 250 and n 600 the new size is max(512, 850) = 850.
        /// </summary>
        private void Need(int n) { if (len + n > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, len + n)); }
        public LanWriter U8(int v) { Need(1); buf[len++] = (byte)v; return this; }
        /// <summary>
        /// Low byte first: 0x1234 is written as 34 12, and 70000 (0x11170) keeps only 0x1170.
        /// </summary>
        public LanWriter U16(int v) { Need(2); buf[len++] = (byte)v; buf[len++] = (byte)(v >> 8); return this; }
        public LanWriter I32(int v) { Need(4); for (int i = 0; i < 4; i++) buf[len++] = (byte)(v >> (8 * i)); return this; }
        public LanWriter U32(uint v) { return I32(unchecked((int)v)); }
        public LanWriter U64(ulong v) { Need(8); for (int i = 0; i < 8; i++) buf[len++] = (byte)(v >> (8 * i)); return this; }
        public LanWriter I64(long v) { return U64(unchecked((ulong)v)); }
        public LanWriter Bytes(byte[] b, int off, int n) { Need(n); Buffer.BlockCopy(b, off, buf, len, n); len += n; return this; }
        // u16 length + bytes (n <= 65535 — callers bound their own).
        public LanWriter Blob(byte[] b) { int n = b == null ? 0 : b.Length; U16(n); if (n > 0) Bytes(b, 0, n); return this; }
        // u8 length + utf8 (<= 255 bytes).
        public LanWriter Str(string s)
        {
            byte[] u = Encoding.UTF8.GetBytes(s ?? "");
            // The cap counts bytes, not characters, so a long string is cut at byte 255.
            int n = Math.Min(u.Length, 255);
            U8(n);
            return Bytes(u, 0, n);
        }
        /// <summary>
        /// Copies only the len bytes written so far, so the writer can keep appending afterwards.
        /// </summary>
        public byte[] ToArray() { byte[] r = new byte[len]; Buffer.BlockCopy(buf, 0, r, 0, len); return r; }
        // Frame under construction: u16 length placeholder + type byte. FrameBytes fixes the length.
        public static LanWriter Frame(byte type) { LanWriter w = new LanWriter(); w.U16(0).U8(type); return w; }
        /// <summary>
        /// Only meaningful on a writer begun by Frame, because it overwrites the first two bytes.
        /// </summary>
        public byte[] FrameBytes()
        {
            // The length covers the type byte and payload but not the two length bytes; a type
            // byte plus a 10-byte payload gives len 13, n 11, header 0B 00.
            int n = len - 2;
            buf[0] = (byte)n;
            buf[1] = (byte)(n >> 8);
            return ToArray();
        }
    }

    // Little-endian reader over a buffer; reads past the end clamp to 0 and flag Bad.
    internal sealed class LanReader
    {
        private readonly byte[] b;
        private int p;
        private readonly int end;
        public bool Bad;
        /// <summary>
        /// end is exclusive, so the reader sees bytes off through off + n - 1.
        /// </summary>
        public LanReader(byte[] b, int off, int n) { this.b = b; p = off; end = off + n; }
        public int Remaining { get { return end - p; } }
        /// <summary>
        /// A failed check does not advance p, and Bad is never reset, so later smaller reads may
        /// still succeed while Bad stays set.
        /// </summary>
        private bool Has(int n) { if (p + n <= end) return true; Bad = true; return false; }
        public int U8() { return Has(1) ? b[p++] : 0; }
        public int U16() { if (!Has(2)) return 0; int v = b[p] | (b[p + 1] << 8); p += 2; return v; }
        /// <summary>
        /// b[p + 3] &lt;&lt; 24 lands in the sign bit, so bytes FF FF FF FF read as -1.
        /// </summary>
        public int I32() { if (!Has(4)) return 0; int v = b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24); p += 4; return v; }
        public uint U32() { return unchecked((uint)I32()); }
        // Accumulates in ulong — (int)b[p] << 56 would overflow an int up top.
        public ulong U64() { if (!Has(8)) return 0; ulong v = 0; for (int i = 7; i >= 0; i--) v = (v << 8) | b[p + i]; p += 8; return v; }
        // Same bit pattern as the wire value.
        public long I64() { return unchecked((long)U64()); }
        /// <summary>
        /// On a short read it returns an empty array and consumes nothing.
        /// </summary>
        public byte[] Bytes(int n) { if (!Has(n)) return new byte[0]; byte[] r = new byte[n]; Buffer.BlockCopy(b, p, r, 0, n); p += n; return r; }
        /// <summary>
        /// The u16 prefix gives lengths of 0..65535, so Bytes never sees a negative count.
        /// </summary>
        public byte[] Blob() { return Bytes(U16()); }
        /// <summary>
        /// If the length byte exceeds what remains, it returns "" with p left just past the length
        /// byte.
        /// </summary>
        public string Str() { int n = U8(); if (!Has(n)) return ""; string s = Encoding.UTF8.GetString(b, p, n); p += n; return s; }
        /// <summary>
        /// Returns everything unread, and an empty array at the end.
        /// </summary>
        public byte[] Rest() { return Bytes(end - p); }
    }

    // One LAN TCP connection: server side accepts LanConns, client side owns one.
    internal sealed class LanConn
    {
        public Socket Sock;
        public IPEndPoint Remote;
        public bool Connecting;
        public long ConnectDeadline;
        /// <summary>
        /// Receive buffer; InLen counts the valid bytes in it.
        /// </summary>
        public byte[] In = new byte[8192];
        public int InLen;
        public readonly Queue<byte[]> Out = new Queue<byte[]>();
        public byte[] OutCur;
        public int OutOff;
        public int OutBytes;  // current unflushed total
        public long Born, LastHeard, LastPing;
        public int Rtt = -1;
        public ulong Cid;
        public bool Joined, Dead, CloseAfterFlush;
        public bool Tunnel;    // arrived over the world relay
        public ulong PeerId;   // the player's world-channel id when Tunnel
        public uint TunnelId;
        public int TunnelEpoch;
        /// <summary>
        /// A tunnelled connection is named by its world id as 16 hex digits, otherwise by its
        /// endpoint, or "?" when Remote is unset.
        /// </summary>
        public string Where { get { return Tunnel ? "world player " + PeerId.ToString("x16") : (Remote == null ? "?" : Remote.ToString()); } }
        /// <summary>
        /// Once Dead, frames are dropped silently rather than queued.
        /// </summary>
        public void Send(byte[] frame) { if (!Dead) { Out.Enqueue(frame); OutBytes += frame.Length; } }
    }

    // Packetizing tunnel over the world relay; LAN players are addressed by world id.
    internal static class LanTunnel
    {
        /// <summary>
        /// Probe and Beacon reuse the values of the LanMsg discovery types.
        /// </summary>
        public const byte Probe = 1, Beacon = 2, Open = 3, Data = 4, Close = 5, PeerLeft = 6;
        public const int Chunk = 3000;
        public static volatile WorldNet World;
        public static volatile bool Accepting;
        /// <summary>
        /// World is read once into a local, so the null check and the InWorld read use the same
        /// object even if the volatile field changes.
        /// </summary>
        public static bool Up { get { WorldNet w = World; return PcLanConfig.Tunnel && w != null && w.InWorld; } }
        /// <summary>
        /// A connection counts as alive only while the relay link epoch still matches the one
        /// stored on it.
        /// </summary>
        public static bool Alive(LanConn c) { WorldNet w = World; return w != null && w.InWorld && w.LinkEpoch == c.TunnelEpoch; }
        public static int Rtt { get { WorldNet w = World; return PcLanConfig.Tunnel && w != null ? w.TunnelRtt : 0; } }

        internal struct Item { public ulong From; public byte[] Data; public long Due; }
        private static readonly Queue<Item> queue = new Queue<Item>();
        private static readonly List<Item> taken = new List<Item>();
        /// <summary>
        /// Added to each item's due time when it is received.
        /// </summary>
        internal static volatile int TestDelayMs;
        public static void Receive(ulong from, byte[] data)
        {
            // Packets are dropped while not accepting, and when null or empty.
            if (!Accepting || data == null || data.Length < 1) return;
            lock (queue)
            {
                // At MaxQueued a full queue drops Probe and Beacon silently; any other op sets
                // overflowed, which TakeOverflow reports.
                if (queue.Count < MaxQueued) queue.Enqueue(new Item { From = from, Data = data, Due = LanNet.Now + TestDelayMs });
                else if (data[0] != Probe && data[0] != Beacon) overflowed = true;
            }
        }
        private const int MaxQueued = 65536;
        private static bool overflowed;
        public static bool TakeOverflow()  // a control packet was dropped; caller must rejoin
        {
            // Reads and resets the flag under the queue lock, so an overflow is reported once.
            lock (queue) { bool over = overflowed; overflowed = false; return over; }
        }
        public static List<Item> Take()
        {
            taken.Clear();
            // Stops at the first item not yet due, so items behind it wait even if they are due,
            // keeping arrival order.
            lock (queue) { long now = LanNet.Now; while (queue.Count > 0 && queue.Peek().Due <= now) taken.Add(queue.Dequeue()); }
            // The same list comes back on every call and is cleared at the next one, so callers
            // must finish with it first.
            return taken;
        }
        public const int MaxBacklog = 256 * 1024;
        public static readonly byte[] PeerLeftData = { PeerLeft };
        public static void Clear() { lock (queue) queue.Clear(); }
        /// <summary>
        /// Prefixes the op byte; body must be non-null.
        /// </summary>
        public static byte[] Pack(byte op, byte[] body) { return new LanWriter().U8(op).Bytes(body, 0, body.Length).ToArray(); }
        /// <summary>
        /// Produces five bytes: the op, then the id little-endian.
        /// </summary>
        public static byte[] Id(byte op, uint id) { return new LanWriter().U8(op).U32(id).ToArray(); }
        /// <summary>
        /// Does nothing while World is null.
        /// </summary>
        public static void Send(ulong to, byte[] data) { WorldNet w = World; if (w != null) w.SendTunnel(to, data); }
    }
}
