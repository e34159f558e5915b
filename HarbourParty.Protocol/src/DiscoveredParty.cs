using System;

namespace HarbourParty.Protocol
{
    /// <summary>
    /// One party another mod installation announced on the LAN and that we
    /// currently see. This is the only trust the mod has in a beacon: a UDP
    /// datagram can come from anyone, so an entry here means "someone with a
    /// mod that looks like mine is there", not "I can talk to them". The
    /// authoritative check happens in the TCP handshake, which discards any
    /// peer that does not actually speak the protocol.
    /// </summary>
    public sealed class DiscoveredParty
    {
        public string PeerName;
        public string GameVersion;
        public string ModSetFingerprint;
        public string PeerGuid;
        public string Address;
        public int Port;
        public DateTime LastSeenUtc;

        /// <summary>
        /// Whether this party can be joined from our game right now. Mirrors
        /// the compatibility gate applied during the handshake, so a world
        /// list can say "wrong game version" rather than silently showing a
        /// party that will refuse the connection.
        /// </summary>
        public bool IsCompatible(string gameVersion, string modSetFingerprint)
        {
            // Both values must match exactly and by ordinal string equality; a null on either side
            // matches only another null.
            return GameVersion == gameVersion && ModSetFingerprint == modSetFingerprint;
        }

        /// <summary>
        /// One world-list line: the captain and address, followed by an
        /// availability tag when the party cannot be joined.
        /// </summary>
        public string Describe(string localGameVersion, string localModSet)
        {
            // The game version is checked first, so a party differing in both game and mods is
            // tagged with its game version only.
            string suffix = IsCompatible(localGameVersion, localModSet) ? "" :
                GameVersion != localGameVersion ? "  [game " + GameVersion + "]"
                                                : "  [different mods]";

            return string.Format("{0}  {1}:{2}{3}", PeerName, Address, Port, suffix);
        }
    }
}
