using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HarbourParty.Protocol
{
    /// <summary>
    /// Puts a party on the local network without anyone having to exchange an
    /// address. One side advertises; the side that wants in listens. Either
    /// side may advertise, so long as at least one does.
    ///
    /// The announcement is a datagram so it reaches all stations on the segment
    /// at once. The reply is TCP, so the actual channel is connection-oriented
    /// and ordered.
    /// </summary>
    public sealed class LanDiscovery : IDisposable
    {
        public const int DISCOVERY_PORT = 27961;

        private const uint MAGIC = 0x4850_3031u; // "HP01"

        private static readonly TimeSpan BEACON_INTERVAL = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan ENTRY_LIFETIME = TimeSpan.FromSeconds(5);

        private readonly object m_lock = new object();
        private readonly Dictionary<string, DiscoveredParty> m_discovered = new Dictionary<string, DiscoveredParty>();

        /// <summary>
        /// Where beacons go: the address in HARBOURPARTY_BROADCAST when it is set, else the
        /// broadcast address of the local network.
        /// </summary>
        private readonly IPAddress m_broadcastAddress =
            Environment.GetEnvironmentVariable("HARBOURPARTY_BROADCAST") is string address ? IPAddress.Parse(address) : IPAddress.Broadcast;

        private UdpClient m_socket;
        private Thread m_listenThread;
        private Thread m_beaconThread;
        private volatile bool m_running;
        private volatile bool m_advertising;

        public string LocalPeerName { get; set; } = System.Environment.MachineName;
        public string LocalPeerGuid { get; set; } = System.Guid.NewGuid().ToString("N");
        public string GameVersion { get; set; } = string.Empty;
        public string ModSetFingerprint { get; set; } = string.Empty;

        /// <summary>
        /// The TCP port our session is listening on, so a listener knows where
        /// to connect.
        /// </summary>
        public int AdvertisedPort { get; set; } = ProtocolConstants.DEFAULT_PORT;

        public string FaultReason { get; private set; }

        public void Start()
        {
            if (m_running)
            {
                return;
            }

            try
            {
                m_socket = new UdpClient();
                // Lets more than one process on the same machine bind the
                // discovery port.
                m_socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // The socket is bound to the fixed discovery port on every interface, so it also
                // receives the broadcasts other installations send to that port.
                m_socket.Client.Bind(new IPEndPoint(IPAddress.Any, DISCOVERY_PORT));
                m_socket.EnableBroadcast = true;

                // Set before the threads start, because both loops exit at once if they see it
                // false.
                m_running = true;

                m_listenThread = new Thread(listenLoop)
                {
                    IsBackground = true,
                    Name = "HarbourParty discovery listen"
                };
                m_beaconThread = new Thread(beaconLoop)
                {
                    IsBackground = true,
                    Name = "HarbourParty discovery beacon"
                };

                m_listenThread.Start();
                m_beaconThread.Start();
            }
            catch (Exception e)
            {
                // Discovery is convenience. If the socket will not open — another
                // instance holding the port, a firewall refusing it — the mod must
                // still work for someone who connects by address.
                FaultReason = e.Message;
                m_running = false;
                m_socket?.Close();
            }
        }

        /// <summary>
        /// Announce while hosting; fall silent while not. Either state still
        /// listens for other parties' beacons.
        /// </summary>
        public void SetAdvertising(bool advertising)
        {
            m_advertising = advertising;
        }

        private void beaconLoop()
        {
            while (m_running)
            {
                // The beacon thread keeps running while not advertising and only skips the send,
                // so SetAdvertising takes effect within one interval without restarting anything.
                if (m_advertising)
                {
                    try
                    {
                        byte[] beacon = buildBeacon();
                        m_socket.Send(beacon, beacon.Length, new IPEndPoint(m_broadcastAddress, DISCOVERY_PORT));
                    }
                    catch (Exception e)
                    {
                        // A failed send does not stop the loop; the next beacon is tried one
                        // interval later.
                        FaultReason = e.Message;
                    }
                }

                Thread.Sleep(BEACON_INTERVAL);
            }
        }

        /// <summary>
        /// Field order here must match the read order in handleBeacon: magic, discovery version,
        /// name, game version, mod fingerprint, guid, then port.
        /// </summary>
        private byte[] buildBeacon()
        {
            WireWriter writer = new WireWriter();
            writer.WriteInt32((int)MAGIC);
            writer.WriteInt32(1); // discovery protocol version
            writer.WriteString(LocalPeerName);
            writer.WriteString(GameVersion);
            writer.WriteString(ModSetFingerprint);
            writer.WriteString(LocalPeerGuid);
            writer.WriteInt32(AdvertisedPort);
            return writer.ToArray();
        }

        private void listenLoop()
        {
            // Receive overwrites this endpoint with each datagram's sender, so its initial value
            // does not matter.
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);

            while (m_running)
            {
                try
                {
                    byte[] datagram = m_socket.Receive(ref remote);
                    handleBeacon(datagram, remote);
                }
                catch (SocketException)
                {
                    // Raised when the socket is closed from under a blocked
                    // Receive. That is the shutdown path, not an error.
                    if (!m_running)
                    {
                        return;
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception)
                {
                    // A malformed datagram is not actionable. Ignore it and keep
                    // listening.
                }
            }
        }

        private void handleBeacon(byte[] datagram, IPEndPoint from)
        {
            WireReader reader = new WireReader(datagram);

            // Reject foreign traffic before trusting anything else in the frame.
            if (reader.ReadInt32() != (int)MAGIC)
            {
                return;
            }
            // Beacons of any other discovery version are dropped silently rather than read with
            // the wrong layout.
            if (reader.ReadInt32() != 1)
            {
                return;
            }

            DiscoveredParty party = new DiscoveredParty
            {
                PeerName = reader.ReadString(),
                GameVersion = reader.ReadString(),
                ModSetFingerprint = reader.ReadString(),
                PeerGuid = reader.ReadString(),
                // The packet's own source address is the only reliable origin.
                Address = from.Address.ToString(),
                LastSeenUtc = DateTime.UtcNow
            };
            // The port is read after the object initializer so that it stays in wire order, after
            // the guid.
            party.Port = reader.ReadInt32();

            // Local beacons are dropped by guid rather than by address, so two instances on one
            // machine still see each other.
            if (party.PeerGuid == LocalPeerGuid)
            {
                // Our own announcement, heard back.
                return;
            }

            lock (m_lock)
            {
                // Keyed by guid, so a repeated beacon replaces the entry and refreshes LastSeenUtc
                // instead of adding a duplicate.
                m_discovered[party.PeerGuid] = party;
            }
        }

        /// <summary>
        /// Everything heard recently, with stale entries removed. Call when the
        /// world list is being built; there is nothing to gain from reporting a
        /// host that stopped announcing a minute ago as though it were there.
        /// </summary>
        public List<DiscoveredParty> GetDiscovered()
        {
            // An entry survives five missed one-second beacons; with a one-second interval, a host
            // is dropped after about five seconds of silence.
            DateTime cutoff = DateTime.UtcNow - ENTRY_LIFETIME;
            List<DiscoveredParty> result = new List<DiscoveredParty>();

            lock (m_lock)
            {
                // Stale keys are collected first and removed after the loop, because a Dictionary
                // cannot be modified while it is being enumerated.
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, DiscoveredParty> pair in m_discovered)
                {
                    if (pair.Value.LastSeenUtc < cutoff)
                    {
                        stale.Add(pair.Key);
                    }
                    else
                    {
                        result.Add(pair.Value);
                    }
                }
                foreach (string peerGuid in stale)
                {
                    m_discovered.Remove(peerGuid);
                }
            }

            // Stable ordering, so the list does not reshuffle every refresh as
            // datagrams arrive.
            result.Sort(delegate (DiscoveredParty a, DiscoveredParty b)
            {
                return string.CompareOrdinal(a.PeerName, b.PeerName);
            });

            return result;
        }

        public void Dispose()
        {
            // Clearing the flag before closing the socket makes the listener treat the resulting
            // SocketException as shutdown and return.
            m_running = false;
            m_advertising = false;

            try
            {
                // Closing the socket is what unblocks the listener's Receive.
                m_socket?.Close();
            }
            catch (Exception)
            {
            }
            m_socket = null;
        }
    }
}
