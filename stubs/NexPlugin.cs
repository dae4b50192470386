// Stand-in for the game's online-services plug-in (NexPlugin), which is not here: the one
// delegate that src/NexAssets/Common.cs names.
namespace NexPlugin
{
    public delegate void AsyncResultCB(uint result);
}
