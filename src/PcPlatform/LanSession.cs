/*
 * Plain data records for LAN play: one describes a discovered session and how to reach it, the
 * other a station with its name, language and connection.
 */
using System.Net;

namespace PcPlatform {
    internal sealed class LanSession {
        public uint SessionId;
        public ulong HostCid;
        public ushort GameMode;
        public ushort Cur, Min, Max;
        public bool Opened;
        public bool Passworded;
        public ulong LocalCommId;
        public int CommVersion;
        public IPEndPoint Host;            // null when discovered via a world player
        public ulong Via;                  // world player id used when Host is null
        public long SeenAt;
        public string HostName = "";
        /// <summary>
        /// AppData starts as an empty array, not null.
        /// </summary>
        public byte[] AppData = new byte[0];
        public byte[] KeyHash = new byte[32];
        public byte[] WKeyHash = new byte[32];
        public string Fingerprint = "";
        /// <summary>
        /// Gives the host endpoint's text, or "world player " followed by Via as 16 zero-padded
        /// lowercase hex digits, so Via 0x1A shows as 000000000000001a.
        /// </summary>
        public string Where { get { return Host == null ? "world player " + Via.ToString("x16") : Host.ToString(); } }
    }

    internal sealed class LanStation {
        public ulong Cid;
        public int Index;
        public string Name = "";
        public byte Lang;
        public LanConn Conn;
    }
}
