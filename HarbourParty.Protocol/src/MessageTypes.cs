namespace HarbourParty.Protocol
{
    public enum MessageType : byte
    {
        Hello = 1,
        Welcome = 2,
        TradeOffer = 3,
        TradeResult = 4,
        /// <summary>
        /// Numeric values are the wire identity, not declaration order, so an existing value must
        /// never be renumbered.
        /// </summary>
        Requests = 8,
        Ping = 5,
        Pong = 6,
        Bye = 7
    }

    public static class ProtocolConstants
    {
        /// <summary>
        /// Goes in Hello, so both sides must agree on it.
        /// </summary>
        public const int PROTOCOL_VERSION = 1;

        /// <summary>The port a host listens on and joiners connect to.</summary>
        public const int DEFAULT_PORT = 27960;
    }
}
