// Stand-in for the game's networking plug-in (PiaPlugin), which is not here: only the types and
// members that src/PcPlatform calls, written from those calls.
using System;
using System.Runtime.InteropServices;

public static class PiaPlugin
{
    public enum ResultValue : uint { }
    public enum ViewerType { }
    // Values read off the result codes PcPia uses: bits 13 to 17 of a join refusal give 3, of a
    // lost connection 4, of a lost network 6.
    public enum HandlingType { ReconnectRequest = 3, DisconnectRequest = 4, LogoutWithLeave = 6 }
    public enum NetworkType { Local, Internet }
    // Ordered for PcPia's comparisons.
    public enum State { NotInitialized, NetworkStartedUp, SessionInitialized, SessionStartedUp, SessionJoined }
    public enum AsyncProcessId
    {
        Nothing, ChangeState, BrowseSession, CreateSession, JoinSession, OpenSession, CloseSession,
        UpdateSession, UpdateAndOpenSession, RequestSessionProperty, HandleError
    }

    public class Result
    {
        public readonly ResultValue resultValue;
        public readonly uint detail;
        public readonly ViewerType viewerType;
        public readonly HandlingType handlingType;
        public Result(ResultValue resultValue, uint detail, ViewerType viewerType, HandlingType handlingType)
        {
            this.resultValue = resultValue; this.detail = detail; this.viewerType = viewerType; this.handlingType = handlingType;
        }
    }

    public struct AsyncState
    {
        public bool isCompleted;
        public Result result { get; private set; }
    }

    public struct InitializeFrameworkSettingNative { public int networkType; }
    public class InitializeLocalSetting { public int localCommunicationVersion; }
    public class InitializeSessionSetting { public int browsedSessionPropertyListNum; }

    [StructLayout(LayoutKind.Sequential)]
    public struct PlayerInfoNative
    {
        public IntPtr playerName;
        public int playerNameSize;
        public byte nameStringLanguage;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SessionEventListNative
    {
        public IntPtr pSessionEventArray { get; private set; }
        public int sessionEventNum { get; private set; }
    }
}
