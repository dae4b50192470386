// Stand-in for the game's networking plug-in (PiaPluginSession), which is not here: only the
// types and members that src/PcPlatform calls, written from those calls.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Holds the session enums and data shapes that PcPia and the example exchange: events read from
/// unmanaged arrays, status and station snapshots whose properties have private setters, and
/// setting and search classes carrying plain fields, with no behaviour of their own.
/// </summary>
public static class PiaPluginSession
{
    public enum EventType { EventJoin, EventLeave }
    public enum Status { }
    public enum DisconnectReason { none }

    [StructLayout(LayoutKind.Sequential)]
    public struct SessionEvent
    {
        public EventType eventType;
        public ulong constantId;
        public int stationIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct StationInfoNative
    {
        public ulong constantId { get; private set; }
        public int stationIndex { get; private set; }
        public ushort playerNum { get; private set; }
        public IntPtr pStationInfoArray { get; private set; }
        public int rtt { get; private set; }
        public float unicastPacketLossRate { get; private set; }
        public float broadcastPacketLossRate { get; private set; }
    }

    public struct SessionStatusNative
    {
        public uint sessionId { get; private set; }
        public ushort stationNum { get; private set; }
        public ushort playerNum { get; private set; }
        public ushort matchmakeSessionStationNum { get; private set; }
        public ushort matchmakeSessionParticipantNum { get; private set; }
        public ulong hostConstantId { get; private set; }
        public ulong localConstantId { get; private set; }
        public uint jointSessionId { get; private set; }
        public ulong jointSessionHostConstantId { get; private set; }
        public Status status { get; private set; }
        public DisconnectReason disconnectReason { get; private set; }
        public IntPtr pStationInfoList { get; private set; }
    }

    public struct SessionPropertyNative
    {
        public ushort gameMode;
        public uint sessionId;
        public ushort currentParticipantNum, participantNumMin, participantNumMax;
        public bool isOpened, isRestrictedByUserPassword;
        public byte[] applicationData;
        public uint applicationDataSize;
        public ulong targetConstantId;
    }

    public class SessionSearchCriteriaNative
    {
        internal uint setCondMask;
        internal ulong localCommunicationId;
        public ushort gameMode, participantNumMax;
        public bool isOpenedOnly, isVacantOnly, isExcludeUserPasswordSet;
        public uint resultSize;
    }

    public class CreateSessionSettingNative
    {
        public uint setCondMask;
        internal ulong localCommunicationId;
        public ushort gameMode, participantNumMin, participantNumMax;
        public bool isOpenSession;
        public IntPtr pApplicationData;
        public uint applicationDataSize;
        public IntPtr pSessionUserPassword, pWirelessCryptoKey;
    }

    public class UpdateSessionSettingNative
    {
        public uint setCondMask;
        public ushort participantNumMin, participantNumMax;
        public IntPtr pApplicationData;
        public uint applicationDataSize;
    }

    public class JoinSessionSettingNative
    {
        public uint selectJoinSessionNum;
        public IntPtr pSessionUserPassword, pWirelessCryptoKey;
    }
}
