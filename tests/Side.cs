using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using PcPlatform;

// A load context with its own copy of this project and of the tests, so their statics are its own.
sealed class Fresh : AssemblyLoadContext
{
    public Assembly Load(string name) { return LoadFromAssemblyName(new AssemblyName(name)); }

    protected override Assembly Load(AssemblyName n)
    {
        return n.Name == "WorldHostApp" || n.Name == "Tests" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, n.Name + ".dll")) : null;
    }
}

// One game, calling PcPia as the game does, in an assembly load context of its own: its PcPia,
// PcLan, LanNet and PcLanConfig are its own, so several sides run in one test. The tests reach it
// through dynamic.
public sealed class Side : IDisposable
{
    const int Kind = 1;
    const ushort Port = 1;
    const ulong CommId = 0x4c414e;   // the example's, with its key
    readonly WorldNet world;
    readonly List<WorldEvent> worldEvents = new List<WorldEvent>();
    readonly List<string> events = new List<string>();
    volatile string worldNews;   // the world's last Info event: hosting, merging, joined, lost
    readonly IntPtr buf = Marshal.AllocHGlobal(1024);
    volatile bool closed;

    // A game on that game folder, up to SessionStartedUp; with a world port, on a world link too.
    public static dynamic New(string game, string name, int worldPort = 0)
    {
        Type t = new Fresh().Load("Tests").GetType("Side");
        return Activator.CreateInstance(t, game, name, worldPort);
    }

    public Side(string game, string name, int worldPort)
    {
        Harness.Env.Dir = Path.Combine(game, "Dpr_Data");
        PcLanConfig.Load();
        if (worldPort != 0)
        {
            world = new WorldNet(worldPort, null, null, "test world", (ulong)new Random().NextInt64(2, long.MaxValue), null);
            LanTunnel.World = world;
            world.Start();
        }
        PcPia.InitializeFramework(new PiaPlugin.InitializeFrameworkSettingNative { networkType = (int)PiaPlugin.NetworkType.Local });
        PcPia.RegisterLocal(new PiaPlugin.InitializeLocalSetting { localCommunicationVersion = 1 });
        PcPia.RegisterSession(new PiaPlugin.InitializeSessionSetting { browsedSessionPropertyListNum = 10 });
        int n = 0;
        var players = new[] { new PiaPlugin.PlayerInfoNative { playerName = UnmanagedMemoryManager.WriteUtf8(name, ref n), playerNameSize = n - 1 } };
        PcPia.RegisterStartupSession(2000, 200, Marshal.StringToHGlobalAnsi("example key"), 11, players, 1);
        PcPia.ChangeStateAsync(PiaPlugin.State.SessionStartedUp);
        new Thread(() => { while (!closed) Pump(); }) { IsBackground = true }.Start();
    }

    static IntPtr Utf8(string s) { int n = 0; return s == null ? IntPtr.Zero : UnmanagedMemoryManager.WriteUtf8(s, ref n); }
    static uint Value(PiaPlugin.Result r) { return (uint)r.resultValue; }

    // The game's loop, on a thread of its own.
    void Pump()
    {
        if (world != null) { world.Poll(worldEvents); foreach (var e in worldEvents) if (e.Kind == LanFrame.Info) worldNews = e.Text; worldEvents.Clear(); }
        PcPia.Dispatch();
        var list = PcPia.GetSessionEventList();
        for (int i = 0; i < list.sessionEventNum; i++)
        {
            var e = Marshal.PtrToStructure<PiaPluginSession.SessionEvent>(list.pSessionEventArray + i * Marshal.SizeOf<PiaPluginSession.SessionEvent>());
            lock (events) events.Add((e.eventType == PiaPluginSession.EventType.EventJoin ? "join " : "leave ") + e.stationIndex);
        }
        Thread.Sleep(10);
    }

    static bool Until(Func<bool> ok) { return Help.Until(ok, 15000); }

    uint Wait(PiaPlugin.AsyncProcessId id)
    {
        Until(() => PcPia.GetAsyncProcessState(id).isCompleted);
        return Value(PcPia.GetAsyncProcessState(id).result);
    }

    PiaPluginSession.CreateSessionSettingNative Setting(string password, int max, bool open)
    {
        return new PiaPluginSession.CreateSessionSettingNative
        {
            setCondMask = (open ? 0u : 16u) | (password != null ? 4096u : 0u), participantNumMax = (ushort)max,
            pSessionUserPassword = Utf8(password), localCommunicationId = CommId,
        };
    }

    // mask's filters: 2 maximum 2, 4 opened only, 8 vacant only, 16 game mode 1, 4096 no password
    PiaPluginSession.SessionSearchCriteriaNative Criteria(uint mask = 0)
    {
        return new PiaPluginSession.SessionSearchCriteriaNative
        {
            localCommunicationId = CommId, setCondMask = mask, participantNumMax = 2, isOpenedOnly = true,
            isVacantOnly = true, gameMode = 1, isExcludeUserPasswordSet = true,
        };
    }

    public uint Browsed { get { return PcPia.GetBrowsedSessionPropertyListSize(); } }
    public uint Changed { get { return Wait(PiaPlugin.AsyncProcessId.ChangeState); } }
    // This side's world link joined another side's world and has not left it since.
    public bool JoinedWorld { get { return worldNews == "joined"; } }
    public bool IsHost { get { return PcPia.IsHost(); } }
    public int State { get { return (int)PcPia.GetJoinProcessState(); } }

