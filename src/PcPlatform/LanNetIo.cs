#pragma warning disable 1591  // game source: public-API doc comments are not maintained

namespace PcPlatform
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// The sockets and the IO thread. No game logic here; this only moves bytes. One
    /// thread, a plain select() loop.
    /// </summary>
    internal static class LanNet
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Milliseconds since this class was first used. This clock is monotonic, unlike wall time,
        /// so intervals stay correct across clock changes.
        /// </summary>
        public static long Now { get { return clock.ElapsedMilliseconds; } }

        public static readonly List<LanConn> Conns = new List<LanConn>();

        // Relay tunnel message types (first byte of a tunnel item).
        const byte MsgProbe = 1, MsgBeacon = 2, MsgOpen = 3, MsgData = 4, MsgClose = 5, MsgGone = 6;
        // Datagram types inside a discovery packet.
        const int DgramProbe = 1, DgramBeacon = 2;
        const int ProtoVersion = 3;
        // Frame types on a connection.
        const byte FrameData = 5, FramePing = 6, FramePong = 7;
        const int ConnectAttemptMs = 5000;
        /// <summary>
        /// Select timeout in microseconds: 5 ms.
        /// </summary>
        const int IoWakeUs = 5000;
        /// <summary>
        /// The tunnel backlog cap is in bytes, which is 256 KiB.
        /// </summary>
        const int TunnelBacklogCap = 262144;
        const long CloseLingerMs = 3000, CloseQuietMs = 2000, JoinTimeoutMs = 10000;

        static Thread thread;
        static volatile bool running;
        // Simulated outage for tests: the IO loop stops touching sockets but keeps every connection open
        // and the timers running.
        internal static volatile bool Blackhole;
        // Test override: when set, Connect dials this instead of the requested host.
        internal static IPEndPoint TestConnectTo;
        public static Socket Listener;
        public static int ListenPort;
        public static Socket Discovery;   // UDP, same port as the listener
        public static Socket Prober;      // client side, ephemeral

        static readonly List<Socket> readList = new List<Socket>();
        static readonly List<Socket> writeList = new List<Socket>();
        static readonly List<Socket> errList = new List<Socket>();

        public static void EnsureThread()
        {
            // Only one IO thread runs. Later calls do nothing while it is running.
            if (running) return;
            running = true;
            // A loop that StopThread ended may still be in its select wait: it sees that it was
            // replaced and ends, and the new loop waits for that before it uses the select lists.
            Thread old = thread;
            thread = new Thread(() => { if (old != null) old.Join(); Loop(); }) { IsBackground = true, Name = "PcLan IO",
                                        Priority = ThreadPriority.AboveNormal };
            thread.Start();
        }

        public static void StopThread()
        {
            // Loop sees running=false on its next pass. The thread is IsBackground; only the next EnsureThread's loop waits on it.
            running = false;
        }

        // Listener + discovery, shared port.
        public static bool OpenHostSockets()
        {
            // Reopening replaces any sockets from an earlier host session.
            CloseHostSockets();
            IPAddress bind = PcLanConfig.Bind ?? IPAddress.Any;
            // Try the port the user asked for and a few above it. Notably this is what happens when you run a host and
            // a client copy on the same machine to test; rather than failing we end up on the next port and the
            // join code picks the right one out of our own beacon.
            for (int i = 0; i < PcLanConfig.PortSpan && Listener == null; i++)
            {
                int port = PcLanConfig.Port + i;
                Socket tcp = null, udp = null;
                try
                {
                    tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // ExclusiveAddressUse rather than SO_REUSEADDR: REUSEADDR is the Unix spelling and on Windows it
                    // means the opposite (two binds to one port succeed, one of them silently starving).
                    tcp.ExclusiveAddressUse = true;
                    tcp.Bind(new IPEndPoint(bind, port));
                    udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    udp.ExclusiveAddressUse = true;
                    udp.EnableBroadcast = true;
                    udp.Bind(new IPEndPoint(bind, port));
                    // Listen() failing is handled like a failed bind, below.
                    tcp.Listen(16);
                    tcp.Blocking = false;
                    udp.Blocking = false;
                    Listener = tcp;
                    Discovery = udp;
                    ListenPort = port;
                }
                catch (SocketException)
                {
                    // Close both halves, so that a TCP bind that worked does not hold the port
                    // while the next port is tried.
                    if (tcp != null) tcp.Close();
                    if (udp != null) udp.Close();
                }
            }
            if (Listener == null)
            {
                // The range printed is the eight ports the loop tries.
                PcConfig.Log("LAN: no free port in " + PcLanConfig.Port + ".." + (PcLanConfig.Port + PcLanConfig.PortSpan - 1) + " - cannot host");
                return false;
            }
            PcConfig.Log("LAN: hosting on port " + ListenPort + " (TCP + UDP)");
            EnsureThread();
            return true;
        }

        public static void CloseHostSockets()
        {
            if (Listener != null) { try { Listener.Close(); } catch (Exception) { } Listener = null; }
            if (Discovery != null) { try { Discovery.Close(); } catch (Exception) { } Discovery = null; }
            ListenPort = 0;
        }

        // Browsing: an ephemeral port so a host and a client can coexist on one machine. Beacons come back to
        // whatever address they were sent from, so the joiner just dials source:beacon.port.
        public static bool OpenProber()
        {
            if (Prober != null) return true;
            try
            {
                Prober = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                Prober.EnableBroadcast = true;
                Prober.Bind(new IPEndPoint(PcLanConfig.Bind ?? IPAddress.Any, 0));
                Prober.Blocking = false;
                EnsureThread();
                return true;
            }
            catch (SocketException e) { PcConfig.Log("LAN: browse socket: " + e.Message); CloseProber(); return false; }
        }

        public static void CloseProber()
        {
            if (Prober != null) { try { Prober.Close(); } catch (Exception) { } Prober = null; }
        }

        /// <summary>Where to aim a broadcast probe: the directed broadcast of each up, non-loopback IPv4 adapter,
        /// plus anything the user pinned in the config.</summary>
        public static List<IPAddress> ProbeTargets()
        {
            // The limited broadcast and loopback are always included. Loopback reaches a host
            // running on this same machine.
            var list = new List<IPAddress> { IPAddress.Broadcast, IPAddress.Loopback };
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (a.Address.AddressFamily != AddressFamily.InterNetwork || a.IPv4Mask == null) continue;
                        // When a bind address is configured, only the adapter with that address is
                        // used.
                        if (PcLanConfig.Bind != null && !a.Address.Equals(PcLanConfig.Bind)) continue;
                        byte[] ab = a.Address.GetAddressBytes(), mb = a.IPv4Mask.GetAddressBytes();
                        if (mb.Length != 4 || mb[0] == 255 && mb[1] == 255 && mb[2] == 255 && mb[3] == 255) continue;
                        var bc = new byte[4];
                        for (int i = 0; i < 4; i++) bc[i] = (byte)(ab[i] | ~mb[i]);
                        var ip = new IPAddress(bc);
                        if (!list.Contains(ip)) list.Add(ip);
                    }
                }
            }
            catch (Exception e) { PcConfig.Log("LAN: adapter list: " + e.Message); }
            foreach (string p in PcLanConfig.Peers)
                try
                {
                    // A peer that is not an address is resolved by name, and its first IPv4
                    // address is used.
                    IPAddress ip; if (!IPAddress.TryParse(p, out ip))
                    {
                        foreach (IPAddress c in Dns.GetHostAddresses(p))
                            if (c.AddressFamily == AddressFamily.InterNetwork) { ip = c; break; }
                    }
                    if (ip != null && !list.Contains(ip)) list.Add(ip);
                }
                catch (Exception e) { PcConfig.Log("LAN: peer " + p + ": " + e.Message); }
            return list;
        }

        public static void SendProbes(List<IPAddress> targets, byte[] probe)
        {
            // Over the relay when it is up (targets do not apply there), and also directly to each target
            // when direct LAN is on.
            if (LanTunnel.Up) LanTunnel.Send(0, LanTunnel.Pack(MsgProbe, probe));
            if (Prober == null || !PcLanConfig.Direct) return;
            foreach (IPAddress ip in targets)
                for (int i = 0; i < PcLanConfig.PortSpan; i++)
                    try { Prober.SendTo(probe, new IPEndPoint(ip, PcLanConfig.Port + i)); } catch (SocketException) { }
        }

        // --- connections -----------------------------------------------------

        /// <summary>A connection to a host reached through the relay tunnel rather than a socket of our own.
        /// Born dead when there is no world link to carry it.</summary>
        public static LanConn OpenTunnel(ulong peer)
        {
            WorldNet w = LanTunnel.World;
            // Tunnels are told apart by the pair of peer and random id (see FindTunnel).
            var rb = new byte[4]; new Random().NextBytes(rb);
            var c = new LanConn { Tunnel = true, PeerId = peer, TunnelId = BitConverter.ToUInt32(rb, 0),
                                  Born = Now, LastHeard = Now, LastPing = Now };
            // It is still added to Conns, so the caller gets a connection object back either way.
            if (w == null || !w.InWorld) c.Dead = true;
            else
            {
                c.TunnelEpoch = w.LinkEpoch;
                w.SendTunnel(peer, LanTunnel.Id(MsgOpen, c.TunnelId));
            }
            Conns.Add(c);
            EnsureThread();
            return c;
        }

        static readonly byte[] udpBuf = new byte[2048];

        public static LanConn Connect(IPEndPoint host, int waitMs = ConnectAttemptMs)
        {
            host = TestConnectTo ?? host;
            // waitMs: how long the connect may take before the timers give up on it.
            var c = new LanConn { Remote = host, Born = Now, LastHeard = Now, LastPing = Now,
                                  Connecting = true, ConnectDeadline = Now + waitMs };
            try
            {
                c.Sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                c.Sock.NoDelay = true;
                c.Sock.Blocking = false;
                // A non-blocking connect that finishes at once needs no select. WouldBlock and
                // InProgress mean it is still under way, and the timers enforce ConnectDeadline.
                try { c.Sock.Connect(host); c.Connecting = false; }
                catch (SocketException e)
                {
                    if (e.SocketErrorCode != SocketError.WouldBlock && e.SocketErrorCode != SocketError.InProgress) throw;
                }
            }
            catch (SocketException e)
            {
                PcConfig.Log("LAN: connect " + host + ": " + e.Message);
                c.Dead = true;
            }
            Conns.Add(c);
            EnsureThread();
            return c;
        }

        public static void Close(LanConn c)
        {
            if (c == null) return;
            // A live tunnelled connection tells the other side. Under a test blackhole we say nothing: that outage is
            // supposed to look to the other side exactly like a dead link.
            if (c.Tunnel && !c.Dead && !Blackhole) LanTunnel.Send(c.PeerId, LanTunnel.Id(MsgClose, c.TunnelId));
            c.Dead = true;
            try { if (c.Sock != null) c.Sock.Close(); } catch (Exception) { }
            Conns.Remove(c);
        }

        public static void CloseAll()
        {
            // A copy is iterated because Close removes each connection from Conns.
            foreach (LanConn c in Conns.ToArray()) Close(c);
            CloseHostSockets();
            CloseProber();
        }

        // --- the thread ------------------------------------------------------

        // The select lists are built and serviced under PcLan.Gate; the wait in Select is not.
        static void Loop()
        {
            while (running && thread == Thread.CurrentThread)
            {
                // Pass structure: under the lock, build the select lists; outside it, the Select syscall (which can
                // block for up to 5ms); back under it, Service walks the sockets select() said were ready, then the timers.
                if (Blackhole)
                {
                    // Touch no socket, but keep the timers running so dropped peers are still noticed.
                    Thread.Sleep(5);
                    // The lock is taken only for the timers. No socket is read or written while
                    // blackholed.
                    lock (PcLan.Gate) { Timers(); }
                    continue;
                }

                // These lists belong to the IO thread alone, so they are cleared outside the lock.
                readList.Clear();
                writeList.Clear();
                errList.Clear();
                lock (PcLan.Gate)
                {
                    if (Listener != null) readList.Add(Listener);
                    if (Discovery != null) readList.Add(Discovery);
                    if (Prober != null) readList.Add(Prober);
                    foreach (LanConn c in Conns)
                    {
                        if (c.Dead || c.Sock == null) continue;
                        // A non-blocking connect reports itself through select: writable means it
                        // completed, and the error set means it failed.
                        if (c.Connecting) { writeList.Add(c.Sock); errList.Add(c.Sock); }
                        else
                        {
                            readList.Add(c.Sock);
                            // Ask for writability only while output is pending. An idle socket is
                            // almost always writable, so Select would return at once on every
                            // pass.
                            if (c.OutCur != null || c.Out.Count > 0) writeList.Add(c.Sock);
                        }
                    }
                }

                // Socket.Select throws when every list is null or empty. errList is only filled
                // together with writeList, so checking read and write is enough. With nothing to
                // wait on, this sleeps and still pumps the tunnels and runs the timers.
                if (readList.Count + writeList.Count == 0)
                {
                    Thread.Sleep(5);
                    lock (PcLan.Gate)
                    {
                        try { PumpTunnels(); Timers(); }
                        catch (Exception e) { PcConfig.Log("LAN: IO thread: " + e); }
                    }
                    continue;
                }
                try
                {
                    // Select removes every socket that is not ready from the lists it is given.
                    // After it returns, the lists hold only ready sockets, which is why Service
                    // tests membership with Contains.
                    Socket.Select(
                        readList.Count  > 0 ? readList  : null,
                        writeList.Count > 0 ? writeList : null,
                        errList.Count   > 0 ? errList   : null,
                        IoWakeUs);
                }
                catch (Exception)
                {
                    // EBADF when a socket we were watching got closed under us. The lists were not
                    // trimmed, so they are emptied for this pass; the next pass rebuilds them.
                    readList.Clear(); writeList.Clear(); errList.Clear();
                    Thread.Sleep(2);
                }

                lock (PcLan.Gate)
                {
                    try { Service(); Timers(); }
                    catch (Exception e) { PcConfig.Log("LAN: IO thread: " + e); }
                }
            }
        }

        static void Service()
        {
            if (Listener != null && readList.Contains(Listener))
                while (true)
                {
                    Socket s;
                    // Accept until the non-blocking listener has no more pending connections and
                    // throws.
                    try { s = Listener.Accept(); } catch (SocketException) { break; }
                    s.NoDelay = true;
                    s.Blocking = false;
                    // Accepted sockets get the same settings as dialled ones: no Nagle delay and
                    // non-blocking.
                    var c = new LanConn { Sock = s, Remote = (IPEndPoint)s.RemoteEndPoint, Born = Now, LastHeard = Now, LastPing = Now };
                    Conns.Add(c);
                }
            if (Discovery != null && readList.Contains(Discovery))
                ReadUdp(Discovery, host: true);
            if (Prober != null && readList.Contains(Prober))
                ReadUdp(Prober, host: false);

            // A copy is iterated because Read, Flush and Lost may remove connections.
            foreach (LanConn c in Conns.ToArray())
            {
                if (c.Dead || c.Sock == null) continue;
                if (c.Connecting)
                {
                    // Error is checked before writability, because a failed connect can show up in
                    // both sets.
                    if (errList.Contains(c.Sock)) Lost(c, "connect failed");
                    else if (writeList.Contains(c.Sock)) { c.Connecting = false; c.LastHeard = Now; PcLan.OnConnected(c); }
                    continue;
                }
                if (readList.Contains(c.Sock)) Read(c);
                if (!c.Dead && writeList.Contains(c.Sock)) Flush(c);
            }
            PumpTunnels();
        }

        /// <summary>Take everything the relay tunnel delivered since the last pass and feed it through the same
        /// paths the sockets above use; anything this throws names the bad item in the log rather than killing
        /// the IO thread.</summary>
        static void PumpTunnels()
        {
            foreach (LanTunnel.Item it in LanTunnel.Take())
                try { TunnelItem(it.From, it.Data); }
                catch (Exception e) { PcConfig.Log("LAN: tunnel item: " + e); }
            // A queue overflow loses every tunnelled connection.
            bool overflow = LanTunnel.TakeOverflow();
            foreach (LanConn c in Conns.ToArray())
            {
                if (!c.Tunnel || c.Dead) continue;
                if (overflow)
                {
                    Lost(c, "the tunnel's queue overflowed");
                    continue;
                }
                FlushTunnel(c);
            }
        }

        static LanConn FindTunnel(ulong peer, uint id)
        {
            foreach (LanConn c in Conns) if (c.Tunnel && !c.Dead && c.PeerId == peer && c.TunnelId == id) return c;
            return null;
        }

        static void TunnelItem(ulong from, byte[] d)
        {
            switch (d[0])
            {
                case MsgProbe:
                case MsgBeacon:
                {
                    int type; LanReader r = OpenDatagram(d, 1, d.Length - 1, out type);
                    if (r == null) break;
                    if (d[0] == MsgProbe && type == DgramProbe)
                    {
                        byte[] beacon = PcLan.BuildBeacon(r);
                        if (beacon != null) LanTunnel.Send(from, LanTunnel.Pack(MsgBeacon, beacon));
                    }
                    else if (d[0] == MsgBeacon && type == DgramBeacon) PcLan.OnBeacon(r, null, from);
                    break;
                }
                case MsgGone:
                    // The relay saw the player's link go away; every tunnel to that player dies with it.
                    foreach (LanConn c in Conns.ToArray()) if (c.Tunnel && !c.Dead && c.PeerId == from) Lost(c, "the player left the world");
                    break;
                default:
                {
                    // Everything else carries a tunnel id after the message byte.
                    if (d.Length < 5) break;
                    uint id = new LanReader(d, 1, 4).U32();
                    LanConn c = FindTunnel(from, id);
                    switch (d[0])
                    {
                        case MsgOpen:
                            // A repeated open for a tunnel that already exists is ignored.
                            if (c != null) break;
                            // Not hosting: the opener is told to close at once, so its connection
                            // is lost instead of timing out.
                            if (Listener == null) LanTunnel.Send(from, LanTunnel.Id(MsgClose, id));
                            else Conns.Add(new LanConn { Tunnel = true, PeerId = from, TunnelId = id,
                                                         TunnelEpoch = LanTunnel.World != null ? LanTunnel.World.LinkEpoch : 0,
                                                         Born = Now, LastHeard = Now, LastPing = Now });
                            break;
                        case MsgData:
                            // Data for a tunnel we do not know makes the sender close its end.
                            if (c == null) { LanTunnel.Send(from, LanTunnel.Id(MsgClose, id)); break; }
                            // The payload follows the 5-byte header of message byte and tunnel id.
                            int n = d.Length - 5;
                            // Bounded exactly like the TCP path (Read): an unframed stream folded into In, with no
                            // ceiling, could grow without end.
                            // Overflow kills the link rather than dropping bytes, which would corrupt framing.
                            if (c.InLen + n > c.In.Length) { Lost(c, "tunnel overflow"); break; }
                            Buffer.BlockCopy(d, 5, c.In, c.InLen, n);
                            c.InLen += n;
                            c.LastHeard = Now;
                            Parse(c);
                            break;
                        case MsgClose:
                            if (c != null) Lost(c, "closed by the other side");
                            break;
                    }
                    break;
                }
            }
        }

        // Send a tunnelled connection's pending output in chunks while the world link's backlog for that peer
        // stays under the cap.
        static void FlushTunnel(LanConn c)
        {
            WorldNet w = LanTunnel.World;
            if (w == null) return;
            const int chunk = 3000;
            // The backlog is checked before each chunk, not per byte, so the link can end up one
            // chunk (3000 payload bytes plus the 5-byte header) above TunnelBacklogCap. Whatever
            // is left waits for a later pass.
            while ((c.OutCur != null || c.Out.Count > 0) && w.TunnelBacklog(c.PeerId) <= TunnelBacklogCap)
            {
                // Each tunnel data item is the MsgData byte, the 4-byte tunnel id, then up to 3000
                // bytes of the connection's outgoing stream. Frames are split across items freely
                // and are rebuilt by Parse on the far side.
                LanWriter b = new LanWriter().U8(MsgData).U32(c.TunnelId);
                int left = chunk;
                while (left > 0)
                {
                    if (c.OutCur == null)
                    {
                        if (c.Out.Count == 0) break;
                        c.OutCur = c.Out.Dequeue();
                        c.OutOff = 0;
                    }
                    int n = Math.Min(left, c.OutCur.Length - c.OutOff);
                    b.Bytes(c.OutCur, c.OutOff, n);
                    c.OutOff += n;
                    c.OutBytes -= n;
                    left -= n;
                    if (c.OutOff >= c.OutCur.Length) c.OutCur = null;
                }
                w.SendTunnel(c.PeerId, b.ToArray());
            }
            // Same rule as Flush: close once all queued output has been handed to the world link.
            if (c.CloseAfterFlush && c.OutCur == null && c.Out.Count == 0) Close(c);
        }

        // --- UDP -------------------------------------------------------------

        static LanReader OpenDatagram(byte[] b, int off, int n, out int type)
        {
            type = 0;
            // At least 6 bytes are needed: the four-byte tag, the protocol byte and the type byte.
            if (n < 6 || b[off] != (byte)'B' || b[off + 1] != (byte)'D' || b[off + 2] != (byte)'L' || b[off + 3] != (byte)'N') return null;
            var r = new LanReader(b, off + 4, n - 4);
            int proto = r.U8(); type = r.U8();
            // type is still set when the version does not match, but a null reader means the
            // datagram is dropped.
            return proto == ProtoVersion ? r : null;     // anything else speaks another protocol version
        }

        static void ReadUdp(Socket s, bool host)
        {
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    // The socket is non-blocking. Reading only while Available is positive drains
                    // every queued datagram and then leaves the loop.
                    if (s.Available <= 0) break;
                    n = s.ReceiveFrom(udpBuf, ref from);
                }
                catch (SocketException) { break; }
                catch (ObjectDisposedException) { break; }      // a receive can race a close()
                int type; var r = OpenDatagram(udpBuf, 0, n, out type);
                if (r == null) continue;
                // With direct LAN off, datagrams are still read so the socket does not fill, but
                // they are ignored.
                if (!PcLanConfig.Direct) continue;
                if (host)
                {
                    if (type != DgramProbe) continue;
                    byte[] b = PcLan.BuildBeacon(r);
                    if (b == null) continue;
                    // The beacon goes back to the probe's source address and port, which is the
                    // prober's ephemeral port.
                    try { s.SendTo(b, from); } catch (SocketException) { }
                }
                else if (type == DgramBeacon)
                    PcLan.OnBeacon(r, (IPEndPoint)from, 0);
            }
        }

        // --- TCP -------------------------------------------------------------

        static void Read(LanConn c)
        {
            while (!c.Dead)
            {
                int n;
                try { n = c.Sock.Receive(c.In, c.InLen, c.In.Length - c.InLen, SocketFlags.None); }
                catch (SocketException e)
                {
                    if (e.SocketErrorCode == SocketError.WouldBlock) break;
                    Lost(c, e.SocketErrorCode.ToString());
                    break;
                }
                catch (ObjectDisposedException) { break; }
                // A zero-byte receive on a stream socket means the peer shut down in an orderly
                // way.
                if (n == 0) { Lost(c, "closed by the other side"); return; }
                c.InLen += n;
                c.LastHeard = Now;
                if (!Parse(c)) return;
            }
        }

        /// <summary>false means this connection was lost while a frame was being handled.</summary>
        static bool Parse(LanConn c)
        {
            int pos = 0;
            while (c.InLen - pos >= 2)
            {
                // Each frame is a two-byte little-endian length, then a type byte, then the body,
                // and the length counts the type byte plus the body. For example, 03 00 05 AA BB
                // gives len 3, type 5 and a 2-byte body, and pos moves on by 5. A length outside
                // 1..4096 cannot be resynchronised, so the connection is dropped rather than
                // skipping bytes.
                int len = c.In[pos] | c.In[pos + 1] << 8;
                if (len < 1 || len > LanMsg.MaxFrame) { Lost(c, "bad frame"); return false; }
                if (c.InLen - pos - 2 < len) break;
                byte type = c.In[pos + 2];
                // len counts the type byte, so the body is one byte shorter.
                var body = new byte[len - 1];
                Buffer.BlockCopy(c.In, pos + 3, body, 0, len - 1);
                pos += 2 + len;
                Frame(c, type, body);
                // Frame may have lost the connection (Close, then OnLost). Stop here so nothing
                // more is parsed for it, and report false so Read stops receiving.
                if (c.Dead) return false;
            }
            // Unconsumed bytes of a partial frame are moved to the front of In, so the next
            // Receive appends right after them.
            if (pos > 0) { Buffer.BlockCopy(c.In, pos, c.In, 0, c.InLen - pos); c.InLen -= pos; }
            return true;
        }

        static void Frame(LanConn c, byte type, byte[] body)
        {
            switch (type)
            {
                case FramePing:
                    // The pong echoes up to 8 bytes of the ping body, which is the sender's
                    // timestamp, so the sender can measure round-trip time without shared clocks.
                    c.Send(LanWriter.Frame(FramePong).Bytes(body, 0, Math.Min(body.Length, 8)).FrameBytes());
                    break;
                case FramePong:
                    // Rtt is at least 1 ms. For example, a ping sent at 1000 and answered at 1040
                    // gives 40.
                    if (body.Length >= 8) { long sent = new LanReader(body, 0, 8).I64(); c.Rtt = (int)Math.Max(1, Now - sent); }
                    break;
                case FrameData:
                    PcLan.OnData(c, body);
                    break;
                default:
                    PcLan.Inbox(c, type, body);
                    break;
            }
        }

        static void Flush(LanConn c)
        {
            while (!c.Dead)
            {
                if (c.OutCur == null)
                {
                    if (c.Out.Count == 0) break;
                    c.OutCur = c.Out.Dequeue();
                    c.OutOff = 0;
                }
                int n;
                try { n = c.Sock.Send(c.OutCur, c.OutOff, c.OutCur.Length - c.OutOff, SocketFlags.None); }
                catch (SocketException e)
                {
                    if (e.SocketErrorCode == SocketError.WouldBlock) break;
                    Lost(c, e.SocketErrorCode.ToString());
                    return;
                }
                catch (ObjectDisposedException) { return; }
                c.OutOff += n;
                c.OutBytes -= n;
                if (c.OutOff >= c.OutCur.Length) c.OutCur = null;
                // Nothing was accepted, so stop instead of spinning on the same buffer.
                if (n == 0) break;
            }
            // A connection marked to close after flushing is closed once the last queued byte has
            // gone out.
            if (c.CloseAfterFlush && c.OutCur == null && c.Out.Count == 0) Close(c);
        }

        static void Lost(LanConn c, string why)
        {
            // Lost runs at most once per connection. Close runs first, so OnLost sees it already
            // dead and removed from Conns.
            if (c.Dead) return;
            Close(c);
            PcLan.OnLost(c, why);
        }

        // --- timers ----------------------------------------------------------

        static void Timers()
        {
            long now = Now;
            uint keepAlive = PcLan.KeepAliveMs, silence = PcLan.SilenceMs;
            // A copy is iterated because Lost and Close remove entries from Conns.
            foreach (LanConn c in Conns.ToArray())
            {
                // A connection with neither a socket nor a tunnel has nothing to time.
                if (c.Dead || (c.Sock == null && !c.Tunnel)) continue;
                if (c.Tunnel && !LanTunnel.Alive(c)) { Lost(c, "the world link went away"); continue; }
                if (c.Connecting) { if (now > c.ConnectDeadline) Lost(c, "connect timed out"); continue; }
                // A closing connection gets no pings. It is closed only once it is over 3 s old
                // and has been quiet for 2 s.
                if (c.CloseAfterFlush) { if (now - c.Born > CloseLingerMs && now - c.LastHeard > CloseQuietMs) Close(c); continue; }
                if (now - c.LastPing >= keepAlive)
                {
                    c.LastPing = now;
                    c.Send(LanWriter.Frame(FramePing).I64(now).FrameBytes());
                }
                // The join deadline applies only to host-side connections that have not joined,
                // measured from Born, and only while they keep talking.
                if (now - c.LastHeard > silence) Lost(c, "silent for " + (now - c.LastHeard) + " ms");
                else if (!c.Joined && PcLan.IsHostSide(c) && now - c.Born > JoinTimeoutMs) Lost(c, "no join request");
            }
            PcLan.OnTimer(now);
        }
    }
}
