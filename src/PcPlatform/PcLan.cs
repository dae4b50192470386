/*
 * Runs a LAN session layer that can host a session or join one, discover sessions by UDP probe and
 * beacon, and carry data frames in a star: clients send to the host, which relays to the other
 * stations. Network callbacks (Inbox, OnLost, OnData) only enqueue items. Dispatch, on the owner
 * thread, drains that queue, runs the join and roster handshakes, and finishes browses and
 * timed-out joins. Received data waits in per kind-and-port queues until Receive reads it. Session
 * events collect in pendingEvents during a Dispatch and become visible to TakeEvents only at its
 * end. Start must run before any session call, and LeaveSession resets all per-session state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PcPlatform
{
    public static class PcLan
    {
        /// <summary>
        /// Deliver drops an incoming packet once its kind/port queue already holds this many.
        /// </summary>
        const int MaxQueuedPerPort = 4096;
        /// <summary>
        /// ReadySend reports ResultNotReady once a connection has more than 4 MiB (4194304 bytes)
        /// waiting to go out.
        /// </summary>
        const int MaxOutBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Status becomes StatusRunning when a session is created or a join is answered, and
        /// StatusFailed when a running client loses its host. ResetSession returns it to
        /// StatusNone.
        /// </summary>
        const int StatusNone = 0, StatusRunning = 1, StatusFailed = 4;

        /// <summary>
        /// Codes returned by the entry points and passed to PcPia.CompleteAsync. ResultOk, zero, is
        /// the only success value.
        /// </summary>
        const uint ResultOk = 0;
        const uint ResultNetworkError = 3109;
        const uint ResultNoData = 11273;
        const uint ResultNotInSession = 11303;
        const uint ResultNotReady = 19469;
        const uint ResultJoinFailed = 25657;
        const uint ResultMismatch = 26680;
        const uint ResultNoAnswer = 27662;
        const uint ResultSessionGone = 27723;
        const uint ResultStationFull = 27724;
        const uint ResultWrongPassword = 27729;
        const uint ResultSessionClosed = 27731;
        const uint ResultConnectionLost = 35960;
        const uint ResultBufferTooSmall = 68612;
        const uint ResultInvalidArgument = 68615;
        const uint ResultInvalidState = 68616;

        /// <summary>
        /// Frame types written with LanWriter.Frame and switched on in HandleFrame. ConnStart is a
        /// client's join request, Answer is the host's reply, StaJoined and StaLeft are roster
        /// updates from the host, Left is a client leaving, and Closed is the host ending the
        /// session or kicking.
        /// </summary>
        const byte FrameConnStart = 1, FrameAnswer = 2, FrameStaJoined = 3, FrameStaLeft = 4, FrameData = 5, FrameLeft = 8, FrameClosed = 9;
        /// <summary>
        /// Protocol is checked exactly in HostJoin. DatagramVersion and the two kinds follow
        /// LanMsg.Magic in probe and beacon datagrams.
        /// </summary>
        const byte Protocol = 3, DatagramVersion = 3, ProbeKind = 1, BeaconKind = 2;

        // a leave is held back (a few rounds at most) while packets from the leaving station are still queued
        static int heldLeave = 0;

        /// <summary>
        /// Set by SetLocal. It is sent in join requests and beacons and must match exactly on both
        /// sides.
        /// </summary>
        static int commVersion;
        /// <summary>
        /// SHA-256 of the startup key, compared byte for byte in FinishBrowse and HostJoin. It
        /// starts as 32 zero bytes until SetStartup runs.
        /// </summary>
        static byte[] keyHash = new byte[32];
        static string myName = "";
        static byte myLang = 1;
        /// <summary>
        /// SetStartup replaces both timing defaults whenever it is given non-zero values.
        /// </summary>
        internal static uint KeepAliveMs = 1000;
        internal static uint SilenceMs = 10000;

        /// <summary>
        /// Upper bound on how many sessions FinishBrowse keeps. SetSessionList turns non-positive
        /// values back into 10.
        /// </summary>
        static int browseListMax = 10;

        internal static readonly object Gate = new object();

        public static bool Active { get; private set; }
        /// <summary>
        /// A fresh random id on every Start, never 0 or all ones. A cid of 0 means "everyone" as a
        /// destination and "no one" in Station lookups.
        /// </summary>
        public static ulong MyCid { get; private set; }

        enum Role { None, Host, Client }
        static Role role = Role.None;
        /// <summary>
        /// When hosting this is the session built by Create. When a client, it is the browsed
        /// LanSession object, adopted and overwritten in ClientJoined.
        /// </summary>
        static LanSession own;                  // my session, host or client
        static string ownPassword;

        /// <summary>
        /// One slot per station index, 16 in all. When hosting, the host sits in slot 0 with no
        /// Conn. When a client, the slots mirror the host's roster.
        /// </summary>
        static readonly LanStation[] stations = new LanStation[16];
        static int myIndex = -1;
        /// <summary>
        /// This and hostConn below concern the link to the host: hostConn is the client's direct or
        /// tunnelled connection to it, and stays null while hosting.
        /// </summary>
        static ulong hostCid;
        static LanConn hostConn;

        /// <summary>
        /// Join state lives only between Join and ClientJoined or FailJoin. joinDeadline is on the
        /// LanNet.Now clock, and joinThroughWorld marks that the single tunnel fallback has been
        /// used.
        /// </summary>
        static bool joining;
        static LanSession joinTarget;
        static bool joinThroughWorld;
        static string joinPassword, joinWKey;
        static long joinDeadline;
        internal static int Status;             // 1 started, 4 failed
        /// <summary>
        /// Set to ResultConnectionLost when a running client loses its host. The caller reads it
        /// with PeekDispatchError and resets it with ClearDispatchError.
        /// </summary>
        static uint dispatchError;

        /// <summary>
        /// found holds every beacon heard during a browse, one entry per (SessionId, HostCid).
        /// browsed is the filtered list that Join and BrowsedProperty index into.
        /// </summary>
        static readonly List<LanSession> found = new List<LanSession>();
        static readonly List<LanSession> browsed = new List<LanSession>();
        static bool browsing;
        static long browseStart;
        static int probesSent;
        /// <summary>
        /// Browse length in ms, recomputed by StartBrowse from the tunnel round trip.
        /// </summary>
        static int browseFor = 650;
        /// <summary>
        /// Written into each probe. OnBeacon reads the echoed value but does not compare it.
        /// </summary>
        static uint nonce;                      // last probe's
        static byte[] probe;
        static List<System.Net.IPAddress> probeTargets;
        static BrowseFilter filter;
        static int skippedOtherBuild;

        internal sealed class BrowseFilter
        {
            public ulong LocalCommId;
            public bool UseGameMode, UseMax, OpenedOnly, VacantOnly, ExcludePassword;
            public ushort GameMode, Max;
            public uint ResultSize;
        }

        /// <summary>
        /// Create clamps Max to 2..16. A null or empty Password means the session has no password.
        /// </summary>
        internal sealed class CreateArgs
        {
            public ushort GameMode, Min, Max;
            public bool Opened = true;
            public string Password, WKey;
            public byte[] AppData = new byte[0];
            public ulong LocalCommId;
        }

        /// <summary>
        /// An item is a frame (Type and Body) when Lost is null, and a connection-loss notice
        /// carrying the reason otherwise.
        /// </summary>
        struct InItem { public LanConn Conn; public byte Type; public byte[] Body; public string Lost; }
        struct Packet { public ulong Src; public byte[] Data; }

        static readonly Queue<InItem> inbox = new Queue<InItem>();
        /// <summary>
        /// Events go into pendingEvents while frames are handled, move to readyEvents at the end of
        /// Dispatch, and are handed out by TakeEvents. LeaveSession clears only the pending list.
        /// </summary>
        static readonly List<PiaPluginSession.SessionEvent> pendingEvents = new List<PiaPluginSession.SessionEvent>();
        static readonly List<PiaPluginSession.SessionEvent> readyEvents = new List<PiaPluginSession.SessionEvent>();
        /// <summary>
        /// The key packs kind above port. For example, kind 1 with port 5 gives 0x10005, which is
        /// 65541.
        /// </summary>
        static readonly Dictionary<int, Queue<Packet>> recvQ = new Dictionary<int, Queue<Packet>>();   // kind<<16|port

        static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
        /// <summary>
        /// Redraws until the value is neither 0 nor ulong.MaxValue, so a cid never collides with
        /// the "everyone/none" value 0.
        /// </summary>
        static ulong Random64() { var b = new byte[8]; ulong v = 0; while (v == 0 || v == ulong.MaxValue) { rng.GetBytes(b); v = BitConverter.ToUInt64(b, 0); } return v; }
        /// <summary>
        /// Redraws on 0, so session ids and nonces are never zero.
        /// </summary>
        static uint Random32() { var b = new byte[4]; uint v = 0; while (v == 0) { rng.GetBytes(b); v = BitConverter.ToUInt32(b, 0); } return v; }
        static byte[] Sha(string s) { using (var h = SHA256.Create()) return h.ComputeHash(Encoding.UTF8.GetBytes(s ?? "")); }
        /// <summary>
        /// Byte-wise comparison that returns false on null or on different lengths, and stops at
        /// the first difference.
        /// </summary>
        static bool Same(byte[] a, byte[] b) { if (a == null || b == null || a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }

        // --- lifetime -------------------------------------------------------------------

        internal static void Start()
        {
            // Config is loaded first because PcLanConfig.Tunnel is read below and PcLanConfig
            // settings are used throughout. Every Start draws a new MyCid.
            PcLanConfig.Load();
            Active = true;
            MyCid = Random64();
            ResetSession();
            LanTunnel.Clear();
            LanTunnel.Accepting = PcLanConfig.Tunnel;
        }
        internal static void Stop()
        {
            // A second Stop does nothing. LeaveSession runs while still Active, so departure
            // frames are queued before CloseAll tears the connections down.
            if (!Active) return;
            LeaveSession("framework finalized");
            Active = false;
            LanTunnel.Accepting = false;
            LanNet.CloseAll();
            LanNet.StopThread();
            // Queues are emptied so nothing from the stopped run reaches Dispatch or TakeEvents
            // later.
            inbox.Clear(); readyEvents.Clear(); pendingEvents.Clear();
        }

        internal static void SetLocal(int version) { commVersion = version; }
        internal static void SetSessionList(int max) { browseListMax = max > 0 ? max : 10; }
        internal static void SetStartup(uint silenceMax, uint keepAlive, byte[] key, string name, byte lang)
        {
            SilenceMs = silenceMax > 0 ? silenceMax : 10000;
            KeepAliveMs = keepAlive > 0 ? keepAlive : 1000;
            // A null key is hashed as an empty array, so keyHash is always 32 bytes.
            using (var sha = SHA256.Create()) keyHash = sha.ComputeHash(key ?? new byte[0]);
            myName = name ?? "";
            myLang = lang;
        }

        /// <summary>
        /// Clears only per-session state. The browse lists, the inbox and the event lists are left
        /// for callers to clear.
        /// </summary>
        static void ResetSession()
        {
            role = Role.None;
            own = null;
            ownPassword = null;
            for (int i = 0; i < stations.Length; i++) stations[i] = null;
            myIndex = -1;
            hostCid = 0;
            hostConn = null;
            joining = false;
            joinTarget = null;
            Status = StatusNone;
            dispatchError = ResultOk;
            // Unread packets of the old session are dropped with their queues.
            recvQ.Clear();
        }

        // --- session ending ---------------------------------------------------------------

        internal static void LeaveSession(string why)
        {
            // When hosting, every live station gets FrameClosed and its connection is set to close
            // once the frame has flushed.
            if (role == Role.Host)
            {
                byte[] left = LanWriter.Frame(FrameClosed).FrameBytes();
                foreach (var st in stations)
                    if (st != null && st.Conn != null && !st.Conn.Dead) { st.Conn.Send(left); st.Conn.CloseAfterFlush = true; st.Conn.Born = LanNet.Now; }
                // Host sockets close so no new connection can arrive.
                LanNet.CloseHostSockets();
                PcConfig.Log("LAN: hosted session " + own.SessionId.ToString("x8") + " closed (" + why + ")");
            }
            else if (role == Role.Client || joining)
            {
                // A client, or a station still joining, tells the host with FrameLeft. The log
                // line is written only when the join had completed.
                if (hostConn != null && !hostConn.Dead) { hostConn.Send(LanWriter.Frame(FrameLeft).FrameBytes()); hostConn.CloseAfterFlush = true; hostConn.Born = LanNet.Now; }
                if (role == Role.Client) PcConfig.Log("LAN: left session " + own.SessionId.ToString("x8") + " (" + why + ")");
            }
            // connections that never joined go too
            foreach (var c in LanNet.Conns.ToArray())
                if (!c.Joined && c != hostConn && !c.CloseAfterFlush) LanNet.Close(c);
            // With browsing off, FinishBrowse will not run, so an open browse never completes.
            browsing = false;
            ResetSession();
            pendingEvents.Clear();
        }

        // --- dispatch (owner thread only) -----------------------------------------------------

        internal static uint PeekDispatchError() { return dispatchError; }
        internal static void ClearDispatchError() { dispatchError = ResultOk; }

        /// <summary>
        /// Order matters: inbox items first, then the browse and join timers, then promotion of
        /// pending events, so events raised by this round's frames become visible at once.
        /// </summary>
        internal static void Dispatch()
        {
            long now = LanNet.Now;
            while (inbox.Count > 0)
            {
                // a leave never walks past its owner's queued data
                InItem it = inbox.Peek();
                ulong leaving = LeavingCid(it);
                // If the next item removes a station whose packets are still queued, processing
                // stops for this call so the game can read them first. Later items wait as well.
                // After 3 held calls the leave goes through: with 2 packets left unread, calls 1
                // to 3 break with heldLeave at 1, 2 and 3, and call 4 handles the leave and purges
                // them.
                if (leaving != 0 && HasPacketsFrom(leaving) && heldLeave < 3) { heldLeave++; break; }
                heldLeave = 0;
                inbox.Dequeue();
                // A loss notice goes to HandleLost. Anything else is a frame.
                if (it.Lost != null) HandleLost(it.Conn, it.Lost);
                else HandleFrame(it.Conn, it.Type, it.Body);
            }
            if (browsing && now - browseStart >= browseFor) FinishBrowse();
            // On timeout the tunnel is tried once. JoinThroughWorld sets a new 10 s deadline and
            // refuses a second attempt, so the next timeout fails the join with ResultNoAnswer.
            if (joining && now > joinDeadline && !JoinThroughWorld("no answer")) FailJoin(ResultNoAnswer, "no answer from the host");
            if (pendingEvents.Count > 0)
            {
                readyEvents.AddRange(pendingEvents);
                pendingEvents.Clear();
            }
        }

        // which station this item of people-leaving is (zero otherwise)
        static ulong LeavingCid(InItem it)
        {
            if (role == Role.Host)
            {
                if (it.Lost != null || it.Type == FrameLeft) { var st = StationOf(it.Conn); return st != null ? st.Cid : 0; }
            }
            else if (role == Role.Client && it.Lost == null && it.Type == FrameStaLeft && it.Body != null && it.Body.Length >= 9)
            {
                return new LanReader(it.Body, 1, 8).U64();
            }
            return 0;
        }
        static bool HasPacketsFrom(ulong cid)
        {
            // Linear scan of every queued packet on every kind/port.
            foreach (var q in recvQ.Values) foreach (var p in q) if (p.Src == cid) return true;
            return false;
        }

        internal static List<PiaPluginSession.SessionEvent> TakeEvents()
        {
            // Returns a copy and empties the ready list, so each event is handed out once.
            var list = new List<PiaPluginSession.SessionEvent>(readyEvents);
            readyEvents.Clear();
            return list;
        }

        static void Event(PiaPluginSession.EventType type, ulong cid, int index)
        {
            pendingEvents.Add(new PiaPluginSession.SessionEvent { eventType = type, constantId = cid, stationIndex = index });
        }
        /// <summary>
        /// Both only enqueue. Handling waits for the next Dispatch.
        /// </summary>
        internal static void Inbox(LanConn c, byte type, byte[] body) { inbox.Enqueue(new InItem { Conn = c, Type = type, Body = body }); }
        internal static void OnLost(LanConn c, string why) { inbox.Enqueue(new InItem { Conn = c, Lost = why }); }
        /// <summary>
        /// While hosting, any connection other than hostConn belongs to a station or a would-be
        /// station.
        /// </summary>
        internal static bool IsHostSide(LanConn c) { return role == Role.Host && c != hostConn; }
        internal static void OnConnected(LanConn c)
        {
            // Acts only on the join connection while a join is pending. Join calls it at once when
            // the connection is already up.
            if (c != hostConn || !joining) return;
            var w = LanWriter.Frame(FrameConnStart);
            // The join request fields must stay in the order HostJoin reads them. The world key
            // and the target's app data are sent as SHA-256 hashes, not as raw values.
            w.U8(Protocol).U64(MyCid).Str(PcLanConfig.Fingerprint).U64(joinTarget.LocalCommId).I32(commVersion);
            w.Bytes(keyHash, 0, 32).Bytes(Sha(joinWKey), 0, 32).U32(joinTarget.SessionId).Str(joinPassword).Str(myName).U8(myLang);
            w.U16(joinTarget.GameMode).U16(joinTarget.Max);
            using (var h = SHA256.Create()) w.Bytes(h.ComputeHash(joinTarget.AppData ?? new byte[0]), 0, 32);
            c.Send(w.FrameBytes());
        }
        internal static void OnData(LanConn c, byte[] body)
        {
            // The host relays a joined client's data to every other joined station that dst
            // selects (0 means all). Each copy is rebuilt with the sender's connection cid as the
            // source.
            if (role == Role.Host)
            {
                if (!c.Joined) return;
                var r = new LanReader(body, 0, body.Length);
                // The header is kind (1 byte), port (2), src (8) and dst (8), 19 bytes before the
                // payload.
                int kind = r.U8(), port = r.U16();
                r.U64(); ulong dst = r.U64();                    // whatever a client claims about the source: irrelevant here
                if (r.Bad) return;
                byte[] framed = null;
                foreach (var st in stations)
                    if (st != null && st.Conn != null && st.Conn != c && st.Conn.Joined && (dst == 0 || dst == st.Cid))
                    {
                        // The relay frame is built lazily, once, and the same bytes go to every
                        // recipient.
                        if (framed == null) framed = DataFrame(kind, port, c.Cid, dst, r.Rest());
                        st.Conn.Send(framed);
                    }
                // The host queues a copy for itself only when the data is broadcast or addressed
                // to it. Frames for other stations are relayed but not queued.
                if (dst == 0 || dst == MyCid)
                {
                    inbox.Enqueue(new InItem { Conn = c, Type = FrameData, Body = body });
                    return;
                }
            }
            else inbox.Enqueue(new InItem { Conn = c, Type = FrameData, Body = body });
        }
        /// <summary>
        /// Same layout as the header OnData and Deliver read, followed by the raw payload.
        /// </summary>
        static byte[] DataFrame(int kind, int port, ulong src, ulong dst, byte[] payload)
        {
            var w = LanWriter.Frame(FrameData);
            w.U8(kind).U16(port).U64(src).U64(dst).Bytes(payload, 0, payload.Length);
            return w.FrameBytes();
        }
        internal static void OnTimer(long now)
        {
            // StartBrowse sends probe 1. This sends probe 2 at 200 ms or later and probe 3 at 400
            // ms or later. For example, a tick at 250 ms with probesSent 1 sends and sets 2, a
            // tick at 420 ms sends and sets 3, and no more follow.
            if (browsing && probesSent < 3 && now - browseStart >= 200 * probesSent) { probesSent++; LanNet.SendProbes(probeTargets, probe); }
        }

        // --- host side --------------------------------------------------------------------

        internal static byte[] BuildBeacon(LanReader probeBody)
        {
            // A beacon answers only a probe whose comm id matches the hosted session. Otherwise
            // null is returned and nothing is sent.
            if (role != Role.Host || own == null) return null;
            ulong cid = probeBody.U64();
            uint nonce = probeBody.U32();
            if (probeBody.Bad || cid != own.LocalCommId) return null;
            var w = new LanWriter();
            // The beacon echoes the probe's nonce and advertises the port that joining clients
            // connect to. OnBeacon must read the fields in this same order.
            w.Bytes(LanMsg.Magic, 0, 4).U8(DatagramVersion).U8(BeaconKind).U32(nonce).U16(LanNet.ListenPort);
            w.U32(own.SessionId).U64(MyCid);
            // The flags byte has bit 0 for opened and bit 1 for passworded, and the station count
            // includes the host.
            w.U16(own.GameMode).U16(StationCount()).U16(own.Min).U16(own.Max).U8((own.Opened ? 1 : 0) | (own.Passworded ? 2 : 0));
            w.U64(own.LocalCommId).I32(own.CommVersion).Bytes(own.KeyHash, 0, 32).Bytes(own.WKeyHash, 0, 32);
            w.Str(own.Fingerprint).Str(myName).Blob(own.AppData);
            return w.ToArray();
        }

        internal static void OnBeacon(LanReader r, System.Net.IPEndPoint from, ulong via)
        {
            // Beacons arriving outside a browse are ignored. The reader starts at the nonce.
            if (!browsing) return;
            var s = new LanSession();
            r.U32();                                             // nonce: accepted
            int listenPort = r.U16();
            s.SessionId = r.U32(); s.HostCid = r.U64();
            s.GameMode = (ushort)r.U16();
            s.Cur = (ushort)r.U16(); s.Min = (ushort)r.U16(); s.Max = (ushort)r.U16();
            int flags = r.U8(); s.Opened = (flags & 1) != 0; s.Passworded = (flags & 2) != 0;
            s.LocalCommId = r.U64(); s.CommVersion = r.I32();
            s.KeyHash = r.Bytes(32); s.WKeyHash = r.Bytes(32);
            s.Fingerprint = r.Str(); s.HostName = r.Str(); s.AppData = r.Blob();
            // A malformed beacon or one from this instance's own cid is dropped.
            if (r.Bad || s.HostCid == MyCid) return;
            // The host endpoint is the sender's address with the advertised port. A non-zero via
            // is what OpenTunnel later uses to reach the host through the world link.
            s.Host = from != null ? new System.Net.IPEndPoint(from.Address, listenPort) : null;
            s.Via = via;
            s.SeenAt = LanNet.Now;
            // A repeat beacon replaces the entry but keeps a direct endpoint or via already known,
            // so a session heard both directly and through the tunnel keeps both routes.
            for (int i = 0; i < found.Count; i++)
                if (found[i].SessionId == s.SessionId && found[i].HostCid == s.HostCid) { s.Host = found[i].Host ?? s.Host; s.Via = found[i].Via != 0 ? found[i].Via : s.Via; found[i] = s; return; }
            found.Add(s);
        }

        // --- client side ------------------------------------------------------------------

        internal static bool StartBrowse(BrowseFilter f)
        {
            // Returns false, starting nothing, if the probe socket cannot open. Otherwise results
            // from any earlier browse are discarded.
            if (!LanNet.OpenProber()) return false;
            filter = f;
            found.Clear();
            browsed.Clear();
            skippedOtherBuild = 0;
            nonce = Random32();
            var w = new LanWriter();
            w.Bytes(LanMsg.Magic, 0, 4).U8(DatagramVersion).U8(ProbeKind).U64(f.LocalCommId).U32(nonce);
            probe = w.ToArray();
            probeTargets = LanNet.ProbeTargets();
            browsing = true;
            browseStart = LanNet.Now;
            // For example, a tunnel round trip of 120 ms gives 650 + 240 = 890 ms. Round trips of
            // 300 ms or more hit the cap of 1250 ms.
            browseFor = 650 + Math.Min(600, 2 * LanTunnel.Rtt);
            probesSent = 1;
            LanNet.SendProbes(probeTargets, probe);
            return true;
        }

        // sessions of a different build or settings are not listed at all, only counted
        static void FinishBrowse()
        {
            browsing = false;
            browsed.Clear();
            foreach (var s in found)
            {
                // A different comm id is skipped without being counted. Only build, version or key
                // mismatches raise skippedOtherBuild.
                if (s.LocalCommId != filter.LocalCommId) continue;
                if (s.Fingerprint != PcLanConfig.Fingerprint || s.CommVersion != commVersion || !Same(s.KeyHash, keyHash)) { skippedOtherBuild++; continue; }
                if (filter.UseGameMode && s.GameMode != filter.GameMode) continue;
                if (filter.UseMax && s.Max != filter.Max) continue;
                if (filter.OpenedOnly && !s.Opened) continue;
                if (filter.VacantOnly && s.Cur >= s.Max) continue;
                if (filter.ExcludePassword && s.Passworded) continue;
                browsed.Add(s);
                if (browsed.Count >= browseListMax) break;                      // session list max is our own budget: the filter's result size only ever curtails further
                // For example, with browseListMax 10 and ResultSize 4, the list stops at 4.
                if (filter.ResultSize > 0 && browsed.Count >= filter.ResultSize) break;
            }
            if (skippedOtherBuild > 0) PcConfig.Log("LAN: " + skippedOtherBuild + " session(s) of a different game build / mod set not listed (this build " + PcLanConfig.Fingerprint + ", " + PcLanConfig.Label + ")");
            if (browsed.Count > 0)
            {
                var sb = new StringBuilder("LAN: browse found");
                foreach (var s in browsed) sb.Append(" [").Append(s.Where).Append(' ').Append(s.SessionId.ToString("x8")).Append(' ').Append(s.Cur).Append('/').Append(s.Max)
                    .Append(s.Opened ? "" : " closed").Append(s.Passworded ? " pw" : "").Append(" data ").Append(s.AppData.Length).Append(']');
                PcConfig.Log(sb.ToString());
            }
            // The browse completes with ResultOk even when nothing was listed.
            PcPia.CompleteAsync(PiaPlugin.AsyncProcessId.BrowseSession, ResultOk);
        }

        internal static int BrowsedCount { get { return browsed.Count; } }
        /// <summary>
        /// An out-of-range index returns an empty property with a zeroed 512-byte buffer rather
        /// than an error.
        /// </summary>
        internal static PiaPluginSession.SessionPropertyNative BrowsedProperty(uint index)
        {
            var p = new PiaPluginSession.SessionPropertyNative { applicationData = new byte[512] };
            if (index < browsed.Count) Fill(ref p, browsed[(int)index], browsed[(int)index].Cur);
            return p;
        }
        internal static PiaPluginSession.SessionPropertyNative OwnProperty()
        {
            var p = new PiaPluginSession.SessionPropertyNative { applicationData = new byte[512] };
            // The live station count is used here instead of the stored Cur.
            if (own != null) Fill(ref p, own, (ushort)StationCount());
            return p;
        }

        static void Fill(ref PiaPluginSession.SessionPropertyNative p, LanSession s, ushort cur)
        {
            p.gameMode = s.GameMode; p.sessionId = s.SessionId; p.currentParticipantNum = cur;
            p.participantNumMin = s.Min; p.participantNumMax = s.Max;
            p.isOpened = s.Opened; p.isRestrictedByUserPassword = s.Passworded;
            // App data longer than 512 bytes is cut to the first 512, and applicationDataSize
            // reports the truncated length.
            int n = Math.Min(s.AppData.Length, 512);
            Buffer.BlockCopy(s.AppData, 0, p.applicationData, 0, n); p.applicationDataSize = (uint)n;
            p.targetConstantId = s.HostCid;
        }

        internal static uint Create(CreateArgs a)
        {
            // Refused while hosting, while a client, or mid-join.
            if (role != Role.None || joining) return ResultInvalidState;
            if (!LanNet.OpenHostSockets()) return ResultNetworkError;
            own = new LanSession
            {
                SessionId = Random32(), HostCid = MyCid, HostName = myName,
                GameMode = a.GameMode, Min = a.Min, Max = (ushort)Math.Max(2, Math.Min(16, (int)a.Max)),
                Opened = a.Opened, Passworded = !string.IsNullOrEmpty(a.Password),
                AppData = a.AppData ?? new byte[0],
                LocalCommId = a.LocalCommId, CommVersion = commVersion, KeyHash = keyHash, WKeyHash = Sha(a.WKey),
                Fingerprint = PcLanConfig.Fingerprint,
            };
            ownPassword = a.Password;
            role = Role.Host;
            myIndex = 0;
            hostCid = MyCid;
            // The host takes slot 0 with no connection and announces its own join as an event.
            stations[0] = new LanStation { Cid = MyCid, Index = 0, Name = myName, Lang = myLang };
            Status = StatusRunning;
            Event(PiaPluginSession.EventType.EventJoin, MyCid, 0);
            PcConfig.Log("LAN: created session " + own.SessionId.ToString("x8") + " (game mode " + own.GameMode + ", up to " + own.Max + (own.Passworded ? ", password" : "") + ")");
            return ResultOk;
        }

        /// <summary>
        /// Runs asynchronously. ResultOk means only that the attempt started, and the outcome
        /// arrives through CompleteAsync for JoinSession. The index refers to the last finished
        /// browse.
        /// </summary>
        internal static uint Join(uint index, string password, string wkey)
        {
            if (role != Role.None || joining) return ResultInvalidState;
            if (index >= browsed.Count) return ResultInvalidArgument;
            joinTarget = browsed[(int)index];
            joinPassword = password ?? "";
            joinWKey = wkey;
            joining = true;
            joinDeadline = LanNet.Now + 10000;
            joinThroughWorld = false;
            // Without a direct endpoint, or with direct joins disabled in config, only the world
            // link is tried.
            if (joinTarget.Host == null || !PcLanConfig.Direct)
            { if (!JoinThroughWorld("heard only through the world")) FailJoin(ResultJoinFailed, "the world link is gone"); return ResultOk; }
            // The connect timeout is shorter (3000 ms) when a tunnel fallback exists and is up,
            // and 5000 ms otherwise.
            hostConn = LanNet.Connect(joinTarget.Host, joinTarget.Via != 0 && LanTunnel.Up ? 3000 : 5000);
            if (hostConn.Dead) { if (!JoinThroughWorld("cannot connect")) FailJoin(ResultJoinFailed, "cannot reach " + joinTarget.Host); return ResultOk; }
            // If the connection is still connecting, nothing is sent here. OnConnected sends the
            // request when LanNet reports the connection up.
            if (!hostConn.Connecting) OnConnected(hostConn);
            return ResultOk;
        }

        static bool JoinThroughWorld(string why)
        {
            // Allowed once per join, and only for a session heard through a via while the tunnel
            // is up.
            if (joinTarget == null || joinTarget.Via == 0 || joinThroughWorld || !LanTunnel.Up) return false;
            PcConfig.Log("LAN: joining " + joinTarget.Where + " through the world link (" + why + ")");
            // Any direct attempt is closed first, and the fresh deadline gives the tunnel its own
            // 10 s.
            if (hostConn != null) LanNet.Close(hostConn);
            joinThroughWorld = true;
            joinDeadline = LanNet.Now + 10000;
            hostConn = LanNet.OpenTunnel(joinTarget.Via);
            if (hostConn.Dead) return false;
            OnConnected(hostConn);
            return true;
        }
        /// <summary>
        /// Ends the join attempt without touching role, so the instance stays sessionless.
        /// </summary>
        static void FailJoin(uint result, string why)
        {
            PcConfig.Log("LAN: joining " + (joinTarget != null ? joinTarget.Where : "?") + " failed: " + why);
            if (hostConn != null) LanNet.Close(hostConn);
            hostConn = null;
            joining = false;
            joinTarget = null;
            PcPia.CompleteAsync(PiaPlugin.AsyncProcessId.JoinSession, result);
        }

        internal static uint SetOpen(bool open)
        {
            if (role != Role.Host) return ResultInvalidState;
            // Affects later beacons and HostJoin refusals only. Stations already in stay.
            own.Opened = open;
            return ResultOk;
        }
        internal static bool IsOpen { get { return own != null && own.Opened; } }
        internal static uint Update(byte[] appData, bool setAppData, ushort min, bool setMin, ushort max, bool setMax)
        {
            if (role != Role.Host) return ResultInvalidState;
            if (setAppData) own.AppData = appData ?? new byte[0];
            if (setMin) own.Min = min;
            // A max below 2 is ignored and there is no upper clamp here. Stations already above a
            // lowered max are not removed.
            if (setMax && max >= 2) own.Max = max;
            return ResultOk;
        }
        internal static uint Kick(ulong cid)
        {
            // Slot 0 has no connection, so the host cannot kick itself and gets
            // ResultInvalidArgument.
            if (role != Role.Host) return ResultInvalidState;
            var st = Station(cid);
            if (st == null || st.Conn == null) return ResultInvalidArgument;
            // FrameClosed is queued before removal. RemoveStation's StaLeft goes only to the
            // remaining stations.
            st.Conn.Send(LanWriter.Frame(FrameClosed).FrameBytes());
            st.Conn.CloseAfterFlush = true;
            st.Conn.Born = LanNet.Now;
            RemoveStation(st, "kicked out");
            return ResultOk;
        }

        // --- frames -----------------------------------------------------------------------

        static void HandleFrame(LanConn c, byte type, byte[] body)
        {
            var r = new LanReader(body, 0, body.Length);
            switch (type)
            {
                case FrameConnStart:
                    if (role == Role.Host && !c.Dead && !c.Joined) HostJoin(c, r);
                    break;
                case FrameAnswer:
                    if (joining && c == hostConn) ClientJoined(r);
                    break;
                case FrameStaJoined:
                    if (role == Role.Client && c == hostConn)
                    {
                        var st = new LanStation { Index = r.U8(), Cid = r.U64(), Name = r.Str(), Lang = (byte)r.U8() };
                        // A roster entry is ignored when its slot is out of range or already
                        // taken.
                        if (r.Bad || st.Index >= stations.Length || stations[st.Index] != null) break;
                        stations[st.Index] = st;
                        Event(PiaPluginSession.EventType.EventJoin, st.Cid, st.Index);
                    }
                    break;
                case FrameStaLeft:
                    if (role == Role.Client && c == hostConn)
                    {
                        int index = r.U8(); ulong cid = r.U64();
                        // A leave is applied only when the slot still holds that exact cid.
                        if (r.Bad || index >= stations.Length || stations[index] == null || stations[index].Cid != cid) break;
                        stations[index] = null;
                        Purge(cid);
                        Event(PiaPluginSession.EventType.EventLeave, cid, index);
                    }
                    break;
                case FrameData:
                    Deliver(c, r);
                    break;
                case FrameLeft:
                    // The leaver's connection closes after flushing whatever is still queued for
                    // it.
                    if (role == Role.Host) { var st = StationOf(c); if (st != null) RemoveStation(st, "left"); c.CloseAfterFlush = true; }
                    break;
                case FrameClosed:
                    // FrameClosed from the host is handled like losing the connection.
                    if (c == hostConn) HandleLost(c, "the host ended the session");
                    break;
            }
        }

        static void HostJoin(LanConn c, LanReader r)
        {
            // Fields are read in the order OnConnected writes them. A short body sets r.Bad, which
            // the checks below turn into a refusal.
            int proto = r.U8();
            ulong cid = r.U64();
            string fp = r.Str();
            ulong lid = r.U64();
            int ver = r.I32();
            var key = r.Bytes(32); var wkey = r.Bytes(32);
            uint session = r.U32();
            string pw = r.Str();
            string name = r.Str();
            byte lang = (byte)r.U8();
            int gm = r.U16(), mx = r.U16();
            var appHash = r.Bytes(32);

            byte[] appData;
            // Holds the hash of the current app data, compared with the client's hash of the app
            // data it browsed.
            using (var h = SHA256.Create()) appData = h.ComputeHash(own.AppData ?? new byte[0]);

            // a station coming back through the world link replaces its old copy on the same cid
            var rejoining = !r.Bad && c.Tunnel ? Station(cid) : null;
            if (rejoining != null && rejoining.Conn != null && rejoining.Conn != c) { var old = rejoining.Conn; RemoveStation(rejoining, "came back through the world link"); LanNet.Close(old); }

            uint refuse = 0;
            string why = null;
            // Checks run in order: build and settings mismatch, stale session, closed, full, then
            // password. The first failure decides the code sent back.
            if (r.Bad || proto != Protocol || fp != PcLanConfig.Fingerprint || lid != own.LocalCommId || ver != commVersion || !Same(key, keyHash) || !Same(wkey, own.WKeyHash) || cid == 0 || Station(cid) != null)
            { refuse = ResultMismatch; why = "different build or settings"; }
            else if (session != own.SessionId)
            {
                // a stale session id is still joinable if it describes the session that is really here
                if (gm != own.GameMode || mx != own.Max || !Same(appHash, appData))
                { refuse = ResultSessionGone; why = "another kind of session now"; }
            }
            if (refuse == 0 && !own.Opened) { refuse = ResultSessionClosed; why = "session closed"; }
            // The count includes the host, so with Max 4 and three stations present a fourth is
            // still allowed.
            if (refuse == 0 && StationCount() >= own.Max) { refuse = ResultStationFull; why = "session full"; }
            if (refuse == 0 && own.Passworded && pw != ownPassword) { refuse = ResultWrongPassword; why = "wrong password"; }

            int index = -1;
            if (refuse == 0)
            {
                // The search covers slots 1 up to Max-1. For Max 4 that is slots 1..3.
                for (int i = 1; i < own.Max && i < stations.Length; i++)
                    if (stations[i] == null) { index = i; break; }
                if (index < 0) { refuse = ResultStationFull; why = "no free station"; }
            }
            if (refuse != 0)
            {
                PcConfig.Log("LAN: refused " + c.Where + ": " + why);
                // A refusal is an Answer frame holding only the code, and then the connection
                // closes after flushing.
                c.Send(LanWriter.Frame(FrameAnswer).U32(refuse).FrameBytes());
                c.CloseAfterFlush = true; c.Born = LanNet.Now;
                return;
            }

            var station = new LanStation { Cid = cid, Index = index, Name = name, Lang = lang, Conn = c };
            // StaJoined goes only to stations already joined, before the newcomer is stored, so it
            // never receives its own join. It learns the roster from the welcome instead.
            var joined = LanWriter.Frame(FrameStaJoined).U8(index).U64(cid).Str(name).U8(lang).FrameBytes();
            foreach (var st in stations)
                if (st != null && st.Conn != null && st.Conn.Joined) st.Conn.Send(joined);
            stations[index] = station;
            c.Cid = cid;

            var welcome = LanWriter.Frame(FrameAnswer);
            // The welcome carries result, index, session id, host cid, game mode, max and a count,
            // then one entry per occupied slot in index order. The count already includes the
            // newcomer stored above.
            welcome.U32(ResultOk).U8(index).U32(own.SessionId).U64(MyCid)
                   .U16(own.GameMode).U16(own.Max).U8(StationCount());
            foreach (var st in stations) if (st != null) welcome.U8(st.Index).U64(st.Cid).Str(st.Name).U8(st.Lang);
            c.Send(welcome.FrameBytes());
            // Joined is set only after the welcome is queued. From then on the connection receives
            // roster updates and relayed data.
            c.Joined = true;
            Event(PiaPluginSession.EventType.EventJoin, cid, index);
            PcConfig.Log("LAN: " + c.Where + " joined as station " + index + " (" + StationCount() + "/" + own.Max + ")");
        }

        static void ClientJoined(LanReader r)
        {
            uint result = r.U32();
            // A refusal code from the host is passed through to the join result. An unreadable
            // answer becomes ResultMismatch.
            if (r.Bad || result != ResultOk) { FailJoin(r.Bad ? ResultMismatch : result, "refused by the host (" + result + ")"); return; }
            int index = r.U8();
            uint sessionId = r.U32();
            ulong cid = r.U64();
            ushort gm = (ushort)r.U16(), mx = (ushort)r.U16();
            // The count is one byte, and each entry is index, cid, name and language.
            int n = r.U8();
            var list = new List<LanStation>();
            for (int i = 0; i < n; i++) list.Add(new LanStation { Index = r.U8(), Cid = r.U64(), Name = r.Str(), Lang = (byte)r.U8() });
            if (r.Bad || index >= stations.Length) { FailJoin(ResultMismatch, "bad answer"); return; }

            // The browsed entry is adopted as the session, and its id, host, game mode and max are
            // overwritten with what the host confirmed.
            own = joinTarget;                       // the browsed session, now confirmed by the host
            own.SessionId = sessionId; own.HostCid = cid; own.GameMode = gm; own.Max = mx;
            joining = false;
            joinTarget = null;
            role = Role.Client;
            hostCid = cid;
            myIndex = index;
            hostConn.Cid = cid;
            for (int i = 0; i < stations.Length; i++) stations[i] = null;
            // Entries with an index of 16 or more are dropped, and a later entry with the same
            // index overwrites an earlier one.
            foreach (var st in list) if (st.Index < stations.Length) stations[st.Index] = st;
            Status = StatusRunning;
            // Every station, including this one and the host, is announced as joined.
            for (int i = 0; i < stations.Length; i++) if (stations[i] != null) Event(PiaPluginSession.EventType.EventJoin, stations[i].Cid, i);
            PcConfig.Log("LAN: joined session " + sessionId.ToString("x8") + " at " + own.Where + (hostConn.Tunnel ? " through the world link" : "") + " as station " + index + " (" + list.Count + "/" + mx + ")");
            PcPia.CompleteAsync(PiaPlugin.AsyncProcessId.JoinSession, ResultOk);
        }

        // a data packet for this station: queued per kind and port
        static void Deliver(LanConn c, LanReader r)
        {
            // Packets are dropped when unreadable, when no session is running, or when the source
            // is not a current station.
            int kind = r.U8(), port = r.U16();
            ulong src = r.U64(); ulong dst = r.U64();
            if (r.Bad || Status != StatusRunning) return;
            // On the host the claimed source is replaced with the sending connection's cid.
            if (role == Role.Host) src = c.Cid;                    // a client may not speak for anyone but itself
            if (Station(src) == null) return;
            int key = (kind << 16) | port;
            Queue<Packet> q;
            if (!recvQ.TryGetValue(key, out q)) recvQ[key] = q = new Queue<Packet>();
            // A packet arriving at a full queue is discarded. Overflow on kind 0 goes unlogged.
            if (q.Count >= MaxQueuedPerPort) { if (kind != 0) PcConfig.Log("LAN: port " + port + " receive queue full"); return; }
            // The rest of the frame after the 19-byte header is kept as the payload.
            q.Enqueue(new Packet { Src = src, Data = r.Rest() });
        }

        static void HandleLost(LanConn c, string why)
        {
            // On the host, a lost connection removes its station, if it had one.
            if (role == Role.Host)
            {
                var st = StationOf(c);
                if (st != null) RemoveStation(st, why);
            }
            else if (c == hostConn)
            {
                // During a join, loss of the host connection tries the world link once before
                // failing.
                if (joining) { if (!JoinThroughWorld(why)) FailJoin(ResultJoinFailed, why); }
                else if (role == Role.Client && Status == StatusRunning)
                {
                    PcConfig.Log("LAN: lost the host of session " + own.SessionId.ToString("x8") + " (" + why + ")");
                    // After losing a running host, the role and roster remain, so InSession stays
                    // true until LeaveSession. Send and Receive gating on Status stop sending.
                    Status = StatusFailed;
                    dispatchError = ResultConnectionLost;
                    hostConn = null;
                }
            }
        }

        static void Purge(ulong cid)
        {
            // The keys are copied first because recvQ is written inside the loop. Each non-empty
            // queue is rebuilt without that cid's packets, keeping order.
            foreach (int key in new List<int>(recvQ.Keys))
            {
                var q = recvQ[key];
                if (q.Count == 0) continue;
                var n = new Queue<Packet>();
                foreach (var p in q) if (p.Src != cid) n.Enqueue(p);
                recvQ[key] = n;
            }
        }

        static void RemoveStation(LanStation st, string why)
        {
            // The slot is cleared first, so the StaLeft below is not sent to the station being
            // removed.
            stations[st.Index] = null;
            Purge(st.Cid);
            var left = LanWriter.Frame(FrameStaLeft).U8(st.Index).U64(st.Cid).FrameBytes();
            foreach (var other in stations)
                if (other != null && other.Conn != null && other.Conn.Joined) other.Conn.Send(left);
            Event(PiaPluginSession.EventType.EventLeave, st.Cid, st.Index);
            PcConfig.Log("LAN: station " + st.Index + " (" + (st.Conn != null ? st.Conn.Where : "?") + ") " + why);
        }

        // --- packets ------------------------------------------------------------------------

        internal static uint Send(int kind, ushort port, ulong dst, IntPtr data, uint size)
        {
            if (Status != StatusRunning) return ResultNotInSession;
            if (dst != 0 && (dst == MyCid || Station(dst) == null)) return ResultInvalidArgument;
            // size bytes are copied out of the caller's unmanaged buffer into a managed payload.
            var payload = new byte[size];
            if (size > 0) Marshal.Copy(data, payload, 0, (int)size);
            var frame = DataFrame(kind, port, MyCid, dst, payload);
            // A client sends everything to the host, which relays it in OnData. The host sends
            // straight to each matching station.
            if (role == Role.Client) hostConn.Send(frame);
            else foreach (var st in stations)
                    if (st != null && st.Conn != null && st.Conn.Joined && (dst == 0 || dst == st.Cid)) st.Conn.Send(frame);
            return ResultOk;
        }
        internal static uint ReadySend(ulong dst)
        {
            if (Status != StatusRunning) return ResultNotInSession;
            var st = Station(dst);
            if (st == null || dst == MyCid) return ResultInvalidArgument;
            // A client checks its host link whatever dst is, since every packet goes through the
            // host.
            var c = role == Role.Client ? hostConn : st.Conn;
            if (c == null || c.Dead) return ResultNotInSession;
            return c.OutBytes <= MaxOutBytes ? ResultOk : ResultNotReady;
        }
        internal static bool HasData(int kind, ushort port)
        {
            Queue<Packet> q;
            return recvQ.TryGetValue((kind << 16) | port, out q) && q.Count > 0;
        }
        /// <summary>
        /// The packet is only peeked before the size check, so a too-small buffer leaves it queued
        /// and the call can be retried with a larger one.
        /// </summary>
        internal static uint Receive(int kind, ushort port, out ulong src, IntPtr buf, out uint size, uint bufSize)
        {
            src = 0; size = 0;
            Queue<Packet> q;
            if (!recvQ.TryGetValue((kind << 16) | port, out q) || q.Count == 0) return ResultNoData;
            var p = q.Peek();
            if ((uint)p.Data.Length > bufSize) return ResultBufferTooSmall;
            q.Dequeue();
            if (p.Data.Length > 0) Marshal.Copy(p.Data, 0, buf, p.Data.Length);
            src = p.Src; size = (uint)p.Data.Length;
            return ResultOk;
        }

        // --- inspection ---------------------------------------------------------------

        internal static bool InSession { get { return role != Role.None; } }
        /// <summary>
        /// Unlike InSession, this also counts a join that is still in progress.
        /// </summary>
        public static bool LiveSession { get { return Active && (role != Role.None || joining); } }
        internal static bool IsHost { get { return role == Role.Host; } }
        internal static uint SessionId { get { return own != null && role != Role.None ? own.SessionId : 0; } }
        internal static ulong HostCid { get { return role != Role.None ? hostCid : 0; } }
        internal static int MyIndex { get { return role != Role.None ? myIndex : -1; } }
        internal static string DescribeStations()
        {
            var sb = new StringBuilder("status " + Status + ", " + role + ", me " + MyCid.ToString("x") + ", stations");
            foreach (var st in stations) if (st != null) sb.Append(' ').Append(st.Index).Append('=').Append(st.Cid.ToString("x")).Append(st.Conn == null ? "" : st.Conn.Dead ? "(dead)" : st.Conn.Joined ? "" : "(not joined)");
            return sb.ToString();
        }

        /// <summary>
        /// Counts occupied slots, including this instance's own station.
        /// </summary>
        internal static int StationCount()
        {
            int n = 0;
            foreach (var st in stations) if (st != null) n++;
            return n;
        }
        internal static LanStation Station(ulong cid)
        {
            // A cid of 0 never matches, since 0 means "everyone".
            if (cid == 0) return null;
            foreach (var st in stations) if (st != null && st.Cid == cid) return st;
            return null;
        }
        internal static LanStation StationAt(int index) { return index >= 0 && index < stations.Length ? stations[index] : null; }
        static LanStation StationOf(LanConn c)
        {
            foreach (var st in stations) if (st != null && st.Conn == c) return st;
            return null;
        }
        internal static IEnumerable<LanStation> Stations()
        {
            foreach (var st in stations) if (st != null) yield return st;
        }
        /// <summary>
        /// Returns -1 for this instance or an unknown cid. On a client every station reports the
        /// host link's round trip, because all traffic passes through the host.
        /// </summary>
        internal static int Rtt(ulong cid)
        {
            var st = Station(cid);
            if (st == null || cid == MyCid) return -1;
            if (role == Role.Host) return st.Conn != null ? st.Conn.Rtt : -1;
            return hostConn != null ? hostConn.Rtt : -1;
        }
    }
}
