/*
 * Runs a LAN session layer on two threads that share one lock. The main thread calls the public
 * send methods, which frame data onto the host link or relay it directly, and calls Poll to drain
 * the events the IO thread queued. The IO thread loops: it gathers sockets under the lock, waits
 * in Socket.Select outside it, then runs Service (accept, UDP discovery, TCP read and write) and
 * Timers (probe windows, pings, timeouts) back under the lock. Discovery uses UDP probe and beacon
 * datagrams on eight consecutive ports. Members talk to the host over TCP with length-prefixed
 * frames, and the host fans each frame out to the members it concerns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace PcPlatform
{
  // The LAN world. Every running instance probes the base port range for a host; if none answers
  // it hosts the world itself, otherwise it joins the host with the lowest id. The host relays
  // profiles, state, messages, tunnel data and key-value records between the members.
  //
  // Identity is the 64-bit id: comparing ids is the rule that makes two worlds end up agreeing
  // who is the host.
  internal sealed class WorldNet
  {
    // Wall-clock time for the KV records.
    static long UtcMs { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

    /// <summary>
    /// The one lock shared by the main-thread API and each IO pass. Every non-volatile field below
    /// is read or written only while holding it.
    /// </summary>
    readonly object gate = new object();
    /// <summary>
    /// Off until Start. Probing collects beacons for a short window, then the instance becomes Host
    /// or Client.
    /// </summary>
    enum Role { Off, Probing, Host, Client }

    /// <summary>
    /// A dedicated instance always takes id 1, so under the lowest-id rule it wins against every id
    /// above 1.
    /// </summary>
    public const ulong DedicatedId = 1UL;

    /// <summary>
    /// A host binds one of basePort..basePort+7, and probes are sent to all eight of those ports.
    /// </summary>
    readonly int basePort;
    readonly IPAddress bind;
    /// <summary>
    /// Extra unicast addresses, appended to the probe targets after the broadcast addresses.
    /// </summary>
    readonly List<IPAddress> extraPeers;
    /// <summary>
    /// Compared exactly: a Hello with another fingerprint is refused, and a beacon with another
    /// fingerprint only lands in others.
    /// </summary>
    readonly string fingerprint;
    readonly Action<string> log;
    readonly KvStore kv = new KvStore();
    public readonly ulong MyId;
    /// <summary>
    /// When set, the instance never joins anyone else and never delivers tunnel, KV or All traffic
    /// to itself. Its beacon also does not count it as a player.
    /// </summary>
    readonly bool dedicated;
    Role role = Role.Off;
    Thread thread;
    volatile bool running;
    /// <summary>
    /// Test switch: while set, the IO loop only sleeps, so nothing is read or sent and peers'
    /// silence timers run out.
    /// </summary>
    internal volatile bool Blackhole;
    /// <summary>
    /// Test switch: beacons arriving on the prober are ignored, so no host is ever seen.
    /// </summary>
    internal volatile bool TestDeaf;
    /// <summary>
    /// Test override of the address JoinHost connects to.
    /// </summary>
    internal IPEndPoint TestConnectTo;
    public volatile byte[] BeaconExtra;     // the host's share of the game's lobby beacon
    /// <summary>
    /// Seeded from MyId by xoring its two 32-bit halves, so a given id always draws the same
    /// sequence of dither delays.
    /// </summary>
    readonly Random rng;

    // only the IO thread ever touches these
    Socket listener, discovery, prober;
    /// <summary>
    /// Zero whenever no host port is bound.
    /// </summary>
    int listenPort;
    /// <summary>
    /// Every TCP connection. On a host these are accepted peers; on a client, only the host link.
    /// Dead entries are removed at the end of Service and Timers.
    /// </summary>
    readonly List<LanConn> conns = new List<LanConn>();
    /// <summary>
    /// Host side only. An entry is created at accept time and becomes Welcomed after a valid Hello.
    /// </summary>
    readonly Dictionary<LanConn, Member> members = new Dictionary<LanConn, Member>();
    /// <summary>
    /// Reused for every Socket.Select call. Select trims them to the ready sockets, and Service
    /// then tests membership.
    /// </summary>
    readonly List<Socket> readList = new List<Socket>(), writeList = new List<Socket>(), errList = new List<Socket>();
    /// <summary>
    /// Receive buffer shared by both UDP sockets, used only by ReadUdp on the IO thread.
    /// </summary>
    readonly byte[] udpBuf = new byte[2048];

    // client side
    LanConn hostLink;
    /// <summary>
    /// Set by a successful Welcome. Until then the public send methods drop everything on a client.
    /// </summary>
    bool welcomed;
    /// <summary>
    /// Id of the host being joined. It is taken from the beacon first and then from the Welcome
    /// frame.
    /// </summary>
    ulong hostId;
    /// <summary>
    /// All in Now milliseconds. probeUntil ends the probe window, nextProbe paces probe rounds,
    /// nextHostProbe and nextClientScan pace the periodic scans, and rejoinAt delays the start of
    /// probing.
    /// </summary>
    long probeUntil, nextProbe, nextHostProbe, rejoinAt, nextClientScan;
    struct HostSeen { public ulong Id; public IPEndPoint Tcp; }
    /// <summary>
    /// Distinct host ids heard during the current probe window. Only the first endpoint for each id
    /// is kept.
    /// </summary>
    readonly List<HostSeen> seen = new List<HostSeen>();
    /// <summary>
    /// Beacons with a foreign fingerprint, keyed by host id and pruned in OtherWorlds.
    /// </summary>
    readonly Dictionary<ulong, OtherWorld> others = new Dictionary<ulong, OtherWorld>();
    public Action<ulong, byte[]> TunnelSink = LanTunnel.Receive;
    /// <summary>
    /// Scratch list so RelayTunnel can flush each target after all of them have been queued.
    /// </summary>
    readonly List<LanConn> tunnelTargets = new List<LanConn>();
    /// <summary>
    /// Host id mapped to the Now deadline before which that host's beacons are ignored.
    /// </summary>
    readonly Dictionary<ulong, long> badHosts = new Dictionary<ulong, long>();
    /// <summary>
    /// Probe destinations, computed by ProbeTargets each time the prober socket is opened.
    /// </summary>
    List<IPAddress> targets;
    volatile int linkEpoch;   // client only: bumps on every reconnect, so pipe consumers can resync
    public int LinkEpoch { get { return linkEpoch; } }

    // safety state for the one-way-link case: a host we keep hearing beacons from but that never joins us.
    ulong oneWayId; long oneWaySince, oneWayLast;
    /// <summary>
    /// The host's own area for relay decisions. -1 means none, and it is reset on each BecomeHost.
    /// </summary>
    int myArea = -1;
    /// <summary>
    /// Sent in the Hello when joining, and by the host to every newly welcomed member.
    /// </summary>
    byte[] myProfile;

    // the main thread's side
    readonly Queue<WorldEvent> inbox = new Queue<WorldEvent>();

    /// <summary>
    /// Monotonic milliseconds from a stopwatch, which wall-clock changes do not move. All timers
    /// use it; only the KV records use UtcMs.
    /// </summary>
    static long Now { get { return clock.ElapsedMilliseconds; } }
    static readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>
    /// The host's record of one accepted connection. Id and Profile mean something only once
    /// Welcomed is set; Area stays -1 until the first State frame.
    /// </summary>
    sealed class Member
    {
      public LanConn Conn;
      public ulong Id;
      public byte[] Profile;
      public bool Welcomed;
      public int Area = -1;
    }

    /// <summary>
    /// Null arguments are replaced with empty defaults, and a dedicated instance ignores myId.
    /// </summary>
    public WorldNet(int basePort, IPAddress bind, List<IPAddress> extraPeers, string fingerprint,
      ulong myId, Action<string> log, bool dedicated = false)
    {
      this.dedicated = dedicated;
      this.basePort = basePort; this.bind = bind;
      this.extraPeers = extraPeers ?? new List<IPAddress>();
      this.fingerprint = fingerprint ?? "";
      this.log = log ?? (s => { });
      MyId = dedicated ? DedicatedId : myId;
      this.rng = new Random(unchecked((int)MyId) ^ (int)(MyId >> 32));
    }

    // Other worlds: anyone whose beacon carries a different fingerprint. An entry is forgotten
    // after seven seconds without a beacon.
    public List<OtherWorld> OtherWorlds()
    {
      // The list is built under the lock, so the caller gets its own copy. Stale entries are
      // removed only when this method runs.
      var list = new List<OtherWorld>();
      lock (gate)
      {
        long now = Now;
        var stale = new List<ulong>();
        // Example: an entry heard at 1000 ms is dropped on a call at 8001 ms, because 7001 is over
        // 7000. Each new beacon refreshes HeardAt in ReadUdp.
        foreach (var kv in others)
          if (now - kv.Value.HeardAt > 7000) stale.Add(kv.Key);
          else list.Add(kv.Value);
        foreach (var id in stale) others.Remove(id);
      }
      return list;
    }


    //--------------------------------------------------------------------- control (main thread)

    public void Start()
    {
      // The IO thread that Stop ended is waited out first, so that it does not go on beside the
      // new one or close the new sockets on its way out.
      if (!running && thread != null) thread.Join();
      // If a role is already active, nothing changes. Otherwise probing starts with no delay.
      lock (gate)
      {
        if (role != Role.Off) return;
        StartProbing(0);
      }
      // The IO thread is created only when none is running, so a second Start never adds another
      // loop.
      if (!running)
      {
        running = true;
        thread = new Thread(Loop) { IsBackground = true, Name = "PcWorld IO" };
        thread.Start();
      }
    }

    // A closing client tells its host to forget it straight away instead of waiting for the
    // silence timeout.
    public void Stop()
    {
      // The Bye is pushed out with a blocking send of at most 200 ms before CloseAll closes the
      // socket.
      lock (gate)
      {
        if (role == Role.Client && hostLink != null && !hostLink.Dead)
        {
          hostLink.Send(LanWriter.Frame(LanFrame.Bye).FrameBytes());
          FlushNow(hostLink);
        }
        CloseAll(); role = Role.Off;
      }
      // Cleared after the lock is released. The loop exits after its current pass and runs
      // CloseAll once more.
      running = false;
    }

    public bool IsHost { get { lock (gate) return role == Role.Host; } }
    public bool InWorld { get { lock (gate) return role == Role.Host || (role == Role.Client && welcomed); } }
    /// <summary>
    /// A host counts itself plus its welcomed members. A welcomed client returns -1 because it
    /// keeps no member count. Any other state returns 0.
    /// </summary>
    public int Players { get { lock (gate) return role == Role.Host ? (1 + CountWelcomed()) : (role == Role.Client && welcomed) ? -1 : 0; } }

    /// <summary>
    /// The profile is always stored for later Hellos. It is sent now only by a welcomed client (the
    /// host relays it) or by a host (to every welcomed member).
    /// </summary>
    public void SetProfile(byte[] profile)
    {
      lock (gate)
      {
        myProfile = profile;
        if (role == Role.Client && welcomed) hostLink.Send(LanWriter.Frame(LanFrame.Profile).Blob(profile).FrameBytes());
        else if (role == Role.Host)
        {
          byte[] f = LanWriter.Frame(LanFrame.Profile).U64(MyId).Blob(profile).FrameBytes();
          foreach (var m in members.Values) if (m.Welcomed) m.Conn.Send(f);
        }
      }
    }

    /// <summary>
    /// A host records its own area and relays with from null, so the state is not posted back into
    /// its own inbox.
    /// </summary>
    public void SendState(int area, byte[] state)
    {
      lock (gate)
      {
        if (role == Role.Client && welcomed)
          hostLink.Send(LanWriter.Frame(LanFrame.State).U16(area).Blob(state).FrameBytes());
        else if (role == Role.Host) { int prev = myArea; myArea = area; Relay(null, MyId, prev, area, state); }
      }
    }

    // Targeted message: the host relays it to the peer with that id; it is dropped if that peer
    // is gone.
    public void SendDirect(ulong to, byte[] data)
    {
      lock (gate)
      {
        if (role == Role.Client && welcomed)
          hostLink.Send(LanWriter.Frame(LanFrame.Direct).U64(to).Blob(data).FrameBytes());
        else if (role == Role.Host) RelayDirect(MyId, to, data);
      }
    }

    // Everyone standing in the given area.
    public void SendArea(int area, byte[] data)
    {
      lock (gate)
      {
        if (role == Role.Client && welcomed)
          hostLink.Send(LanWriter.Frame(LanFrame.Area).U16(area).Blob(data).FrameBytes());
        else if (role == Role.Host) RelayArea(null, MyId, area, data);
      }
    }

    // Key-value request: the host's store handles it and answers the asker or everyone.
    public void SendKv(byte[] data)
    {
      lock (gate)
      {
        if (role == Role.Client && welcomed)
          hostLink.Send(LanWriter.Frame(LanFrame.Kv).Blob(data).FrameBytes());
        else if (role == Role.Host) HostKv(MyId, data);
      }
    }

    /// <summary>
    /// The store gets the asker's id and wall-clock time. It answers through KvTo for the asker
    /// alone or through KvAll for everyone.
    /// </summary>
    void HostKv(ulong from, byte[] data)
    {
      kv.Handle(from, data, UtcMs, r => KvTo(from, r), KvAll);
    }

    /// <summary>
    /// Replies meant for the host itself go to its own inbox unless dedicated. Replies for an id
    /// with no welcomed member are dropped.
    /// </summary>
    void KvTo(ulong id, byte[] data)
    {
      if (id == MyId) { if (!dedicated) Post(LanFrame.Kv, MyId, 0, data, null); return; }
      foreach (var m in members.Values) if (m.Welcomed && m.Id == id)
        { m.Conn.Send(LanWriter.Frame(LanFrame.Kv).Blob(data).FrameBytes()); return; }
    }

    /// <summary>
    /// The frame is built once, only if some member is welcomed. The host then posts the same data
    /// to itself unless dedicated.
    /// </summary>
    void KvAll(byte[] data)
    {
      byte[] f = null;
      foreach (var m in members.Values) if (m.Welcomed)
      {
        if (f == null) f = LanWriter.Frame(LanFrame.Kv).Blob(data).FrameBytes();
        m.Conn.Send(f);
      }
      if (!dedicated) Post(LanFrame.Kv, MyId, 0, data, null);
    }

    // Global notice to every other member of the world.
    public void SendAll(byte[] data)
    {
      lock (gate)
      {
        if (role == Role.Client && welcomed)
          hostLink.Send(LanWriter.Frame(LanFrame.All).Blob(data).FrameBytes());
        else if (role == Role.Host) RelayAll(null, MyId, data);
      }
    }

    // Tunnel data: relayed like a direct message; to==0 fans out to every other welcomed peer.
    public void SendTunnel(ulong to, byte[] data)
    {
      // A client flushes at once instead of waiting for the next IO pass. Flush is non-blocking,
      // so this never stalls the caller.
      lock (gate)
      {
        if (role == Role.Client && welcomed)
        {
          hostLink.Send(LanWriter.Frame(LanFrame.Tunnel).U64(to).Blob(data).FrameBytes());
          Flush(hostLink);
        }
        else if (role == Role.Host) RelayTunnel(MyId, to, data);
      }
    }

    // Outbound backlog to one peer's TCP connection.
    public int TunnelBacklog(ulong peer)
    {
      lock (gate)
      {
        // A client ignores peer and reports its host link's queue, because all of its traffic goes
        // through that link.
        if (role == Role.Client) return hostLink != null ? hostLink.OutBytes : 0;
        // On a host, an unknown peer id yields 0.
        foreach (var m in members.Values) if (m.Id == peer) return m.Conn.OutBytes;
        return 0;
      }
    }

    // Worst transport RTT among our connections.
    public int TunnelRtt
    {
      get
      {
        lock (gate)
        {
          // Clamped at zero. A host returns the maximum over its members, or 0 when it has none.
          if (role == Role.Client) return hostLink != null ? Math.Max(0, hostLink.Rtt) : 0;
          int rtt = 0;
          foreach (var m in members.Values) rtt = Math.Max(rtt, m.Conn.Rtt);
          return rtt;
        }
      }
    }

    // Main thread: take whatever the IO thread queued.
    public void Poll(List<WorldEvent> into)
    {
      lock (gate) { while (inbox.Count > 0) into.Add(inbox.Dequeue()); }
    }

    /// <summary>
    /// The caller must hold gate. Above 4096 queued events, each new event evicts the oldest one.
    /// </summary>
    void Post(byte kind, ulong id, int area, byte[] data, string text)
    {
      if (inbox.Count > 4096) inbox.Dequeue();  // the game stopped draining: keep the newest
      inbox.Enqueue(new WorldEvent() { Kind = kind, Id = id, Area = area, Data = data, Text = text });
    }

    //------------------------------------------------------------------------- control internals

    void StartProbing(int delayMs)
    {
      // CloseAll drops every connection and socket, so a host or client going back to probing
      // disconnects everyone. The epoch bump tells pipe consumers to resync.
      CloseAll();
      linkEpoch++;
      role = Role.Probing;
      welcomed = false; hostId = 0;
      seen.Clear();
      rejoinAt = Now + delayMs;          // dither after a host reboot: many clients must not stampede it.
      // With probe rounds 200 ms apart, the 700 ms window usually sends about four rounds: at 0,
      // 200, 400 and 600 ms after rejoinAt.
      probeUntil = rejoinAt + 700;
      nextProbe = rejoinAt;
      OpenProber();
    }

    /// <summary>
    /// Idempotent: once the socket exists it returns true. The socket binds an ephemeral port and
    /// recomputes the probe targets.
    /// </summary>
    bool OpenProber()
    {
      if (prober != null) return true;
      try
      {
        prober = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        prober.EnableBroadcast = true;
        prober.Bind(new IPEndPoint(bind ?? IPAddress.Any, 0));
        prober.Blocking = false;
        targets = ProbeTargets();
        return true;
      }
      catch (SocketException e)
      {
        log("WORLD: probe socket: " + e.Message);
        if (prober != null) { try { prober.Close(); } catch (Exception) { } prober = null; }
        return false;
      }
    }

    /// <summary>
    /// Tries basePort through basePort+7 and needs TCP and UDP bound on the same port with
    /// exclusive use. Example: with basePort 5000 held by another host, this host gets 5001.
    /// </summary>
    bool OpenHost()
    {
      IPAddress a = bind ?? IPAddress.Any;
      for (int i = 0; i < 8 && listener == null; i++)
      {
        int port = basePort + i; Socket tcp = null, udp = null;
        try
        {
          tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
          tcp.ExclusiveAddressUse = true;
          tcp.Bind(new IPEndPoint(a, port));
          udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
          udp.ExclusiveAddressUse = true;
          udp.EnableBroadcast = true;
          udp.Bind(new IPEndPoint(a, port));
          tcp.Listen(32); tcp.Blocking = false; udp.Blocking = false;
          listener = tcp; discovery = udp; listenPort = port;
        }
        catch (SocketException)
        {
          // Both sockets are closed on a failed port, so the next port starts clean.
          if (tcp != null) tcp.Close(); if (udp != null) udp.Close();
        }
      }
      if (listener == null)
      {
        log("WORLD: no free port in " + basePort + ".." + (basePort + 7) + " - cannot host");
        return false;
      }
      return true;
    }

    void BecomeHost()
    {
      // If no port is free, probing restarts after 3000 to 4999 ms.
      if (!OpenHost()) { StartProbing(3000 + rng.Next(2000)); return; }  // try again later, quietly
      role = Role.Host;
      // Each hosting term starts with an empty key-value store.
      kv.Clear();
      oneWayId = 0;
      myArea = -1;
      nextHostProbe = Now + 2000;
      log("WORLD: hosting the world on port " + listenPort + " (id " + MyId.ToString("x16") + ")");
      Post(LanFrame.Info, MyId, 0, null, "hosting");
    }

    /// <summary>
    /// The connect is non-blocking. WouldBlock or InProgress means it is pending; Service notices
    /// completion through Select, and Timers enforces the five-second deadline.
    /// </summary>
    void JoinHost(HostSeen h)
    {
      role = Role.Client;
      hostId = h.Id;
      welcomed = false;
      var link = new LanConn { Remote = h.Tcp, Born = Now, LastHeard = Now, LastPing = Now, Connecting = true, ConnectDeadline = Now + 5000 };
      try
      {
        link.Sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        link.Sock.NoDelay = true; link.Sock.Blocking = false;
        try { link.Sock.Connect(TestConnectTo ?? h.Tcp); link.Connecting = false; }   // loopback can connect at once
        catch (SocketException e) { if (e.SocketErrorCode != SocketError.WouldBlock && e.SocketErrorCode != SocketError.InProgress) throw; }
      }
      catch (SocketException e) { log("WORLD: connect " + h.Tcp + ": " + e.Message); link.Dead = true; }
      hostLink = link;
      conns.Add(link);
      // An immediate failure bans the host for two minutes and reprobes after 1000 to 1999 ms.
      if (link.Dead) { badHosts[h.Id] = Now + 120000; StartProbing(1000 + rng.Next(1000)); }
      else if (!link.Connecting) OnConnected(link);
    }

    void OnConnected(LanConn c)
    {
      // Hello carries protocol version, fingerprint, id and profile. HostFrame checks them in that
      // order.
      c.Send(LanWriter.Frame(LanFrame.Hello).U8(LanFrame.Version).Str(fingerprint).U64(MyId).Blob(myProfile).FrameBytes());
    }

    int CountWelcomed()
    {
      int n = 0; foreach (var m in members.Values) if (m.Welcomed) n++;
      return n;
    }

    /// <summary>
    /// Connections are closed without sending Left or Bye. Members and the host link are forgotten.
    /// </summary>
    void CloseAll()
    {
      foreach (var c in conns.ToArray()) CloseConn(c);
      conns.Clear(); members.Clear(); hostLink = null;
      if (listener != null) { try { listener.Close(); } catch (Exception) { } listener = null; }
      if (discovery != null) { try { discovery.Close(); } catch (Exception) { } discovery = null; }
      if (prober != null) { try { prober.Close(); } catch (Exception) { } prober = null; }
      listenPort = 0;
    }

    /// <summary>
    /// Marks the connection dead before closing it, so later steps skip it and the next RemoveAll
    /// purges it.
    /// </summary>
    static void CloseConn(LanConn c) { c.Dead = true; try { if (c.Sock != null) c.Sock.Close(); } catch (Exception) { } }

    // ------------------------------------------------------------------ relaying (host)

    // State goes to the members in the new area and, on a move, to those in the area left behind.
    void Relay(Member from, ulong id, int prev, int area, byte[] state)
    {
      byte[] f = null;
      foreach (var m in members.Values)
        if (m.Welcomed && m != from && (m.Area == area || (prev >= 0 && prev != area && m.Area == prev)))
        { if (f == null) f = LanWriter.Frame(LanFrame.State).U64(id).U16(area).Blob(state).FrameBytes(); m.Conn.Send(f); }
      if (from != null && (myArea == area || (prev >= 0 && prev != area && myArea == prev)))
        Post(LanFrame.State, id, area, state, null);
    }

    void RelayDirect(ulong from, ulong to, byte[] data)
    {
      // A direct message addressed to the host is posted unless the host sent it to itself.
      // Otherwise it goes to the first welcomed member with that id, or nowhere.
      if (to == MyId) { if (from != MyId) Post(LanFrame.Direct, from, 0, data, null); return; }
      foreach (var m in members.Values) if (m.Welcomed && m.Id == to)
      { m.Conn.Send(LanWriter.Frame(LanFrame.Direct).U64(from).Blob(data).FrameBytes()); return; }
    }

    void RelayTunnel(ulong from, ulong to, byte[] data)
    {
      // The host feeds its own sink when the message is addressed to it or broadcast (to 0), never
      // for its own traffic, and not when dedicated.
      if ((from != MyId) && (to == MyId || to == 0))
        if (!dedicated && TunnelSink != null) TunnelSink(from, data);
      if (to == MyId) return;
      byte[] f = null;
      tunnelTargets.Clear();
      // The sender is never sent its own data back. The frame carries the original sender id.
      foreach (var m in members.Values)
        if (m.Welcomed && m.Id != from && (to == 0 || m.Id == to))
        { if (f == null) f = LanWriter.Frame(LanFrame.Tunnel).U64(from).Blob(data).FrameBytes(); m.Conn.Send(f); tunnelTargets.Add(m.Conn); }
      foreach (var c in tunnelTargets) if (!c.Dead) Flush(c); // promptly, but never waiting on a stuck peer
    }

    /// <summary>
    /// Unlike Relay, only the current area is reached. The host posts to itself when its own area
    /// matches.
    /// </summary>
    void RelayArea(Member from, ulong id, int area, byte[] data)
    {
      byte[] f = null;
      foreach (var m in members.Values)
        if (m.Welcomed && m != from && m.Area == area)
        { if (f == null) f = LanWriter.Frame(LanFrame.Area).U64(id).U16(area).Blob(data).FrameBytes(); m.Conn.Send(f); }
      if (from != null && myArea == area) Post(LanFrame.Area, id, area, data, null);
    }

    void RelayAll(Member from, ulong id, byte[] data)
    {
      byte[] f = null;
      foreach (var m in members.Values)
        if (m.Welcomed && m != from)
        { if (f == null) f = LanWriter.Frame(LanFrame.All).U64(id).Blob(data).FrameBytes(); m.Conn.Send(f); }
      if (from != null && !dedicated) Post(LanFrame.All, id, 0, data, null);
    }

    //------------------------------------------------------------------------------ IO thread

    void Loop()
    {
      // Socket lists are built under the lock, Select waits outside it so API calls are not held
      // up, and Service and Timers run under the lock again.
      while (running)
      {
        if (Blackhole) { Thread.Sleep(5); continue; }
        readList.Clear(); writeList.Clear(); errList.Clear();
        lock (gate)
        {
          if (listener != null) readList.Add(listener);
          if (discovery != null) readList.Add(discovery);
          if (prober != null) readList.Add(prober);
          foreach (var c in conns)
          {
            if (c.Dead || c.Sock == null) continue;
            // A pending connect is watched for writability, which means connected, and for error,
            // which means failed.
            if (c.Connecting) { writeList.Add(c.Sock); errList.Add(c.Sock); }
            else { readList.Add(c.Sock); if (c.OutCur != null || c.Out.Count > 0) writeList.Add(c.Sock); }
          }
        }
        // With nothing to wait on, the loop sleeps 5 ms so the timers still run.
        if (readList.Count + writeList.Count == 0) Thread.Sleep(5);
        else
        {
          // The timeout is in microseconds: 20000 is 20 ms, so Timers runs at least about every 20
          // ms. Select removes sockets that are not ready.
          try { Socket.Select(readList.Count > 0 ? readList : null, writeList.Count > 0 ? writeList : null, errList.Count > 0 ? errList : null, 20000); }
          catch (Exception) { Thread.Sleep(2); }
        }

        lock (gate)
        {
          // An exception in one pass is logged and the loop continues.
          try { Service(); Timers(); }
          catch (Exception ex) { log("WORLD: IO thread: " + ex); }
        }
      }
      lock (gate) CloseAll();
    }

    void Service()
    {
      // Accepts until the listener would block. Each new connection gets an unwelcomed Member,
      // which Timers drops after 10 s without Hello.
      if (listener != null && readList.Contains(listener))
        while (true)
        {
          Socket s;
          try { s = listener.Accept(); }
          catch (SocketException) { break; }
          catch (ObjectDisposedException) { break; }
          s.NoDelay = true; s.Blocking = false;
          var c = new LanConn { Sock = s, Remote = (IPEndPoint)s.RemoteEndPoint, Born = Now, LastHeard = Now, LastPing = Now };
          conns.Add(c); members[c] = new Member { Conn = c };
        }

      // The host's discovery socket answers probes, and the prober socket receives beacons.
      if (discovery != null && readList.Contains(discovery)) ReadUdp(discovery, true);
      if (prober != null && readList.Contains(prober)) ReadUdp(prober, false);

      foreach (var c in conns.ToArray())
      {
        if (c.Dead || c.Sock == null) continue;
        if (c.Connecting)
        {
          // An error is checked before writability, so a failed connect is never treated as
          // connected.
          if (errList.Contains(c.Sock)) Lost(c, "connect failed");
          else if (writeList.Contains(c.Sock)) { c.Connecting = false; c.LastHeard = Now; OnConnected(c); }
          continue;
        }
        if (readList.Contains(c.Sock)) Read(c);
        if (!c.Dead && writeList.Contains(c.Sock)) Flush(c);
      }
      conns.RemoveAll(c => c.Dead);
    }

    /// <summary>
    /// Drains every pending datagram. Each must carry the four-byte tag, the version and the type,
    /// so at least 6 bytes.
    /// </summary>
    void ReadUdp(Socket s, bool hostSocket)
    {
      while (true)
      {
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        int n;
        try
        {
          if (s.Available <= 0) break;
          n = s.ReceiveFrom(udpBuf, ref from);
        }
        catch (SocketException) { break; }
        catch (ObjectDisposedException) { break; }
        if (n < 6 || udpBuf[0] != (byte)'B' || udpBuf[1] != (byte)'D' || udpBuf[2] != (byte)'W' || udpBuf[3] != (byte)'D') continue;
        var r = new LanReader(udpBuf, 4, n - 4);
        int ver = r.U8(), typ = r.U8();
        if (ver != LanFrame.Version) continue;

        // Only a host answers probes. The beacon is unicast to the prober and carries id,
        // fingerprint, a player count capped at 255, the TCP port and BeaconExtra.
        if (hostSocket && typ == LanFrame.Probe && role == Role.Host)
        {
          var b = new LanWriter();
          b.Bytes(new byte[] { (byte)'B', (byte)'D', (byte)'W', (byte)'D' }, 0, 4)
            .U8(LanFrame.Version).U8(LanFrame.Beacon).U64(MyId).Str(fingerprint)
            .U8(Math.Min(255, (dedicated ? 0 : 1) + CountWelcomed())).U16(listenPort).Blob(BeaconExtra);
          try { s.SendTo(b.ToArray(), from); } catch (SocketException) { }
        }
        else if (!hostSocket && typ == LanFrame.Beacon)
        {
          if (TestDeaf) continue; // simulated dead link
          ulong id = r.U64();
          string fp = r.Str();
          int count = r.U8();
          int port = r.U16();
          if (r.Bad || id == MyId) continue;
          if (fp != fingerprint) { byte[] a = r.Remaining >= 2 ? r.Blob() : null; others[id] = new OtherWorld { HostId = id, Players = count, Extra = !r.Bad && a != null && a.Length > 0 ? a : null, Address = ((IPEndPoint)from).Address.ToString(), HeardAt = Now }; continue; }  // not our world: recorded (and timed out once silent), never joined
          // The host is reached at the beacon's source address and the advertised TCP port.
          var tcp = new IPEndPoint(((IPEndPoint)from).Address, port);
          if (IsBadHost(id)) continue;
          // While probing, the beacon is only recorded. A client ignores same-world beacons, and
          // its scans serve only to fill others.
          if (role == Role.Probing)
          {
            bool dup = false; foreach (var h in seen) if (h.Id == id) { dup = true; break; }
            if (!dup) seen.Add(new HostSeen { Id = id, Tcp = tcp });
          }
          else if (role == Role.Host && id < MyId)
          {
            // Example: host 0x20 hears host 0x10. It sends Bye to its members, restarts probing
            // after 0 to 199 ms, and will pick 0x10.
            log("WORLD: another world host " + id.ToString("x16") + " at " + tcp + " - handing over, joining it");
            Post(LanFrame.Info, MyId, 0, null, "merging");
            LeaveAll();
            StartProbing(rng.Next(200));
          }
          else if (role == Role.Host)
          {
            // A host with a higher id keeps beaconing although it should have joined us: it cannot
            // hear this game. After six seconds of that, with nobody joined here, this host hands
            // over and joins it.
            if (!dedicated && id > MyId)
            {
              long now = Now;
              // Tracking restarts on a lower id or after more than 5 s without the tracked beacon.
              // Example: beacons at 0, 2000, 4000 and 6000 ms reach 6000 ms of tracking, and with
              // no members the host hands over.
              if (oneWayId == 0 || id < oneWayId || now - oneWayLast > 5000) { oneWayId = id; oneWaySince = now; }
              if (id == oneWayId) { oneWayLast = now;
                if (now - oneWaySince >= 6000 && CountWelcomed() == 0)
                {
                  log("WORLD: world host " + id.ToString("x16") + " at " + tcp + " cannot hear this game - handing over, joining it");
                  Post(LanFrame.Info, MyId, 0, null, "merging");
                  LeaveAll();
                  StartProbing(rng.Next(200));
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Expired bans are removed lazily on lookup.
    /// </summary>
    bool IsBadHost(ulong id)
    {
      long until;
      if (!badHosts.TryGetValue(id, out until)) return false;
      if (Now < until) return true;
      badHosts.Remove(id);
      return false;
    }

    /// <summary>
    /// Each welcomed member is posted as Left to this instance's own inbox and sent a Bye. The
    /// connections are not closed here; the StartProbing that follows closes them.
    /// </summary>
    void LeaveAll()
    {
      foreach (var m in members.Values) if (m.Welcomed)
      {
        Post(LanFrame.Left, m.Id, 0, null, null);
        m.Conn.Send(LanWriter.Frame(LanFrame.Bye).FrameBytes());
        FlushNow(m.Conn);
      }
    }

    /// <summary>
    /// Switches the socket to blocking with a 200 ms send timeout, so it is called only just before
    /// the connection is closed. Errors are swallowed.
    /// </summary>
    void FlushNow(LanConn c)
    {
      try
      {
        if (c.Sock == null || c.Dead || c.Connecting) return;
        c.Sock.Blocking = true; c.Sock.SendTimeout = 200;
        if (c.OutCur != null) c.Sock.Send(c.OutCur, c.OutOff, c.OutCur.Length - c.OutOff, SocketFlags.None);
        while (c.Out.Count > 0) c.Sock.Send(c.Out.Dequeue());
        c.OutCur = null;
      }
      catch (Exception) { }
    }

    /// <summary>
    /// A frame is a 2-byte little-endian length covering the type byte and body. Example: 05 00 07
    /// plus four bytes gives type 7 with a 4-byte body and uses 7 bytes. A partial frame stays and
    /// is moved to the buffer start.
    /// </summary>
    void Read(LanConn c)
    {
      while (!c.Dead)
      {
        int n;
        try { n = c.Sock.Receive(c.In, c.InLen, c.In.Length - c.InLen, SocketFlags.None); }
        catch (SocketException e)
        {
          if (e.SocketErrorCode == SocketError.WouldBlock) break;
          Lost(c, e.SocketErrorCode.ToString()); break;
        }
        catch (ObjectDisposedException) { break; }
        // A zero-byte receive means the peer closed the connection.
        if (n == 0) { Lost(c, "closed by the other side"); return; }
        c.InLen += n;
        c.LastHeard = Now;

        int p = 0;
        while (c.InLen - p >= 2)
        {
          int len = c.In[p] | (c.In[p + 1] << 8);
          // A length outside 1..4096 drops the connection.
          if (len < 1 || len > 4096) { Lost(c, "bad frame"); return; }
          if (c.InLen - p - 2 < len) break;
          byte type = c.In[p + 2];
          byte[] body = new byte[len - 1];
          Buffer.BlockCopy(c.In, p + 3, body, 0, len - 1);
          p += 2 + len;
          Frame(c, type, body);
          // Handling a frame can close this connection (Bye, refusal, lost host), so parsing
          // stops.
          if (c.Dead) return;
        }
        if (p > 0) { Buffer.BlockCopy(c.In, p, c.In, 0, c.InLen - p); c.InLen -= p; }
      }
    }

    void Frame(LanConn c, byte type, byte[] body)
    {
      var r = new LanReader(body, 0, body.Length);
      // Ping and Pong work on any connection, welcomed or not. The Pong echoes the first 8 bytes,
      // which hold the sender's Now, so the RTT comes out at least 1 ms.
      if (type == LanFrame.Ping) { c.Send(LanWriter.Frame(LanFrame.Pong).Bytes(body, 0, Math.Min(body.Length, 8)).FrameBytes()); return; }
      if (type == LanFrame.Pong) { if (body.Length >= 8) c.Rtt = (int)Math.Max(1, Now - r.I64()); return; }

      if (role == Role.Host)
      {
        Member m;
        if (!members.TryGetValue(c, out m)) return;  // dropped while this IO pass was in flight
        HostFrame(m, type, r);
      }
      else if (role == Role.Client && c == hostLink) ClientFrame(type, r);
    }

    void HostFrame(Member m, byte type, LanReader r)
    {
      switch (type)
      {
        case LanFrame.Hello:
        {
          // Checked in order: readable Hello and version, fingerprint, an id different from the
          // host's, and no welcomed member already using the id.
          int v = r.U8(); string fp = r.Str(); ulong id = r.U64(); byte[] profile = r.Blob();
          string refuse = null;
          if (r.Bad || v != LanFrame.Version) refuse = "world protocol differs";
          else if (fp != fingerprint) refuse = "different build (mods, versions or edits)";
          else if (id == MyId) refuse = "same id as the host";
          else
            foreach (var o in members.Values)
              if (o.Welcomed && o.Id == id) { refuse = "already in the world"; break; }
          if (refuse != null)
          {
            log("WORLD: refused " + m.Conn.Remote + ": " + refuse);
            m.Conn.Send(LanWriter.Frame(LanFrame.Welcome).U8(0).U64(MyId).Str(refuse).FrameBytes());
            m.Conn.CloseAfterFlush = true; // closed once the refusal is out
            return;
          }
          // Joined stops the no-hello timer. The newcomer then gets Welcome, the host's profile
          // and every other member's profile, and each other member gets the newcomer's profile.
          m.Id = id; m.Profile = profile; m.Welcomed = true;
          m.Conn.Joined = true;
          m.Conn.Send(LanWriter.Frame(LanFrame.Welcome).U8(1).U64(MyId).Str("").FrameBytes());
          if (myProfile != null)
            m.Conn.Send(LanWriter.Frame(LanFrame.Profile).U64(MyId).Blob(myProfile).FrameBytes());
          byte[] joinedProfile = LanWriter.Frame(LanFrame.Profile).U64(id).Blob(profile).FrameBytes();
          foreach (var o in members.Values)
            if (o.Welcomed && o != m)
            {
              m.Conn.Send(LanWriter.Frame(LanFrame.Profile).U64(o.Id).Blob(o.Profile).FrameBytes());
              o.Conn.Send(joinedProfile);
            }
          Post(LanFrame.Profile, id, 0, profile, null);
          log("WORLD: " + m.Conn.Remote + " joined the world (" + (1 + CountWelcomed()) + " players)");
          break;
        }
        case LanFrame.Profile:
        {
          // Every type except Hello and Bye is ignored until the member is welcomed.
          if (!m.Welcomed) return;
          m.Profile = r.Blob();
          byte[] f = LanWriter.Frame(LanFrame.Profile).U64(m.Id).Blob(m.Profile).FrameBytes();
          foreach (var o in members.Values) if (o.Welcomed && o != m) o.Conn.Send(f);
          Post(LanFrame.Profile, m.Id, 0, m.Profile, null);
          break;
        }
        case LanFrame.State:
        {
          if (!m.Welcomed) return;
          int area = r.U16(); byte[] state = r.Blob();
          // A malformed frame is dropped, and the member's area is left unchanged.
          if (r.Bad) return;
          int prev = m.Area;
          m.Area = area;
          Relay(m, m.Id, prev, area, state);
          break;
        }
        case LanFrame.Direct:
        {
          if (!m.Welcomed) return;
          ulong to = r.U64(); byte[] data = r.Blob();
          if (!r.Bad) RelayDirect(m.Id, to, data);
          break;
        }
        case LanFrame.Area:
        {
          if (!m.Welcomed) return;
          int area = r.U16(); byte[] data = r.Blob();
          if (!r.Bad) RelayArea(m, m.Id, area, data);
          break;
        }
        case LanFrame.All:
        {
          if (!m.Welcomed) return;
          byte[] data = r.Blob();
          // Broadcast notices over 1024 bytes are silently dropped.
          if (!r.Bad && data.Length <= 1024) RelayAll(m, m.Id, data);
          break;
        }
        case LanFrame.Tunnel:
        {
          if (!m.Welcomed) return;
          ulong to = r.U64(); byte[] data = r.Blob();
          if (!r.Bad) RelayTunnel(m.Id, to, data);
          break;
        }
        case LanFrame.Kv:
        {
          if (!m.Welcomed) return;
          byte[] data = r.Blob();
          // KV requests over 2048 bytes are dropped before they reach the store.
          if (!r.Bad && data != null && data.Length <= 2048) HostKv(m.Id, data);
          break;
        }
        case LanFrame.Bye:
          // Drop tells the remaining members that this one left.
          Drop(m.Conn, "left the world"); break;
        default:
          break;
      }
    }

    void ClientFrame(byte type, LanReader r)
    {
      switch (type)
      {
        case LanFrame.Welcome:
        {
          // A refusal sends this client back to probing after 10 to 15 s.
          int ok = r.U8(); ulong id = r.U64(); string why = r.Str();
          if (ok == 0)
          {
            log("WORLD: the world host refused us: " + why);
            Post(LanFrame.Info, id, 0, null, "refused: " + why);
            StartProbing(10000 + rng.Next(5000));   // a refused client steps back for a while
            break;
          }
          // hostId is refreshed from the Welcome, which carries the host's id.
          welcomed = true; hostId = id;
          log("WORLD: joined the world of " + id.ToString("x16") + " at " + hostLink.Remote);
          Post(LanFrame.Info, id, 0, null, "joined");
          break;
        }
        case LanFrame.Profile:
        {
          ulong id = r.U64(); byte[] profile = r.Blob();
          if (!r.Bad) Post(LanFrame.Profile, id, 0, profile, null);
          break;
        }
        case LanFrame.Left:
        {
          ulong id = r.U64();
          // The tunnel sink also learns of the departure through PeerLeftData.
          if (!r.Bad) { Post(LanFrame.Left, id, 0, null, null); if (TunnelSink != null) TunnelSink(id, LanTunnel.PeerLeftData); }
          break;
        }
        case LanFrame.State:
        {
          ulong id = r.U64(); int area = r.U16(); byte[] state = r.Blob();
          if (!r.Bad) Post(LanFrame.State, id, area, state, null);
          break;
        }
        case LanFrame.Direct:
        {
          ulong id = r.U64(); byte[] data = r.Blob();
          if (!r.Bad) Post(LanFrame.Direct, id, 0, data, null);
          break;
        }
        case LanFrame.Area:
        {
          ulong id = r.U64(); int area = r.U16(); byte[] data = r.Blob();
          if (!r.Bad) Post(LanFrame.Area, id, area, data, null);
          break;
        }
        case LanFrame.All:
        {
          ulong id = r.U64(); byte[] data = r.Blob();
          if (!r.Bad) Post(LanFrame.All, id, 0, data, null);
          break;
        }
        case LanFrame.Tunnel:
        {
          ulong from = r.U64(); byte[] data = r.Blob();
          if (!r.Bad && TunnelSink != null) TunnelSink(from, data);
          break;
        }
        case LanFrame.Kv:
        {
          byte[] data = r.Blob();
          // KV frames carry no sender, so they are attributed to the host.
          if (!r.Bad) Post(LanFrame.Kv, hostId, 0, data, null);
          break;
        }
        case LanFrame.Bye:
          Lost(hostLink, "the host closed the world"); break;
        default:
          break;
      }
    }

    /// <summary>
    /// Non-blocking. A partly sent frame stays in OutCur at OutOff, and OutBytes falls by each sent
    /// amount. WouldBlock ends the pass and leaves the rest for the next writable Select.
    /// </summary>
    void Flush(LanConn c)
    {
      while (!c.Dead)
      {
        if (c.OutCur == null)
        {
          if (c.Out.Count == 0) break;
          c.OutCur = c.Out.Dequeue(); c.OutOff = 0;
        }
        int n;
        try { n = c.Sock.Send(c.OutCur, c.OutOff, c.OutCur.Length - c.OutOff, SocketFlags.None); }
        catch (SocketException e)
        {
          if (e.SocketErrorCode == SocketError.WouldBlock) break;
          Lost(c, e.SocketErrorCode.ToString()); return;
        }
        catch (ObjectDisposedException) { return; }
        c.OutOff += n; c.OutBytes -= n;
        if (c.OutOff >= c.OutCur.Length) c.OutCur = null;
        if (n == 0) break;
      }
      // A refused connection is closed only after its whole queue has been sent.
      if (c.CloseAfterFlush && c.OutCur == null && c.Out.Count == 0) Drop(c, null);
    }

    /// <summary>
    /// Dropping an unwelcomed member is silent. A welcomed member's departure is told to the
    /// others, the host's inbox and the tunnel sink, and the store drops the KV records it owns and
    /// broadcasts the change.
    /// </summary>
    void Drop(LanConn c, string why)
    {
      CloseConn(c);
      Member m;
      if (members.TryGetValue(c, out m))
      {
        members.Remove(c);
        if (m.Welcomed)
        {
          byte[] left = LanWriter.Frame(LanFrame.Left).U64(m.Id).FrameBytes();
          foreach (var o in members.Values) if (o.Welcomed) o.Conn.Send(left);
          Post(LanFrame.Left, m.Id, 0, null, null);
          if (TunnelSink != null && !dedicated) TunnelSink(m.Id, LanTunnel.PeerLeftData);
          if (role == Role.Host) kv.DropOwner(m.Id, KvAll);
          log("WORLD: " + c.Remote + " " + (why ?? "left") + " (" + (1 + CountWelcomed()) + " players)");
        }
      }
    }

    void Lost(LanConn c, string why)
    {
      if (c.Dead) return;
      // A host just drops the member.
      if (role == Role.Host) { Drop(c, "lost: " + why); return; }

      // The socket is always closed. Probing restarts only when this was the client's host link.
      CloseConn(c);
      if (role == Role.Client && c == hostLink)
      {
        if (!welcomed) badHosts[hostId] = Now + 120000;  // a host that never welcomed us is skipped for two minutes
        log("WORLD: lost the world host (" + why + ") - looking for a world again");
        Post(LanFrame.Info, hostId, 0, null, "lost");
        StartProbing(200 + rng.Next(700));     // the host just left: do not stampede back at once
      }
    }

    void Timers()
    {
      long now = Now;

      // Probing waits out the rejoin delay first. The host choice happens once the window closes.
      if (role == Role.Probing && now >= rejoinAt)
      {
        if (now >= nextProbe && OpenProber()) { nextProbe = now + 200; SendProbes(); }
        if (now >= probeUntil)
        {
          // A dedicated instance hosts even when other hosts were heard.
          if (seen.Count > 0 && !dedicated)
          {
            // two or more worlds: the lowest id is the host
            HostSeen pick = seen[0];
            // The ids in seen are distinct, so exactly one lowest id exists.
            foreach (var h in seen) if (h.Id < pick.Id) pick = h;
            JoinHost(pick);
          }
          else BecomeHost();
        }
      }
      else if (role == Role.Host && now >= nextHostProbe)
      {
        // Every 2 s the host sweeps expired KV records and probes, so it hears other hosts'
        // beacons and can merge.
        nextHostProbe = now + 2000;
        kv.Sweep(UtcMs, KvAll);
        if (OpenProber()) SendProbes();
      }
      else if (role == Role.Client && now >= nextClientScan)
      {
        nextClientScan = now + 4000;          // stay watching for other worlds
        if (OpenProber()) SendProbes();
      }

      foreach (var c in conns.ToArray())
      {
        if (c.Dead || c.Sock == null) continue;
        // A pending connect is given until its 5 s deadline.
        if (c.Connecting) { if (now > c.ConnectDeadline) Lost(c, "connect timed out"); continue; }
        // a connection waiting out its refusal frame is leaving, not dead: never beat it with the usual silence timer
        if (c.CloseAfterFlush) { if (now - c.Born > 3000 && now - c.LastHeard > 2000) Drop(c, null); continue; }
        // A ping carrying Now is sent once per second, and the echoed Pong gives the RTT.
        if (now - c.LastPing >= 1000) { c.LastPing = now; c.Send(LanWriter.Frame(LanFrame.Ping).I64(now).FrameBytes()); }
        // A live peer's pongs keep LastHeard fresh, so 5.5 s of silence means the link is gone. A
        // host also drops a connection that sent no Hello within 10 s.
        if (now - c.LastHeard > 5500) Lost(c, "silent for " + (now - c.LastHeard) + " ms");
        else if (role == Role.Host && !c.Joined && now - c.Born > 10000) Drop(c, "no hello");
      }
      conns.RemoveAll(c => c.Dead);
    }

    void SendProbes()
    {
      // A probe is the tag, version, Probe type and fingerprint. It goes to every target on each
      // of the eight ports, except the host's own port on loopback.
      if (prober == null) return;
      var b = new LanWriter();
      b.Bytes(new byte[] { (byte)'B', (byte)'D', (byte)'W', (byte)'D' }, 0, 4)
        .U8(LanFrame.Version).U8(LanFrame.Probe).Str(fingerprint);
      byte[] p = b.ToArray();
      foreach (var ip in targets)
        for (int i = 0; i < 8; i++)
        {
          if (role == Role.Host && i + basePort == listenPort && Equals(ip, IPAddress.Loopback)) continue;
          try { prober.SendTo(p, new IPEndPoint(ip, basePort + i)); } catch (SocketException) { }
        }
    }

    /// <summary>
    /// Targets are the limited broadcast address, loopback, one directed broadcast per up IPv4
    /// interface (only the bound one if bind is set), then extraPeers. Adapter errors leave the
    /// first two.
    /// </summary>
    List<IPAddress> ProbeTargets()
    {
      var list = new List<IPAddress>();
      list.Add(IPAddress.Broadcast);
      list.Add(IPAddress.Loopback);
      try
      {
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
          if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
          foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
          {
            if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
            if (bind != null && !ua.Address.Equals(bind)) continue;
            byte[] ip = ua.Address.GetAddressBytes(), mask = ua.IPv4Mask.GetAddressBytes();
            if (mask.Length != 4 || (mask[0] == 255 && mask[1] == 255 && mask[2] == 255 && mask[3] == 255)) continue;
            byte[] bc = new byte[4];
            for (int i = 0; i < 4; i++) bc[i] = (byte)(ip[i] | ~mask[i]);
            IPAddress baddr = new IPAddress(bc);
            if (!list.Contains(baddr)) list.Add(baddr);
          }
        }
      }
      catch (Exception e) { log("WORLD: adapter list: " + e.Message); }
      foreach (IPAddress p in extraPeers) if (!list.Contains(p)) list.Add(p);
      return list;
    }
  }
}
