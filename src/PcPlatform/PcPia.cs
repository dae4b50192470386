/*
 * Emulates PIA's framework, session, transport and station-query calls over the PcLan link, and
 * answers as stand-alone PIA whenever no LAN is active. Most entry points take PcLan.Gate, then
 * check one of the gates initialized, Lan, SessionReady or Objects, so all state is shared with
 * the session thread through that one lock. One asynchronous process is tracked at a time: Begin
 * opens the slot (asyncId, asyncDone, asyncResult), End closes it, and CompleteAsync closes it
 * when the session thread reports a finished browse, create or join. The join state goes up
 * through ChangeStateAsync, creates and joins, and comes down through Descend, which may also
 * leave the LAN session. Native buffers handed to the game for events, stations, names and
 * constant ids are owned here, replaced by the next call of the same kind and freed in
 * FinalizeAll.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PcPlatform
{
    // PIA emulation over the LAN link. Without a LAN it answers as PIA does stand-alone.
    public static class PcPia
    {
        /// <summary>
        /// Raw result values. They are turned into Results only through Make, which reads the
        /// viewer and handling types from bits of the number itself.
        /// </summary>
        public const uint ResultSuccess = 0;
        public const uint ResultAlreadyInitialized = 68610;
        public const uint ResultInvalidArgument = 68615;
        public const uint ResultInvalidState = 68616;
        public const uint ResultNotInitialized = 68620;
        public const uint ResultNetworkConnectionIsLost = 50182;
        public const uint ResultWifiOff = 50208;

        // --- framework ---------------------------------------------------------

        static bool initialized;

        /// <summary>
        /// Set by InitializeFramework. It decides whether PcLan is started and which failure
        /// NetworkStartupFailure reports.
        /// </summary>
        static PiaPlugin.NetworkType networkType;

        /// <summary>
        /// Bits 10 to 12 become the viewer type and bits 13 to 17 the handling type; the second
        /// field is always 0. Example: 9216 gives (9216 &gt;&gt; 10) &amp; 7 = 1 for the viewer and
        /// (9216 &gt;&gt; 13) &amp; 31 = 1 for the handling type.
        /// </summary>
        public static PiaPlugin.Result Make(uint value)
        {
            return new PiaPlugin.Result((PiaPlugin.ResultValue)value, 0u, (PiaPlugin.ViewerType)((value >> 10) & 7), (PiaPlugin.HandlingType)((value >> 13) & 31));
        }

        /// <summary>
        /// These properties build a new Result on each read, so no shared instance is ever
        /// modified.
        /// </summary>
        public static PiaPlugin.Result Success
        {
            get { return Make(ResultSuccess); }
        }
        public static PiaPlugin.Result InvalidState
        {
            get { return Make(ResultInvalidState); }
        }
        public static PiaPlugin.Result InvalidArgument
        {
            get { return Make(ResultInvalidArgument); }
        }

        // Whether the framework is up, read from the session thread too.
        public static bool Initialized
        {
            // Takes the lock so that a read from the session thread sees the value written under
            // the same lock.
            get { lock (PcLan.Gate) return initialized; }
        }

        // True only when there is a LAN to talk over; everything else is the stand-alone behaviour.
        static bool Lan
        {
            // Takes no lock itself, so it is only read inside sections that already hold
            // PcLan.Gate.
            get { return initialized && PcLan.Active; }
        }
        /// <summary>
        /// A second call while initialized tears everything down (link, async slot, native buffers)
        /// and returns AlreadyInitialized. Afterwards initialized is false, so the next call starts
        /// fresh.
        /// </summary>
        public static PiaPlugin.Result InitializeFramework(PiaPlugin.InitializeFrameworkSettingNative setting)
        {
            lock (PcLan.Gate)
            {
                if (initialized)
                {
                    FinalizeAllCore();
                    return Make(ResultAlreadyInitialized);
                }
                initialized = true;
                networkType = (PiaPlugin.NetworkType)setting.networkType;

                // The async slot is reset to done with nothing pending, so the !asyncDone guards
                // do not refuse the first request.
                joinState = PiaPlugin.State.NotInitialized;
                asyncId = PiaPlugin.AsyncProcessId.Nothing;
                asyncResult = 0;
                asyncDone = true;
                joinRandomRegistered = false;
                joinRandomStep = 0;

                // The Internet type skips starting the link. Any other type starts it, which is
                // what can make Lan true.
                if (networkType != PiaPlugin.NetworkType.Internet)
                    PcLan.Start();

                PcConfig.Log("Pia: InitializeFramework (network type " + networkType + ")");
                return Success;
            }
        }
        /// <summary>
        /// Public wrapper that takes the lock. InitializeFramework, which already holds the lock,
        /// calls the core directly.
        /// </summary>
        public static void FinalizeAll()
        {
            lock (PcLan.Gate)
                FinalizeAllCore();
        }
        /// <summary>
        /// Stops the link first, then clears the same fields InitializeFramework sets, then frees
        /// all native buffers. Any pointer the game received earlier points at freed memory after
        /// this.
        /// </summary>
        static void FinalizeAllCore()
        {
            PcLan.Stop();
            initialized = false;
            joinState = PiaPlugin.State.NotInitialized;
            asyncId = PiaPlugin.AsyncProcessId.Nothing;
            asyncResult = 0;
            asyncDone = true;
            joinRandomRegistered = false;
            joinRandomStep = 0;
            FreeNative();
        }
        /// <summary>
        /// Only drops the join state to NotInitialized. The framework stays initialized and the
        /// link is not stopped.
        /// </summary>
        public static void FinalizeNetwork()
        {
            lock (PcLan.Gate)
            {
                if (initialized)
                    Descend(PiaPlugin.State.NotInitialized, "network finalized");
            }
        }

        // --- registration ------------------------------------------------------

        public static PiaPlugin.Result Register(object setting)
        {
            // A null setting is InvalidArgument even before initialization is checked. Otherwise
            // the result says only whether the framework is up.
            lock (PcLan.Gate)
            {
                if (setting == null)
                    return InvalidArgument;
                return initialized ? Success : InvalidState;
            }
        }
        public static PiaPlugin.Result RegisterLocal(PiaPlugin.InitializeLocalSetting setting)
        {
            lock (PcLan.Gate)
            {
                // The communication version reaches the link only when there is a LAN. The result
                // still comes from Register, so a null setting reads as InvalidArgument.
                if (setting != null && Lan)
                    PcLan.SetLocal(setting.localCommunicationVersion);
                return Register(setting);
            }
        }
        public static PiaPlugin.Result RegisterSession(PiaPlugin.InitializeSessionSetting setting)
        {
            lock (PcLan.Gate)
            {
                // The browsed-list size is passed to the link only with a LAN; the result follows
                // Register as above.
                if (setting != null && Lan)
                    PcLan.SetSessionList(setting.browsedSessionPropertyListNum);
                return Register(setting);
            }
        }
        // Hands the session timeouts, the key and the first player's name to the LAN link.
        public static void RegisterStartupSession(uint silenceTimeMax, uint keepAliveSendingInterval, IntPtr key, int keySize, PiaPlugin.PlayerInfoNative[] players, int playerNum)
        {
            lock (PcLan.Gate)
            {
                if (!Lan)
                    return;
                // A negative size yields an empty key, and the bytes are copied only when the
                // pointer is set and the size is positive.
                var k = new byte[Math.Max(0, keySize)];
                if (key != IntPtr.Zero && k.Length > 0)
                    Marshal.Copy(key, k, 0, k.Length);
                // Without players the link gets an empty name and language 1. Otherwise only the
                // first player is used, and its name is read as at most 1024 UTF-8 bytes.
                string name = "";
                byte lang = 1;
                if (players != null && playerNum > 0 && players.Length > 0)
                {
                    name = Utf8Z(players[0].playerName);
                    lang = players[0].nameStringLanguage;
                }
                PcLan.SetStartup(silenceTimeMax, keepAliveSendingInterval, k, name, lang);
            }
        }
        // The state PIA reports, the async process in flight and the join-random registration.
        static PiaPlugin.State joinState = PiaPlugin.State.NotInitialized;
        /// <summary>
        /// asyncDone true means the slot is free for a new request. asyncResult means something
        /// only once asyncDone is true.
        /// </summary>
        static PiaPlugin.AsyncProcessId asyncId = PiaPlugin.AsyncProcessId.Nothing;
        static uint asyncResult;
        static bool asyncDone = true;
        static bool joinRandomRegistered;

        /// <summary>
        /// Cached lookup of AsyncState's result property, which MakeAsyncState uses to write it.
        /// </summary>
        static readonly System.Reflection.PropertyInfo asyncStateResult = typeof(PiaPlugin.AsyncState).GetProperty("result");

        /// <summary>
        /// Filled by RegisterJoinRandom only when a LAN exists, so both may be null. JoinRandomNext
        /// and ChangeStateAsync each substitute defaults for null.
        /// </summary>
        static PcLan.CreateArgs joinRandomCreate;
        static PcLan.BrowseFilter joinRandomFilter;

        // 1 browsing, 2 joining or creating, 0 idle.
        static int joinRandomStep;

        /// <summary>
        /// Both arguments must be non-null, but criteria may be empty. The registration flag is set
        /// even stand-alone, which is what lets ChangeStateAsync accept SessionJoined there.
        /// </summary>
        public static PiaPlugin.Result RegisterJoinRandom(PiaPluginSession.CreateSessionSettingNative setting, PiaPluginSession.SessionSearchCriteriaNative[] criteria)
        {
            lock (PcLan.Gate)
            {
                if (setting == null || criteria == null)
                    return InvalidArgument;
                if (!initialized)
                    return InvalidState;
                joinRandomRegistered = true;
                if (Lan)
                {
                    joinRandomCreate = CreateArgsOf(setting);
                    // Only the first criteria is used for the filter.
                    joinRandomFilter = criteria.Length > 0 ? FilterOf(criteria[0]) : new PcLan.BrowseFilter();
                }
                return Success;
            }
        }
        /// <summary>
        /// Only reports whether the framework is up; no registration is cleared.
        /// </summary>
        public static PiaPlugin.Result Unregister()
        {
            lock (PcLan.Gate)
                return initialized ? Success : InvalidState;
        }
        /// <summary>
        /// Clears only the flag. The stored create arguments and filter stay until the next
        /// RegisterJoinRandom.
        /// </summary>
        public static PiaPlugin.Result UnregisterJoinRandom()
        {
            lock (PcLan.Gate)
            {
                if (!initialized)
                    return InvalidState;
                joinRandomRegistered = false;
                return Success;
            }
        }

        /// <summary>
        /// Opens the slot: a new id, not done, result cleared until End writes one.
        /// </summary>
        static void Begin(PiaPlugin.AsyncProcessId id)
        {
            asyncId = id;
            asyncDone = false;
            asyncResult = 0;
        }
        /// <summary>
        /// Closes the slot. GetAsyncProcessState reports asyncResult only after this.
        /// </summary>
        static void End(uint result)
        {
            asyncDone = true;
            asyncResult = result;
        }

        // For requests that complete straight away: the result is there when the call returns.
        static PiaPlugin.Result Immediate(PiaPlugin.AsyncProcessId id, uint result)
        {
            // The caller still polls GetAsyncProcessState, which sees this id already completed
            // with the given result.
            Begin(id);
            End(result);
            return Success;
        }
        // The session thread has finished PIA's call.
        internal static void CompleteAsync(PiaPlugin.AsyncProcessId id, uint result)
        {
            // While a join-random runs, the slot holds ChangeState. Browse and join completions
            // are therefore routed to JoinRandomNext instead of being matched by id.
            if (joinRandomStep != 0 && asyncId == PiaPlugin.AsyncProcessId.ChangeState)
            {
                JoinRandomNext(id, result);
                return;
            }
            // Completions that arrive after the slot closed, or for another id, are dropped.
            if (asyncDone || asyncId != id)
                return;
            // Only a successful create or join raises the join state. A browse completion just
            // closes the slot with its result.
            if (result == ResultSuccess && (id == PiaPlugin.AsyncProcessId.CreateSession || id == PiaPlugin.AsyncProcessId.JoinSession))
                joinState = PiaPlugin.State.SessionJoined;
            End(result);
        }

        /// <summary>
        /// Comparisons between states rely on the State enum's order.
        /// </summary>
        public static PiaPlugin.Result ChangeStateAsync(PiaPlugin.State state)
        {
            lock (PcLan.Gate)
            {
                if (!initialized)
                    return InvalidState;
                // Reaching SessionJoined is a join-random, which has to be registered first.
                if (state == PiaPlugin.State.SessionJoined && !joinRandomRegistered)
                    return InvalidArgument;
                // Stand-alone: the call completes where it is made.
                if (!Lan)
                {
                    // Stand-alone, a move down or to the same state succeeds and an upward move
                    // fails with NetworkStartupFailure. The call itself still returns Success and
                    // the failure is read from the slot. Example: from NotInitialized, asking for
                    // NetworkStartedUp with a Local network type leaves WifiOff as the async
                    // result.
                    asyncId = PiaPlugin.AsyncProcessId.ChangeState;
                    asyncDone = true;
                    if (state <= joinState)
                    {
                        joinState = state;
                        asyncResult = ResultSuccess;
                    }
                    else
                        asyncResult = NetworkStartupFailure();
                    return Success;
                }
                // With a LAN, a new request is refused while another process is still in flight.
                if (!asyncDone)
                    return InvalidState;

                // Going lower completes at once.
                if (state <= joinState)
                {
                    Descend(state, "state " + state);
                    return Immediate(PiaPlugin.AsyncProcessId.ChangeState, ResultSuccess);
                }
                // LAN switched off in the configuration reads as Wi-Fi off.
                if (!PcLanConfig.Enabled)
                    return Immediate(PiaPlugin.AsyncProcessId.ChangeState, ResultWifiOff);
                // Join-random: the state is first set to SessionStartedUp and the slot opened as
                // ChangeState with step 1. JoinRandomNext then drives the rest from completions.
                // If the browse cannot start, the slot ends as a lost connection and the state
                // stays at SessionStartedUp.
                if (state == PiaPlugin.State.SessionJoined)
                {
                    joinState = PiaPlugin.State.SessionStartedUp;
                    Begin(PiaPlugin.AsyncProcessId.ChangeState);
                    joinRandomStep = 1;
                    if (!PcLan.StartBrowse(joinRandomFilter ?? new PcLan.BrowseFilter()))
                    {
                        joinRandomStep = 0;
                        End(ResultNetworkConnectionIsLost);
                    }
                    return Success;
                }
                // Any other upward move succeeds at once with no work on the link.
                joinState = state;
                return Immediate(PiaPlugin.AsyncProcessId.ChangeState, ResultSuccess);
            }
        }

        // One browse, then one join or create.
        static void JoinRandomNext(PiaPlugin.AsyncProcessId id, uint result)
        {
            // On the browse completion at step 1, the first browsed session that is opened, below
            // its maximum and without a user password is joined with the stored wireless key. That
            // join's completion comes back later as JoinSession at step 2. The browse's own result
            // value is not looked at.
            if (joinRandomStep == 1 && id == PiaPlugin.AsyncProcessId.BrowseSession)
            {
                joinRandomStep = 2;
                for (uint i = 0; i < PcLan.BrowsedCount; i++)
                {
                    var s = PcLan.BrowsedProperty(i);
                    if (s.isOpened && s.currentParticipantNum < s.participantNumMax && !s.isRestrictedByUserPassword)
                    {
                        PcLan.Join(i, null, joinRandomCreate != null ? joinRandomCreate.WKey : null);
                        return;
                    }
                }
                // When nothing fits, a session is created from the stored arguments, or from
                // defaults with a maximum of 8. Create answers at once, so a nonzero code ends the
                // slot with that code and zero ends it joined.
                var m = joinRandomCreate;
                if (m == null)
                {
                    m = new PcLan.CreateArgs();
                    m.Max = 8;
                }
                uint e = PcLan.Create(m);
                if (e != 0)
                {
                    joinRandomStep = 0;
                    End(e);
                    return;
                }
                joinRandomStep = 0;
                joinState = PiaPlugin.State.SessionJoined;
                End(ResultSuccess);
                return;
            }
            // On the join completion at step 2, the state becomes SessionJoined only on success,
            // and the result closes the slot either way. Any other id or step leaves the slot
            // open.
            if (joinRandomStep == 2 && id == PiaPlugin.AsyncProcessId.JoinSession)
            {
                joinRandomStep = 0;
                if (result == 0)
                    joinState = PiaPlugin.State.SessionJoined;
                End(result);
            }
        }

        static void Descend(PiaPlugin.State state, string why)
        {
            // The session is left only when dropping from at least NetworkStartedUp to below
            // SessionStartedUp; smaller drops keep it. Clearing the step makes later browse or
            // join completions fall through to the normal id check, where they are dropped.
            if (Lan)
            {
                // Dropping below a started session leaves it.
                if (state < PiaPlugin.State.SessionStartedUp && joinState >= PiaPlugin.State.NetworkStartedUp)
                    PcLan.LeaveSession(why);
                // The search stops with whatever wanted it. A browse, join or join-random in
                // flight, whose completion the leave drops, ends as a lost connection.
                if (!asyncDone)
                    End(ResultNetworkConnectionIsLost);
                joinRandomStep = 0;
            }
            // Descend never raises the join state, only caps it at the requested one.
            if (joinState > state)
                joinState = state;
        }

        static uint NetworkStartupFailure()
        {
            // Local play fails as Wi-Fi off; anything else as a lost connection.
            if (networkType != PiaPlugin.NetworkType.Local)
                return ResultNetworkConnectionIsLost;
            return ResultWifiOff;
        }

        /// <summary>
        /// Example: an error whose handling type is LogoutWithLeave maps to NetworkStartedUp. From
        /// SessionJoined this descends to it and may leave the LAN session.
        /// </summary>
        public static PiaPlugin.Result HandleErrorAsync(PiaPlugin.Result result)
        {
            lock (PcLan.Gate)
            {
                if (!initialized)
                    return InvalidState;
                // Fall back to the state the error's handling type allows.
                PiaPlugin.State downTo = ConvertHandlingTypeToStateCore(result.handlingType);
                if (joinState > downTo)
                    Descend(downTo, "error " + result.resultValue);
                if (Lan)
                    // The pending dispatch error has now been handled.
                    PcLan.ClearDispatchError();
                // The slot now reports HandleError as completed with success, replacing whatever
                // process id it held before.
                Begin(PiaPlugin.AsyncProcessId.HandleError);
                End(ResultSuccess);
                return Success;
            }
        }

        public static PiaPlugin.State ConvertHandlingTypeToState(PiaPlugin.HandlingType handlingType)
        {
            lock (PcLan.Gate)
                return ConvertHandlingTypeToStateCore(handlingType);
        }
        /// <summary>
        /// ReconnectRequest and DisconnectRequest map to SessionInitialized, and LogoutWithLeave
        /// maps to NetworkStartedUp. Every other handling type, and any call while uninitialized,
        /// maps to NotInitialized.
        /// </summary>
        static PiaPlugin.State ConvertHandlingTypeToStateCore(PiaPlugin.HandlingType handlingType)
        {
            if (!initialized)
                return PiaPlugin.State.NotInitialized;
            switch (handlingType)
            {
                case PiaPlugin.HandlingType.ReconnectRequest:
                case PiaPlugin.HandlingType.DisconnectRequest:
                    return PiaPlugin.State.SessionInitialized;
                case PiaPlugin.HandlingType.LogoutWithLeave:
                    return PiaPlugin.State.NetworkStartedUp;
                default:
                    return PiaPlugin.State.NotInitialized;
            }
        }

        /// <summary>
        /// Once finalized, this reports NotInitialized whatever joinState holds.
        /// </summary>
        public static PiaPlugin.State GetJoinProcessState()
        {
            lock (PcLan.Gate)
                return initialized ? joinState : PiaPlugin.State.NotInitialized;
        }

        public static PiaPlugin.AsyncProcessId GetAsyncProcessId()
        {
            lock (PcLan.Gate)
                return initialized ? asyncId : PiaPlugin.AsyncProcessId.Nothing;
        }

        /// <summary>
        /// Only the id currently in the slot can be queried; any other id gets InvalidArgument with
        /// isCompleted false. While pending, the result reads as success and only completion shows
        /// the real code.
        /// </summary>
        public static PiaPlugin.AsyncState GetAsyncProcessState(PiaPlugin.AsyncProcessId id)
        {
            lock (PcLan.Gate)
            {
                if (!initialized)
                    return MakeAsyncState(false, ResultInvalidState);
                if (asyncId != id)
                    return MakeAsyncState(false, ResultInvalidArgument);
                return MakeAsyncState(asyncDone, asyncDone ? asyncResult : ResultSuccess);
            }
        }
        public static void Dispatch()
        {
            lock (PcLan.Gate)
            {
                // Only the LAN link has anything to dispatch.
                if (Lan)
                    PcLan.Dispatch();
            }
        }
        /// <summary>
        /// Peeks without clearing, so the same error keeps being reported until HandleErrorAsync
        /// clears it.
        /// </summary>
        public static PiaPlugin.Result CheckDispatchError()
        {
            lock (PcLan.Gate)
            {
                if (Lan && PcLan.PeekDispatchError() != 0)
                    return Make(PcLan.PeekDispatchError());
                return Success;
            }
        }
        static PiaPlugin.AsyncState MakeAsyncState(bool completed, uint value)
        {
            // AsyncState's result has no public setter, so it is written through reflection on a boxed copy.
            object boxed = new PiaPlugin.AsyncState { isCompleted = completed };
            asyncStateResult.SetValue(boxed, Make(value), null);
            return (PiaPlugin.AsyncState)boxed;
        }

        // Stand-alone there is never a session.
        public static PiaPlugin.Result NoSession()
        {
            return InvalidState;
        }

        // Transport diagnostics are not available.
        public static PiaPlugin.Result UpdateTransportAnalyzer()
        {
            lock (PcLan.Gate)
                return initialized ? Make(ResultNotInitialized) : InvalidState;
        }

        // Some PIA native structs have internal members, so they are filled and read with reflection.
        static void Set(object boxed, string property, object value)
        {
            boxed.GetType().GetProperty(property, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .SetValue(boxed, value, null);
        }
        static object Get(object boxed, string field)
        {
            return boxed.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .GetValue(boxed);
        }

        /// <summary>
        /// Releases every native buffer this class has handed out and zeroes each pointer, so the
        /// next allocation starts clean.
        /// </summary>
        static void FreeNative()
        {
            UnmanagedMemoryManager.Free(eventBuffer);
            eventBuffer = IntPtr.Zero;
            FreeStations();
            UnmanagedMemoryManager.Free(constantIdBuffer);
            constantIdBuffer = IntPtr.Zero;
        }
        /// <summary>
        /// Runs at the start of each GetSessionStatus. A status the game received is therefore
        /// valid only until the next status call.
        /// </summary>
        static void FreeStations()
        {
            UnmanagedMemoryManager.Free(stationBuffer);
            stationBuffer = IntPtr.Zero;
            UnmanagedMemoryManager.Free(playerBuffer);
            playerBuffer = IntPtr.Zero;
            foreach (var p in playerNames)
                UnmanagedMemoryManager.Free(p);
            playerNames.Clear();
        }

        /// <summary>
        /// A null pointer gives an empty string. Reading stops at the first zero byte or after 1024
        /// bytes, whichever comes first.
        /// </summary>
        static string Utf8Z(IntPtr p)
        {
            if (p == IntPtr.Zero)
                return "";
            var bytes = new List<byte>();
            for (int i = 0; i < 1024; i++)
            {
                byte b = Marshal.ReadByte(p, i);
                if (b == 0)
                    break;
                bytes.Add(b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
        /// <summary>
        /// A null pointer, or a size of zero or less, gives an empty array, and a negative size
        /// never reaches Marshal.Copy.
        /// </summary>
        static byte[] Copy(IntPtr p, int n)
        {
            var b = new byte[Math.Max(0, n)];
            if (p != IntPtr.Zero && n > 0)
                Marshal.Copy(p, b, 0, n);
            return b;
        }

        /// <summary>
        /// Each field holds the last native allocation of its kind, and playerNames holds every
        /// name string written for the current station list.
        /// </summary>
        static readonly List<IntPtr> playerNames = new List<IntPtr>();
        static IntPtr eventBuffer;
        static IntPtr stationBuffer;
        static IntPtr playerBuffer;
        static IntPtr constantIdBuffer;

        // Copies the events the session thread has collected out to native memory for the game to
        // read and return.
        public static PiaPlugin.SessionEventListNative GetSessionEventList()
        {
            lock (PcLan.Gate)
            {
                var result = new PiaPlugin.SessionEventListNative();
                object boxed = result;
                if (!Lan)
                    return result;
                var events = PcLan.TakeEvents();
                // The previous event buffer is freed on every LAN call, even when no new events
                // arrived. The game must therefore finish reading one list before asking for the
                // next.
                UnmanagedMemoryManager.Free(eventBuffer);
                eventBuffer = IntPtr.Zero;
                // With no events, the pointer and count stay at their defaults.
                if (events.Count > 0)
                {
                    int size = 0;
                    eventBuffer = UnmanagedMemoryManager.WriteList(events, ref size);
                    Set(boxed, "pSessionEventArray", eventBuffer);
                    Set(boxed, "sessionEventNum", events.Count);
                }
                return (PiaPlugin.SessionEventListNative)boxed;
            }
        }
        /// <summary>
        /// Stand-alone gives -1; with a LAN the link's value is passed through unchanged.
        /// </summary>
        public static int GetRtt(ulong constantId)
        {
            lock (PcLan.Gate)
                return Lan ? PcLan.Rtt(constantId) : -1;
        }

        // --- session -----------------------------------------------------------

        static bool SessionReady
        {
            // Session calls need the network started; the Inl calls below use the separate Objects
            // gate.
            get { return Lan && joinState >= PiaPlugin.State.NetworkStartedUp; }
        }

        /// <summary>
        /// Only the host may open or close, and only with the slot free. A link error comes back
        /// directly as the result without touching the slot; success is recorded as an immediate
        /// OpenSession or CloseSession.
        /// </summary>
        public static PiaPlugin.Result OpenSession(bool open)
        {
            lock (PcLan.Gate)
            {
                if (!SessionReady || !PcLan.IsHost)
                    return InvalidState;
                if (!asyncDone)
                    return InvalidState;
                uint r = PcLan.SetOpen(open);
                return r != 0 ? Make(r) : Immediate(open ? PiaPlugin.AsyncProcessId.OpenSession : PiaPlugin.AsyncProcessId.CloseSession, ResultSuccess);
            }
        }
        // Changes the session and then opens it, when that is asked for.
        internal static PiaPlugin.Result UpdateSession(PiaPluginSession.UpdateSessionSettingNative s, bool andOpen)
        {
            lock (PcLan.Gate)
            {
                if (s == null)
                    return InvalidArgument;
                if (!SessionReady || !PcLan.IsHost)
                    return InvalidState;
                if (!asyncDone)
                    return InvalidState;
                // Mask bit 1 applies the minimum, bit 4 the maximum, and bit 8 is passed as the
                // last flag. Example: mask 5 applies minimum and maximum and passes false as that
                // flag.
                uint mask = s.setCondMask;
                uint r = PcLan.Update(Copy(s.pApplicationData, (int)s.applicationDataSize),
                    (mask & 1) != 0, s.participantNumMin, (mask & 4) != 0, s.participantNumMax, (mask & 8) != 0);
                // The open runs only after a successful update. A nonzero code from either step is
                // returned as the result, leaving the slot as it was.
                if (r == 0 && andOpen)
                    r = PcLan.SetOpen(true);
                return r != 0 ? Make(r) : Immediate(andOpen ? PiaPlugin.AsyncProcessId.UpdateAndOpenSession : PiaPlugin.AsyncProcessId.UpdateSession, ResultSuccess);
            }
        }

        /// <summary>
        /// No host check is made here, and the kick answers at once with no async slot.
        /// </summary>
        public static PiaPlugin.Result KickoutStation(ulong constantId)
        {
            lock (PcLan.Gate)
            {
                if (!SessionReady)
                    return InvalidState;
                uint r = PcLan.Kick(constantId);
                return r != 0 ? Make(r) : Success;
            }
        }
        internal static PiaPlugin.Result GetSessionStatus(ref PiaPluginSession.SessionStatusNative native)
        {
            lock (PcLan.Gate)
            {
                // Outside a ready session this returns the NotInitialized result and leaves native
                // untouched.
                if (!SessionReady)
                    return Make(ResultNotInitialized);
                // The buffers from the previous call are freed first.
                FreeStations();
                object b = native;
                // The list is copied once so every field below sees the same stations. Station
                // count and player count are equal because each station carries exactly one
                // player.
                var stations = new List<LanStation>(PcLan.Stations());
                Set(b, "sessionId", PcLan.SessionId);
                Set(b, "stationNum", (ushort)stations.Count);
                Set(b, "playerNum", (ushort)stations.Count);
                Set(b, "matchmakeSessionStationNum", (ushort)0);
                Set(b, "matchmakeSessionParticipantNum", (ushort)0);
                Set(b, "hostConstantId", PcLan.HostCid);
                Set(b, "localConstantId", PcLan.MyCid);
                Set(b, "jointSessionId", 0u);
                Set(b, "jointSessionHostConstantId", 0UL);
                Set(b, "status", (PiaPluginSession.Status)PcLan.Status);
                Set(b, "disconnectReason", PcLan.Status == 4 ? (PiaPluginSession.DisconnectReason)3 : PiaPluginSession.DisconnectReason.none);

                // With no stations, no buffers are allocated and pStationInfoList keeps whatever
                // value the caller passed in.
                if (stations.Count > 0)
                {
                    int statSize = Marshal.SizeOf(typeof(PiaPluginSession.StationInfoNative));
                    int playerSize = Marshal.SizeOf(typeof(PiaPlugin.PlayerInfoNative));
                    // Two parallel arrays are allocated. Player i sits at playerBuffer plus
                    // playerSize times i, and station i points at that entry. Example: with three
                    // stations the player entries lie at offsets 0, playerSize and twice
                    // playerSize.
                    stationBuffer = UnmanagedMemoryManager.Alloc(statSize * stations.Count);
                    playerBuffer = UnmanagedMemoryManager.Alloc(playerSize * stations.Count);
                    for (int i = 0; i < stations.Count; i++)
                    {
                        var s = stations[i];
                        int nlen = 0;
                        // Each name is written to its own native string and recorded in
                        // playerNames so FreeStations can release it. playerNameSize is nlen less
                        // one, never below zero.
                        IntPtr name = UnmanagedMemoryManager.WriteUtf8(s.Name, ref nlen);
                        playerNames.Add(name);
                        var p = new PiaPlugin.PlayerInfoNative
                        {
                            nameStringLanguage = s.Lang,
                            playerName = name,
                            playerNameSize = Math.Max(0, nlen - 1)
                        };
                        IntPtr dst = new IntPtr(playerBuffer.ToInt64() + playerSize * i);
                        Marshal.StructureToPtr(p, dst, false);
                        object st = new PiaPluginSession.StationInfoNative();
                        Set(st, "constantId", s.Cid);
                        Set(st, "stationIndex", s.Index);
                        Set(st, "playerNum", (ushort)1);
                        Set(st, "pStationInfoArray", dst);
                        // An RTT below zero from the link is reported as 0, and both packet loss
                        // rates are always 0.
                        Set(st, "rtt", Math.Max(0, PcLan.Rtt(s.Cid)));
                        Set(st, "unicastPacketLossRate", 0.0f);
                        Set(st, "broadcastPacketLossRate", 0.0f);
                        Marshal.StructureToPtr(st, new IntPtr(stationBuffer.ToInt64() + statSize * i), false);
                    }
                    Set(b, "pStationInfoList", stationBuffer);
                }
                // The struct was filled as a boxed copy, so it is unboxed back into the caller's
                // ref argument.
                native = (PiaPluginSession.SessionStatusNative)b;
                return Success;
            }
        }

        // Some of SessionSearchCriteriaNative's fields are internal, so they are read back by reflection.
        internal static PcLan.BrowseFilter FilterOf(PiaPluginSession.SessionSearchCriteriaNative c)
        {
            // Mask bit 2 enables the maximum, 4 and 8 the opened and vacant flags, 16 the game
            // mode, and 4096 the password exclusion. The opened, vacant and password filters need
            // both the bit and the flag. Example: mask 6 with isOpenedOnly true gives UseMax and
            // OpenedOnly, but not VacantOnly. The communication id and result size are taken
            // whatever the mask.
            uint mask = (uint)Get(c, "setCondMask");
            return new PcLan.BrowseFilter
            {
                LocalCommId = (ulong)Get(c, "localCommunicationId"),
                UseMax = (mask & 2) != 0,
                Max = c.participantNumMax,
                OpenedOnly = (mask & 4) != 0 && c.isOpenedOnly,
                VacantOnly = (mask & 8) != 0 && c.isVacantOnly,
                UseGameMode = (mask & 16) != 0,
                GameMode = c.gameMode,
                ExcludePassword = (mask & 4096) != 0 && c.isExcludeUserPasswordSet,
                ResultSize = c.resultSize,
            };
        }

        /// <summary>
        /// Minimum, maximum, game mode and application data are copied without checking the mask.
        /// </summary>
        internal static PcLan.CreateArgs CreateArgsOf(PiaPluginSession.CreateSessionSettingNative s)
        {
            // With bit 16 clear the session is always opened; with it set, isOpenSession decides.
            // The password is read only when bit 4096 is set, and the wireless key only when its
            // pointer is non-zero.
            uint mask = s.setCondMask;
            return new PcLan.CreateArgs
            {
                GameMode = s.gameMode,
                Min = s.participantNumMin,
                Max = s.participantNumMax,
                Opened = (mask & 16) == 0 || s.isOpenSession,
                AppData = Copy(s.pApplicationData, (int)s.applicationDataSize),
                Password = (mask & 4096) != 0 ? Utf8Z(s.pSessionUserPassword) : null,
                WKey = s.pWirelessCryptoKey != IntPtr.Zero ? Utf8Z(s.pWirelessCryptoKey) : null,
                LocalCommId = (ulong)Get(s, "localCommunicationId"),
            };
        }

        /// <summary>
        /// Browsing is refused while already in a session. The completion arrives through
        /// CompleteAsync as BrowseSession. If the browse cannot start, Success is still returned
        /// and the slot holds a lost connection.
        /// </summary>
        public static PiaPlugin.Result BrowseSession(PiaPluginSession.SessionSearchCriteriaNative criteria)
        {
            lock (PcLan.Gate)
            {
                if (!SessionReady || PcLan.InSession)
                    return InvalidState;
                if (!asyncDone)
                    return InvalidState;
                Begin(PiaPlugin.AsyncProcessId.BrowseSession);
                if (!PcLan.StartBrowse(FilterOf(criteria)))
                    End(ResultNetworkConnectionIsLost);
                return Success;
            }
        }
        /// <summary>
        /// Creating answers at once: the slot closes in this call, and success moves the state
        /// straight to SessionJoined.
        /// </summary>
        public static PiaPlugin.Result CreateSession(PiaPluginSession.CreateSessionSettingNative setting)
        {
            lock (PcLan.Gate)
            {
                if (setting == null)
                    return InvalidArgument;
                if (!SessionReady || PcLan.InSession)
                    return InvalidState;
                if (!asyncDone)
                    return InvalidState;
                Begin(PiaPlugin.AsyncProcessId.CreateSession);
                uint r = PcLan.Create(CreateArgsOf(setting));
                if (r != 0)
                    End(r);
                else
                {
                    joinState = PiaPlugin.State.SessionJoined;
                    End(ResultSuccess);
                }
                return Success;
            }
        }
        internal static PiaPlugin.Result JoinSession(PiaPluginSession.JoinSessionSettingNative setting)
        {
            lock (PcLan.Gate)
            {
                if (setting == null)
                    return InvalidArgument;
                if (!SessionReady || PcLan.InSession)
                    return InvalidState;
                if (!asyncDone)
                    return InvalidState;
                // The index must point into the current browsed list.
                if (setting.selectJoinSessionNum >= PcLan.BrowsedCount)
                    return InvalidArgument;
                Begin(PiaPlugin.AsyncProcessId.JoinSession);
                // A null password pointer becomes an empty string, while a null wireless key stays
                // null. The join completes later through CompleteAsync, unless the link refuses at
                // once, in which case its code closes the slot here.
                uint r = PcLan.Join(setting.selectJoinSessionNum, Utf8Z(setting.pSessionUserPassword),
                    setting.pWirelessCryptoKey != IntPtr.Zero ? Utf8Z(setting.pWirelessCryptoKey) : null);
                if (r != 0)
                    End(r);
                return Success;
            }
        }
        public static PiaPlugin.Result RequestSessionProperty()
        {
            lock (PcLan.Gate)
            {
                if (!SessionReady || !PcLan.InSession || !asyncDone)
                    return InvalidState;
                // The property is always at hand, so the request completes at once.
                return Immediate(PiaPlugin.AsyncProcessId.RequestSessionProperty, ResultSuccess);
            }
        }
        /// <summary>
        /// Outside a ready session these return a default property and a list size of 0.
        /// </summary>
        internal static PiaPluginSession.SessionPropertyNative GetSessionProperty()
        {
            lock (PcLan.Gate)
                return SessionReady ? PcLan.OwnProperty() : new PiaPluginSession.SessionPropertyNative();
        }
        public static uint GetBrowsedSessionPropertyListSize()
        {
            lock (PcLan.Gate)
                return SessionReady ? (uint)PcLan.BrowsedCount : 0;
        }
        internal static PiaPluginSession.SessionPropertyNative GetBrowsedSessionProperty(uint index)
        {
            lock (PcLan.Gate)
                return SessionReady ? PcLan.BrowsedProperty(index) : new PiaPluginSession.SessionPropertyNative();
        }
        public static PiaPlugin.Result GetConstantIdList(out IntPtr list, out int length)
        {
            lock (PcLan.Gate)
            {
                // The out values are zeroed first, so a refused call hands back a null pointer and
                // length 0.
                list = IntPtr.Zero;
                length = 0;
                if (!SessionReady || !PcLan.InSession)
                    return InvalidState;
                // The previous id buffer is freed. The returned pointer stays valid until the next
                // call or FinalizeAll.
                UnmanagedMemoryManager.Free(constantIdBuffer);
                constantIdBuffer = IntPtr.Zero;
                var ids = new List<ulong>();
                foreach (var s in PcLan.Stations())
                    ids.Add(s.Cid);
                int size = 0;
                constantIdBuffer = UnmanagedMemoryManager.WriteList(ids, ref size);
                list = constantIdBuffer;
                length = ids.Count;
                return Success;
            }
        }
        public static bool IsHost()
        {
            lock (PcLan.Gate)
                return SessionReady && PcLan.IsHost;
        }
        /// <summary>
        /// Returns 0 when not in a session, 1 when open and 2 when closed.
        /// </summary>
        public static uint GetSessionOpenStatus()
        {
            lock (PcLan.Gate)
            {
                if (!SessionReady || !PcLan.InSession)
                    return 0;
                return PcLan.IsOpen ? 1u : 2u;
            }
        }

        // The game hands over nothing but bytes; the LAN link carries them.
        public static PiaPlugin.Result TransportSend(int kind, ushort port, ulong dst, IntPtr data, uint size)
        {
            lock (PcLan.Gate)
            {
                if (!SessionReady)
                    return InvalidState;
                // The 1024-byte cap matches what SendUnreliableDataSizeMax reports.
                if (size > 1024u)
                    return InvalidArgument;
                uint r = PcLan.Send(kind, port, dst, data, size);
                // A refusal is logged through Refused, so repeats of the same refusal do not flood
                // the log.
                if (r != 0)
                    Refused("send kind " + kind + " port " + port + " to " + dst.ToString("x") + " refused: " + (PiaPlugin.ResultValue)r);
                return r != 0 ? Make(r) : Success;
            }
        }
        public static PiaPlugin.Result TransportReceive(int kind, ushort port, out ulong src, IntPtr buf, out uint size, uint bufSize)
        {
            lock (PcLan.Gate)
            {
                // The out values are zeroed before any check, so a refused call returns source 0
                // and size 0.
                src = 0;
                size = 0;
                if (!SessionReady)
                    return InvalidState;
                uint r = PcLan.Receive(kind, port, out src, buf, out size, bufSize);
                return r != 0 ? Make(r) : Success;
            }
        }
        public static PiaPlugin.Result ReliableReadySend(ushort port, ulong dst, uint size)
        {
            lock (PcLan.Gate)
            {
                if (!SessionReady)
                    return InvalidState;
                uint r = PcLan.ReadySend(dst);
                if (r != 0)
                    Refused("ReadySend port " + port + " to " + dst.ToString("x") + " refused: " + (PiaPlugin.ResultValue)r);
                return r != 0 ? Make(r) : Success;
            }
        }

        /// <summary>
        /// The first occurrence of a message is logged together with the station list. Identical
        /// repeats are counted and logged every 100th time. Example: the same message 250 times is
        /// logged at the first, 101st and 201st calls, as x100 and x200. A different message resets
        /// the count.
        /// </summary>
        static void Refused(string what)
        {
            if (what == lastRefused)
            {
                if (((++refusedRepeats) % 100) == 0)
                    PcConfig.Log("LAN: " + what + " (x" + refusedRepeats + ")");
                return;
            }
            lastRefused = what;
            refusedRepeats = 0;
            PcConfig.Log("LAN: " + what + " (" + PcLan.DescribeStations() + ")");
        }
        static string lastRefused;
        static int refusedRepeats;
        public static PiaPlugin.Result ReliableReadyReceive(ushort port)
        {
            lock (PcLan.Gate)
            {
                if (!SessionReady)
                    return InvalidState;
                // Data waiting for the given port on kind 1 gives Success; otherwise a fixed
                // result code is returned.
                return PcLan.HasData(1, port) ? Success : Make(11273);
            }
        }
        public static uint SendUnreliableDataSizeMax()
        {
            lock (PcLan.Gate)
                return SessionReady ? 1024u : 0u;
        }

        // The station objects exist once the session is initialized.

        static bool Objects
        {
            // When this is false, the int queries below return -1 and the id queries return 0 or
            // ulong.MaxValue.
            get { return Lan && joinState >= PiaPlugin.State.SessionInitialized; }
        }
        public static int InlStatus()
        {
            lock (PcLan.Gate)
                return Objects ? PcLan.Status : -1;
        }
        public static int InlSessionId()
        {
            // The session id is cast to int, so values above int.MaxValue come back negative.
            lock (PcLan.Gate)
                return Objects ? (int)PcLan.SessionId : -1;
        }
        // Some classes hold 1 where others hold true, which is why the value comes back as an int.
        public static int InlIsHost()
        {
            lock (PcLan.Gate)
                return Objects ? (PcLan.IsHost ? 1 : 0) : -1;
        }
        /// <summary>
        /// Returns -1 when there is no host id, or when the host is not among the known stations.
        /// </summary>
        public static int InlHostStationIndex()
        {
            lock (PcLan.Gate)
            {
                if (!Objects || PcLan.HostCid == 0)
                    return -1;
                var s = PcLan.Station(PcLan.HostCid);
                return s != null ? s.Index : -1;
            }
        }
        public static int InlThisStationIndex()
        {
            // The local index and id exist only while in a session, even when Objects holds.
            lock (PcLan.Gate)
                return Objects && PcLan.InSession ? PcLan.MyIndex : -1;
        }
        public static ulong InlHostConstantId()
        {
            lock (PcLan.Gate)
                return Objects ? PcLan.HostCid : 0;
        }
        public static ulong InlThisConstantId()
        {
            lock (PcLan.Gate)
                return Objects && PcLan.InSession ? PcLan.MyCid : 0;
        }
        // Index for a known constant id, -1 while the list does not exist, -2 for one PIA has no
        // station for; the caller turns both bad ones into its own sentinel ids.
        public static int InlStationIndex(ulong cid)
        {
            lock (PcLan.Gate)
            {
                if (!Objects)
                    return -1;
                var s = PcLan.Station(cid);
                return s != null ? s.Index : -2;
            }
        }
        /// <summary>
        /// Same scheme as the index lookup: ulong.MaxValue while the list does not exist,
        /// ulong.MaxValue - 1 for an index with no station.
        /// </summary>
        public static ulong InlConstantId(uint index)
        {
            lock (PcLan.Gate)
            {
                if (!Objects)
                    return ulong.MaxValue;
                var s = PcLan.StationAt((int)index);
                return s != null ? s.Cid : ulong.MaxValue - 1;
            }
        }
        /// <summary>
        /// Player and station counts are both the station count masked to 16 bits, since each
        /// station holds one player.
        /// </summary>
        public static int InlPlayerNum()
        {
            lock (PcLan.Gate)
                return Objects ? PcLan.StationCount() & 0xffff : -1;
        }
        public static int InlStationNum()
        {
            lock (PcLan.Gate)
                return Objects ? PcLan.StationCount() & 0xffff : -1;
        }
        /// <summary>
        /// Returns -1 for an unknown station or a null buffer, and 0 when filled.
        /// </summary>
        public static int InlPlayerInfo(ulong cid, byte[] name, ref byte lang, ref uint nameBytes)
        {
            lock (PcLan.Gate)
            {
                if (!Objects)
                    return -1;
                var s = PcLan.Station(cid);
                if (s == null || name == null)
                    return -1;
                // Nul-terminated UTF-8 into the name buffer; what will come back gets cut at its size.
                byte[] n = Encoding.UTF8.GetBytes(s.Name ?? "");
                // Example: the name "abc" into an 8-byte buffer copies 3 bytes, writes a zero at 3
                // and reports 4. Into a 3-byte buffer it copies "ab", writes the zero at 2 and
                // reports 3. A null name is treated as empty.
                int l = Math.Min(n.Length, name.Length - 1);
                Buffer.BlockCopy(n, 0, name, 0, l);
                name[l] = 0;
                lang = s.Lang;
                nameBytes = (uint)(l + 1);
                return 0;
            }
        }
        public static int InlConstantIdArray(ulong[] ids)
        {
            lock (PcLan.Gate)
            {
                if (!Objects || ids == null)
                    return -1;
                int i = 0;
                // Stations that do not fit are dropped. When room remains, a 0 follows the last
                // id. Example: two stations into four slots fill 0 and 1, set slot 2 to 0 and
                // leave slot 3 untouched.
                foreach (var s in PcLan.Stations())
                    if (i < ids.Length)
                        ids[i++] = s.Cid;
                if (i < ids.Length)
                    ids[i] = 0;
                return 0;
            }
        }
        public static int InlRttArray(int[] rtt, int maxStation)
        {
            lock (PcLan.Gate)
            {
                if (!Objects || rtt == null)
                    return -1;
                // Only the first min(maxStation, length) entries are reset to -1.
                for (int i = 0; i < maxStation && i < rtt.Length; i++)
                    rtt[i] = -1;
                int max = -1;
                // Each station with an RTT of at least 1 and an index inside the array is written
                // at its station index, even past maxStation. The return is the largest RTT, or -1
                // when none qualified. Example: RTTs 30 and 0 write only 30 and return 30.
                foreach (var s in PcLan.Stations())
                {
                    int r = PcLan.Rtt(s.Cid);
                    if (r < 1 || s.Index >= rtt.Length)
                        continue;
                    rtt[s.Index] = r;
                    if (max < r)
                        max = r;
                }
                return max;
            }
        }
        // 0 when the station exists in the topology; -3 when it does not.
        public static int InlTurnByConstantId(ulong cid)
        {
            lock (PcLan.Gate)
            {
                if (!Objects)
                    return -1;
                return PcLan.Station(cid) != null ? 0 : -3;
            }
        }
        /// <summary>
        /// Same codes as the constant-id version: -1 without objects, 0 for a station at that
        /// index, -3 for none.
        /// </summary>
        public static int InlTurnByIndex(uint index)
        {
            lock (PcLan.Gate)
            {
                if (!Objects)
                    return -1;
                return PcLan.StationAt((int)index) != null ? 0 : -3;
            }
        }
    }
}
