/*
 * Names five session phases: idle, listening, connecting, connected and faulted.
 */
namespace HarbourParty.Protocol
{
    public enum SessionState
    {
        Idle,
        Listening,
        Connecting,
        Connected,
        Faulted
    }
}
