/*
 * Runs a small console player that either hosts a PcPia session or joins one, with a world link
 * running alongside. Main reads the arguments and points Harness.Env.Dir at the game folder's
 * Dpr_Data before loading the LAN settings. It then starts a WorldNet under a random id, with a
 * profile holding the player name, and raises PcPia to SessionStartedUp. Host and Join then take
 * over. Host creates a session for up to four and answers every packet it receives, while Join
 * browses, joins the first session and exchanges one line per reply. Every wait goes through Pump,
 * which polls the world link, dispatches PcPia and prints new dispatch errors, so PcPia's
 * asynchronous calls only advance while the caller keeps pumping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PcPlatform;

// The game's part, in the fewest calls: the world link, then PcPia as the game calls it.
//   Game host --game <folder> [--name <name>]   hosts a session and answers every packet
//   Game join --game <folder> [--name <name>]   joins the first session found, sends each line
//                                                read from standard input and prints each reply
static class Game
{
    /// <summary>
    /// Every TransportSend and TransportReceive below passes Kind and Port, so host and joiner
    /// exchange packets only on this pair.
    /// </summary>
    const int Kind = 1;
    const ushort Port = 1;
    /// <summary>
    /// CreateSession and the browse criteria both use this id, so host and joiner are built with
    /// the same value.
    /// </summary>
    const ulong LocalCommId = 0x4c414e;
    static WorldNet world;
    /// <summary>
    /// Poll fills this one reused list, and Pump empties it at once, so the example never acts on
    /// world events.
    /// </summary>
    static readonly List<WorldEvent> worldEvents = new List<WorldEvent>();
    /// <summary>
    /// Keeps the previous pass's dispatch error, so a lasting error is printed once rather than
    /// every pass.
    /// </summary>
    static uint lastError;

    /// <summary>
    /// Returns the argument after the first occurrence of key, or def. A key given as the last
    /// argument has no value and is skipped, because the loop stops one short of the end. For
    /// example, ["host","--name","Dawn"] with "--name" gives "Dawn".
    /// </summary>
    static string Arg(string[] a, string key, string def)
    {
        for (int i = 0; i < a.Length - 1; i++) if (a[i] == key) return a[i + 1];
        return def;
    }

    static int Main(string[] args)
    {
        string mode = args.Length > 0 ? args[0] : "";
        if (mode != "host" && mode != "join") { Console.WriteLine("usage: Game host|join --game <folder> [--name <name>]"); return 2; }
        // Without --name, the player is called by its mode word, "host" or "join".
        string name = Arg(args, "--name", mode);
        // Without --game, the program's own directory is taken as the game folder. Dir is set
        // before PcLanConfig.Load, in the same order the tests use when they load a game folder.
        Harness.Env.Dir = Path.Combine(Path.GetFullPath(Arg(args, "--game", AppContext.BaseDirectory)), "Dpr_Data");
        PcLanConfig.Load();

        var peers = new List<IPAddress>();
        // Each configured peer name resolves to its first IPv4 address. Names with only other
        // address families add nothing, and Dns.GetHostAddresses throws when a name cannot be
        // resolved.
        foreach (string s in PcLanConfig.Peers)
            foreach (var a in Dns.GetHostAddresses(s)) if (a.AddressFamily == AddressFamily.InterNetwork) { peers.Add(a); break; }
        // Any id but 0 and 1, the dedicated world host's.
        ulong id = 0;
        while (id <= WorldNet.DedicatedId) id = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8), 0);
        // The tag joins "bdsp-world", the frame version and this build's fingerprint, so players
        // with different game data carry different tags. Log lines from the link go to
        // Harness.Env.Log.
        world = new WorldNet(39310, PcLanConfig.Bind, peers, "bdsp-world/" + LanFrame.Version + "/" + PcLanConfig.Fingerprint, id, s => Harness.Env.Log(s));
        // The profile is a U8 0 followed by the name, the same layout the world host tests use
        // when a joining player's name appears in the host's log.
        world.SetProfile(new LanWriter().U8(0).Str(name).ToArray());
        // The link is handed to LanTunnel before Start and before any PcPia call.
        LanTunnel.World = world;
        world.Start();

        // The network type is Local. With Internet, the session tests show a later state change
        // completing with ResultNetworkConnectionIsLost.
        PcPia.InitializeFramework(new PiaPlugin.InitializeFrameworkSettingNative { networkType = (int)PiaPlugin.NetworkType.Local });
        PcPia.RegisterLocal(new PiaPlugin.InitializeLocalSetting { localCommunicationVersion = 1 });
        PcPia.RegisterSession(new PiaPlugin.InitializeSessionSetting { browsedSessionPropertyListNum = 10 });
        int keySize = 0, nameSize = 0;
        // WriteUtf8 reports sizes through ref, and both are passed on below minus one.
        IntPtr key = UnmanagedMemoryManager.WriteUtf8("example key", ref keySize);
        IntPtr player = UnmanagedMemoryManager.WriteUtf8(name, ref nameSize);
        var players = new[] { new PiaPlugin.PlayerInfoNative { playerName = player, playerNameSize = nameSize - 1, nameStringLanguage = 1 } };
        PcPia.RegisterStartupSession(10000, 1000, key, keySize - 1, players, 1);
        // This state must be reached before Host creates or Join browses, so Main waits for it by
        // pumping.
        PcPia.ChangeStateAsync(PiaPlugin.State.SessionStartedUp);
        Wait(PiaPlugin.AsyncProcessId.ChangeState);
        return mode == "host" ? Host() : Join();
    }

    // Every pass of the game's loop.
    static void Pump()
    {
        // In each pass the world link is polled before PcPia dispatches.
        world.Poll(worldEvents);
        worldEvents.Clear();
        PcPia.Dispatch();
        // A nonzero code is printed only when it differs from the previous pass. A 0 in between
        // resets this, so the sequence 35960, 35960, 0, 35960 prints twice.
        uint e = (uint)PcPia.CheckDispatchError().resultValue;
        if (e != 0 && e != lastError) Console.WriteLine("dispatch error " + e);
        lastError = e;
        // The 10 ms sleep sets the loop's pace, so every Wait takes at least one such pass.
        Thread.Sleep(10);
    }

    /// <summary>
    /// Pumps until the asynchronous process named by id completes, then returns its result code,
    /// where 0 is success. It has no timeout.
    /// </summary>
    static uint Wait(PiaPlugin.AsyncProcessId id)
    {
        PiaPlugin.AsyncState s;
        while (!(s = PcPia.GetAsyncProcessState(id)).isCompleted) Pump();
        return (uint)s.result.resultValue;
    }

    static int Host()
    {
        PcPia.CreateSession(new PiaPluginSession.CreateSessionSettingNative { participantNumMax = 4, localCommunicationId = LocalCommId });
        // Prints the CreateSession result. The session tests wait for "hosting: 0".
        Console.WriteLine("hosting: " + Wait(PiaPlugin.AsyncProcessId.CreateSession));
        // One 1024-byte unmanaged block is reused for every receive. The same 1024 is passed as
        // its capacity.
        var buf = Marshal.AllocHGlobal(1024);
        while (true)
        {
            Pump();
            // The events are read straight from the unmanaged array, entry i lying i ×
            // SizeOf(SessionEvent) bytes in. Any type other than EventJoin is printed as "left".
            var list = PcPia.GetSessionEventList();
            for (int i = 0; i < list.sessionEventNum; i++)
            {
                var ev = Marshal.PtrToStructure<PiaPluginSession.SessionEvent>(list.pSessionEventArray + i * Marshal.SizeOf<PiaPluginSession.SessionEvent>());
                Console.WriteLine("station " + ev.stationIndex + (ev.eventType == PiaPluginSession.EventType.EventJoin ? " joined" : " left"));
            }
            ulong src; uint size;
            // Drains every waiting packet in each pass. A result of 0 means a packet was copied
            // into buf, and src is its sender, which is also where the answer goes.
            while (PcPia.TransportReceive(Kind, Port, out src, buf, out size, 1024).resultValue == 0)
            {
                // The string is read with an explicit length, so no terminator is needed. For
                // example, "hello" is answered with "reply: hello".
                byte[] reply = Encoding.UTF8.GetBytes("reply: " + Marshal.PtrToStringUTF8(buf, (int)size));
                Send(src, reply);
            }
        }
    }

    /// <summary>
    /// Copies data into its own unmanaged block just for the send.
    /// </summary>
    static void Send(ulong dst, byte[] data)
    {
        IntPtr p = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, p, data.Length);
        PcPia.TransportSend(Kind, Port, dst, p, (uint)data.Length);
        // The block is freed right after TransportSend returns, so it is only needed for the
        // length of that call.
        Marshal.FreeHGlobal(p);
    }

    static int Join()
    {
        // Sessions heard only through the world need the world link up first.
        while (!world.InWorld) Pump();
        // Only the local communication id is set in the criteria.
        var criteria = new PiaPluginSession.SessionSearchCriteriaNative { localCommunicationId = LocalCommId };
        PcPia.BrowseSession(criteria);
        Wait(PiaPlugin.AsyncProcessId.BrowseSession);
        // Exits with 1 when the browse lists nothing.
        if (PcPia.GetBrowsedSessionPropertyListSize() == 0) { Console.WriteLine("no session found"); return 1; }
        // Index 0 picks the first browsed session.
        PcPia.JoinSession(new PiaPluginSession.JoinSessionSettingNative { selectJoinSessionNum = 0 });
        uint r = Wait(PiaPlugin.AsyncProcessId.JoinSession);
        // A nonzero join result is printed and ends the run. The session tests show codes such as
        // 27729 for a wrong password.
        if (r != 0) { Console.WriteLine("join refused: " + r); return 1; }
        Console.WriteLine("joined");
        var buf = Marshal.AllocHGlobal(1024);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Each line goes to the host's constant id. An empty line sends zero bytes.
            Send(PcPia.InlHostConstantId(), Encoding.UTF8.GetBytes(line));
            // After each send, the loop pumps until some packet arrives and prints it as the
            // reply. A host that never answers keeps it waiting forever.
            ulong src; uint size;
            while (PcPia.TransportReceive(Kind, Port, out src, buf, out size, 1024).resultValue != 0) Pump();
            Console.WriteLine(Marshal.PtrToStringUTF8(buf, (int)size));
        }
        // At the end of input, the state change is only requested, not waited for. PcPia is
        // finalized before the world link stops.
        PcPia.ChangeStateAsync(PiaPlugin.State.NetworkStartedUp);
        PcPia.FinalizeAll();
        world.Stop();
        return 0;
    }
}
