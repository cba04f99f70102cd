/*
 * Connection state to display: normal, offline or paused.
 */
namespace Jalsatro.Network
{
    public enum DisplayStatus
    {
        Normal,
        Offline,
        Paused
    }
}
