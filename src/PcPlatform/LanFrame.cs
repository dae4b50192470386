namespace PcPlatform
{
    // The world protocol's byte constants (WorldNet).
    internal static class LanFrame
    {
        // Frame types on a world connection.
        public const byte Hello = 1, Welcome = 2, Profile = 3, Left = 4, State = 5, Direct = 6, Area = 7, All = 8,
            Tunnel = 9, Kv = 10, Bye = 11, Ping = 12, Pong = 13;
        // An event kind for the game only: hosting, joined, merging, lost, refused.
        public const byte Info = 14;
        // UDP datagram types.
        public const byte Probe = 1, Beacon = 2;
        public const byte Version = 7;
    }

    // What WorldNet hands to the game: Kind is a LanFrame type, Id the member it is about.
    internal sealed class WorldEvent
    {
        public byte Kind;
        public ulong Id;
        public int Area;
        public byte[] Data;
        public string Text;
    }
}