    public uint Create(string password, int max, bool open)
    {
        PcPia.CreateSession(Setting(password, max, open));
        return Wait(PiaPlugin.AsyncProcessId.CreateSession);
    }

    // The first session found, as "current/max open|closed", or null.
    public string Browse() { return Browse(0); }
    public string Browse(uint mask)
    {
        PcPia.BrowseSession(Criteria(mask));
        Wait(PiaPlugin.AsyncProcessId.BrowseSession);
        if (PcPia.GetBrowsedSessionPropertyListSize() == 0) return null;
        var p = PcPia.GetBrowsedSessionProperty(0);
        return p.currentParticipantNum + "/" + p.participantNumMax + (p.isOpened ? " open" : " closed");
    }

    public uint Join(string password)
    {
        PcPia.JoinSession(new PiaPluginSession.JoinSessionSettingNative { pSessionUserPassword = Utf8(password) });
        return Wait(PiaPlugin.AsyncProcessId.JoinSession);
    }

    public uint JoinRandom()
    {
        PcPia.RegisterJoinRandom(Setting(null, 4, true), new[] { Criteria() });
        PcPia.ChangeStateAsync(PiaPlugin.State.SessionJoined);
        return Wait(PiaPlugin.AsyncProcessId.ChangeState);
    }

    // A browse, then a join-random, that FinalizeNetwork cuts short: how each ended, then what a
    // change to SessionStartedUp returns.
    public string CutShort()
    {
        PcPia.BrowseSession(Criteria());
        string browse = Finalized(PiaPlugin.AsyncProcessId.BrowseSession);
        PcPia.RegisterJoinRandom(Setting(null, 4, true), new[] { Criteria() });
        PcPia.ChangeStateAsync(PiaPlugin.State.SessionJoined);
        return browse + "; " + Finalized(PiaPlugin.AsyncProcessId.ChangeState);
    }

    string Finalized(PiaPlugin.AsyncProcessId id)
    {
        PcPia.FinalizeNetwork();
        return Wait(id) + ", then " + Value(PcPia.ChangeStateAsync(PiaPlugin.State.SessionStartedUp));
    }

    public uint Send(string text)
    {
        byte[] b = Encoding.UTF8.GetBytes(text);
        Marshal.Copy(b, 0, buf, b.Length);
        return Value(PcPia.TransportSend(Kind, Port, 0, buf, (uint)b.Length));
    }

    public string Receive()
    {
        ulong src; uint size = 0;
        return Until(() => Value(PcPia.TransportReceive(Kind, Port, out src, buf, out size, 1024)) == 0) ? Marshal.PtrToStringUTF8(buf, (int)size) : null;
    }

    // Whether this session event ("join 1", "leave 1") has come.
    public bool Saw(string e) { return Until(() => { lock (events) return events.Contains(e); }); }

    // The session as the game reads it: its status, the stations' names and the station queries.
    public string Info()
    {
        var st = new PiaPluginSession.SessionStatusNative();
        PcPia.GetSessionStatus(ref st);
        var names = new StringBuilder();
        int size = Marshal.SizeOf<PiaPluginSession.StationInfoNative>();
        for (int i = 0; i < st.stationNum; i++)
        {
            var p = Marshal.PtrToStructure<PiaPlugin.PlayerInfoNative>(Marshal.PtrToStructure<PiaPluginSession.StationInfoNative>(st.pStationInfoList + i * size).pStationInfoArray);
            names.Append(' ').Append(Marshal.PtrToStringUTF8(p.playerName, p.playerNameSize));
        }
        IntPtr ids; int n;
        PcPia.GetConstantIdList(out ids, out n);
        return st.stationNum + " stations," + names + ", " + n + " ids, me " + PcPia.InlThisStationIndex() + " of host " + PcPia.InlHostStationIndex()
            + ", host " + PcPia.IsHost() + ", open " + PcPia.GetSessionOpenStatus() + (st.hostConstantId == (ulong)Marshal.ReadInt64(ids) ? "" : ", host id?");
    }

    public int Rtt { get { return PcPia.GetRtt(PcPia.InlConstantId(PcPia.InlThisStationIndex() == 0 ? 1u : 0u)); } }
    public uint ReadyReceive { get { return Value(PcPia.ReliableReadyReceive(Port)); } }

    public uint Open(bool open) { return Value(PcPia.OpenSession(open)); }
    public uint Update(int max) { return Value(PcPia.UpdateSession(new PiaPluginSession.UpdateSessionSettingNative { setCondMask = 8, participantNumMax = (ushort)max }, false)); }
    public uint Kick(int index) { return Value(PcPia.KickoutStation(PcPia.InlConstantId((uint)index))); }

    // The dispatch error once there is one, 0 if none comes.
    public uint DispatchError()
    {
        Until(() => Value(PcPia.CheckDispatchError()) != 0);
        return Value(PcPia.CheckDispatchError());
    }

    public uint HandleError() { return Value(PcPia.HandleErrorAsync(PcPia.CheckDispatchError())); }

    // Joins dial this port instead of the one browsed.
    public void Redirect(int port) { LanNet.TestConnectTo = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port); }

    // Falls silent, as a host whose machine went away.
    public void Vanish() { LanNet.Blackhole = true; }

    public void Dispose()
    {
        closed = true;
        PcPia.ChangeStateAsync(PiaPlugin.State.NetworkStartedUp);
        PcPia.FinalizeAll();
        if (world != null) world.Stop();
    }
}
