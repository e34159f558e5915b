/*
 * Runs the TCP side of a party: one listener accepts guests, ConnectTo dials other hosts, and each
 * connection becomes a PeerLink with its own read thread. Incoming messages wait in each link's
 * queue until the owner calls Poll, which runs the handshake, stores partner trade lists, queues
 * trades and results, and drops links that are lost or due to close. A link counts as accepted
 * only once it has a PeerId of 0 or more, from its own Hello (host side) or from the Welcome it
 * receives (dialing side). The owner then drains trades with TryTakeTrade and answers them through
 * SendTradeResult on the link they came from. Start, Poll and the Send methods share one lock with
 * the accept and dial threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HarbourParty.Protocol
{
    /// <summary>
    /// A trade that arrived from a peer, attributed to the link it came over so
    /// the result can be sent back on that link rather than broadcast.
    /// </summary>
    public sealed class InboundTrade
    {
        public int OfferId;
        public string ProductId;
        public int Quantity;
        public string SenderName;
        public PeerLink From;
    }

    /// <summary>
    /// A captain that has completed the handshake with this session.
    /// </summary>
    public sealed class CaptainInfo
    {
        public string PeerGuid;
        public string Name;
    }

    /// <summary>
    /// Start has to be called before ConnectTo does anything, because m_running stays false until
    /// then. Poll has to be called regularly, since no message is handled anywhere else.
    /// </summary>
    public sealed class PartySession : IDisposable
    {
        /// <summary>
        /// Number of consecutive ports Start tries; from 5000 it tries 5000 through 5007.
        /// </summary>
        private const int PORT_SCAN_RANGE = 8;

        /// <summary>
        /// Guards m_peers, both inbound queues, m_partnerRequests, m_dialing and m_redialAfter,
        /// which the accept and dial threads touch as well as the caller.
        /// </summary>
        private readonly object m_lock = new object();
        private readonly List<PeerLink> m_peers = new List<PeerLink>();
        private readonly Queue<InboundTrade> m_inboundTrades = new Queue<InboundTrade>();
        private readonly Queue<InboundTradeResult> m_inboundResults = new Queue<InboundTradeResult>();
        /// <summary>
        /// Keyed by the peer's guid, or by its endpoint text when the link has no guid; dropPeer
        /// removes an entry using the same rule.
        /// </summary>
        private readonly Dictionary<string, RequestsMessage> m_partnerRequests = new Dictionary<string, RequestsMessage>();
        /// <summary>
        /// Guids that have a dial thread in progress, so a second ConnectTo for the same peer
        /// cannot start a parallel dial.
        /// </summary>
        private readonly HashSet<string> m_dialing = new HashSet<string>();
        /// <summary>
        /// Earliest time each guid may be dialed again, written after every dial attempt.
        /// </summary>
        private readonly Dictionary<string, DateTime> m_redialAfter = new Dictionary<string, DateTime>();

        private static readonly TimeSpan REDIAL_BACKOFF = TimeSpan.FromSeconds(10);

        private RequestsMessage m_ourRequests;
        private TcpListener m_listener;
        private Thread m_acceptThread;
        private volatile bool m_running;
        /// <summary>
        /// Starts at 1 while PeerLink starts at -1, so a PeerId of 0 or more always means the
        /// handshake accepted the link.
        /// </summary>
        private int m_nextPeerId = 1;

        public string LocalPeerGuid { get; set; } = System.Guid.NewGuid().ToString("N");

        public SessionState State { get; private set; } = SessionState.Idle;
        public string StatusMessage { get; private set; } = "Not connected";

        public string LocalPeerName { get; set; } = System.Environment.MachineName;
        public string GameVersion { get; set; } = string.Empty;
        public string ModSetFingerprint { get; set; } = string.Empty;

        public int BoundPort { get; private set; }

        /// <summary>
        /// Listens for guests on the first free port from preferredPort on.
        /// Any previous session is shut down first.
        /// </summary>
        public void Start(int preferredPort = ProtocolConstants.DEFAULT_PORT)
        {
            // Closes any previous listener and links first; it sets m_running to false, so the
            // flag has to be set back to true after this call, not before.
            Shutdown("session ended");
            m_running = true;

            for (int attempt = 0; attempt < PORT_SCAN_RANGE; attempt++)
            {
                int port = preferredPort + attempt;
                try
                {
                    m_listener = new TcpListener(IPAddress.Any, port);
                    m_listener.Start();
                    BoundPort = port;
                    // Set only after Start succeeds, so State and BoundPort always describe a
                    // listener that is actually open.
                    State = SessionState.Listening;
                    StatusMessage = "Looking for friends on your network...";

                    m_acceptThread = new Thread(acceptLoop)
                    {
                        IsBackground = true,
                        Name = "HarbourParty accept"
                    };
                    m_acceptThread.Start();
                    return;
                }
                catch (SocketException)
                {
                    // Port in use; try the next one in the range.
                }
            }

            // Reached only when all PORT_SCAN_RANGE attempts threw SocketException.
            State = SessionState.Faulted;
            // For example, preferredPort 5000 gives "No free port in 5000-5007".
            StatusMessage = "No free port in " + preferredPort + "-" + (preferredPort + PORT_SCAN_RANGE - 1);
        }

        /// <summary>
        /// Dials a peer and sends our Hello; our trade list follows once it
        /// welcomes us. Ignored while a dial to that peer is under way, while
        /// it is already connected, or while its redial backoff runs.
        /// </summary>
        public void ConnectTo(string host, int port, string expectedPeerGuid)
        {
            // All three checks and the m_dialing add happen under one lock, so two concurrent
            // calls for the same guid cannot both pass. HasPeer takes the same lock again, which a
            // Monitor allows on the owning thread.
            lock (m_lock)
            {
                if (!m_running || m_dialing.Contains(expectedPeerGuid))
                    return;
                if (HasPeer(expectedPeerGuid))
                    return;
                DateTime retryAfter;
                // Takes effect only while the backoff runs: a dial finished at time t blocks new
                // dials until t plus 10 seconds.
                if (m_redialAfter.TryGetValue(expectedPeerGuid, out retryAfter)
                    && DateTime.UtcNow < retryAfter)
                    return;
                m_dialing.Add(expectedPeerGuid);
            }

            // Each dial gets its own thread, so a slow or unreachable host does not block the
            // caller of ConnectTo.
            Thread t = new Thread(() => connect(host, port, expectedPeerGuid))
            {
                IsBackground = true,
                Name = "HarbourParty dial " + host + ":" + port
            };
            t.Start();
        }

        /// <summary>
        /// Opens the connection, sends Hello and adds the link before any Welcome arrives; the link
        /// stays at PeerId -1 until Poll handles the Welcome.
        /// </summary>
        private void connect(string host, int port, string expectedPeerGuid)
        {
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                client.Connect(host, port);

                PeerLink link = new PeerLink(client);
                // Setting the expected guid now lets HasPeer report the peer during the handshake,
                // so repeated ConnectTo calls are ignored. An accepting Welcome later replaces it
                // with the guid the host reports.
                link.PeerGuid = expectedPeerGuid;
                link.Send(new HelloMessage
                {
                    ProtocolVersion = ProtocolConstants.PROTOCOL_VERSION,
                    PeerName = LocalPeerName,
                    GameVersion = GameVersion,
                    ModSetFingerprint = ModSetFingerprint,
                    PeerGuid = LocalPeerGuid
                }.Serialize());

                lock (m_lock)
                {
                    m_peers.Add(link);
                }
            }
            catch (Exception e)
            {
                // Failure is reported only through StatusMessage; the backoff in finally still
                // applies.
                StatusMessage = "Could not reach " + host + ":" + port + ": " + e.Message;
                client?.Close();
            }
            finally
            {
                lock (m_lock)
                {
                    // Runs on success and on failure, clearing the dial flag and starting the
                    // backoff window.
                    m_dialing.Remove(expectedPeerGuid);
                    // Back off on every outcome, successful or not.
                    m_redialAfter[expectedPeerGuid] = DateTime.UtcNow + REDIAL_BACKOFF;
                }
            }
        }

        /// <summary>
        /// Counts every link, including ones still in the handshake and ones scheduled to close.
        /// </summary>
        public bool HasPeer(string peerGuid)
        {
            lock (m_lock)
            {
                foreach (PeerLink link in m_peers)
                {
                    if (link.PeerGuid == peerGuid)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Whether another link that is not being closed already carries this
        /// handle.
        /// </summary>
        private bool hasOtherPeerWithGuid(PeerLink exclude, string peerGuid)
        {
            // A Hello with a null or empty guid never counts as a duplicate.
            if (string.IsNullOrEmpty(peerGuid))
                return false;
            foreach (PeerLink link in m_peers)
            {
                // Skips only links whose ClosingReason is set; a link scheduled to close with a
                // null reason still counts as holding the guid.
                if (link == exclude || link.PeerGuid != peerGuid
                    || link.ClosingReason != null)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each accepted socket becomes a PeerLink with no identity, added at once; it stays at
        /// PeerId -1 until its Hello is handled in Poll.
        /// </summary>
        private void acceptLoop()
        {
            while (m_running)
            {
                try
                {
                    // Blocks until a guest connects or Shutdown stops the listener, which takes
                    // the SocketException exit below.
                    TcpClient client = m_listener.AcceptTcpClient();
                    PeerLink link = new PeerLink(client);
                    lock (m_lock)
                    {
                        m_peers.Add(link);
                    }
                    StatusMessage = "Peer connecting from " + link.RemoteEndPoint;
                }
                catch (SocketException)
                {
                    // Expected when Shutdown closes m_listener while AcceptTcpClient
                    // is blocked — not a fault.
                    return;
                }
                catch (Exception e)
                {
                    StatusMessage = "Accept failed: " + e.Message;
                    return;
                }
            }
        }

        /// <summary>
        /// Handles every peer's queued messages and drops links that are lost
        /// or due to close.
        /// </summary>
        public void Poll()
        {
            // All handlers run on the caller's thread inside this lock, so they change the queues
            // and maps without further locking.
            lock (m_lock)
            {
                // Walks backwards so that dropPeer's RemoveAt(i) does not shift the links still to
                // be visited.
                for (int i = m_peers.Count - 1; i >= 0; i--)
                {
                    PeerLink link = m_peers[i];
                    object message;
                    // Drains every message queued so far, including ones that arrived before the
                    // link faulted.
                    while ((message = link.TryDequeue()) != null)
                    {
                        handleMessage(link, message);
                    }

                    // A scheduled close waits out its delay so the last reply
                    // can reach the peer first.
                    if (link.IsClosing)
                    {
                        // A closing link waits out its delay even if it has already faulted; its
                        // fault reason is then never reported, because the lost branch below is
                        // not reached.
                        if (link.IsCloseDue)
                        {
                            // A null reason leaves StatusMessage as the handler set it, for
                            // example the text written when a Bye arrived.
                            if (link.ClosingReason != null)
                                StatusMessage = link.ClosingReason;
                            dropPeer(link, i);
                        }
                    }
                    else if (!link.IsConnected)
                    {
                        if (!string.IsNullOrEmpty(link.FaultReason))
                        {
                            StatusMessage = "Peer " + (link.PeerName ?? link.RemoteEndPoint)
                                + " lost: " + link.FaultReason;
                        }
                        // A link that went down with no fault reason is dropped silently.
                        dropPeer(link, i);
                    }
                }
            }
        }

        /// <summary>
        /// Must be called under m_lock with the link's current index. It removes the partner list
        /// with the same guid-or-endpoint key that the Requests case stored it under.
        /// </summary>
        private void dropPeer(PeerLink peer, int index)
        {
            peer.Dispose();
            m_peers.RemoveAt(index);
            m_partnerRequests.Remove(peer.PeerGuid ?? peer.RemoteEndPoint);
        }

        /// <summary>
        /// Message types with no matching case, including trade traffic from a link still at PeerId
        /// -1, fall through the switch and are dropped.
        /// </summary>
        private void handleMessage(PeerLink peer, object message)
        {
            switch (message)
            {
                case HelloMessage hello:
                    handleHello(peer, hello);
                    break;

                // Welcome is the dialing side's half of the handshake; copying the host's assigned
                // id makes PeerId 0 or more, which opens the trade cases below to this link.
                case WelcomeMessage welcome:
                    if (welcome.Accepted)
                    {
                        peer.PeerGuid = welcome.PeerGuid;
                        peer.PeerName = welcome.PeerName;
                        peer.PeerId = welcome.AssignedPeerId;
                        State = SessionState.Connected;
                        StatusMessage = "Trading with " + welcome.PeerName;
                        sendOurRequestsTo(peer);
                    }
                    else
                    {
                        StatusMessage = (welcome.PeerName ?? "Partner") + " declined: " + welcome.RejectReason;
                        // The status text doubles as the closing reason, so Poll writes it again
                        // when the link is dropped after 250 ms.
                        peer.ScheduleClose(StatusMessage, TimeSpan.FromMilliseconds(250.0));
                    }
                    break;

                // Trade traffic counts only once the handshake has accepted the
                // peer; before that the link has no identity or version match.
                case TradeOfferMessage offer when peer.PeerId >= 0:
                    m_inboundTrades.Enqueue(new InboundTrade
                    {
                        OfferId = offer.OfferId,
                        ProductId = offer.ProductId,
                        Quantity = offer.Quantity,
                        SenderName = offer.SenderName,
                        From = peer
                    });
                    break;

                case RequestsMessage requests when peer.PeerId >= 0:
                    // Replaces any earlier list from the same peer; only the latest one is kept.
                    m_partnerRequests[peer.PeerGuid ?? peer.RemoteEndPoint] = requests;
                    break;

                case TradeResultMessage result when peer.PeerId >= 0:
                    m_inboundResults.Enqueue(new InboundTradeResult
                    {
                        OfferId = result.OfferId,
                        QuantityAccepted = result.QuantityAccepted,
                        Message = result.Message
                    });
                    break;

                // Pings are answered whether or not the handshake has finished; the reply echoes
                // SentTicks unchanged.
                case PingMessage ping:
                    if (!ping.IsReply)
                    {
                        // Pings are answered at once; pongs are not consumed here.
                        peer.Send(new PingMessage { SentTicks = ping.SentTicks, IsReply = true }.Serialize());
                    }
                    break;

                // The 'left' text set here survives because the link closes with a null reason.
                case ByeMessage bye:
                    StatusMessage = "Peer " + (peer.PeerName ?? peer.RemoteEndPoint) + " left: " + bye.Reason;
                    // A close with no reason drops the link in this Poll without overwriting this
                    // status, even when the peer closing its end has faulted the link meanwhile.
                    peer.ScheduleClose(null, TimeSpan.Zero);
                    break;
            }
        }

        /// <summary>
        /// Host side of the handshake: the duplicate check runs first, then version validation,
        /// then acceptance or rejection.
        /// </summary>
        private void handleHello(PeerLink peer, HelloMessage hello)
        {
            // Runs before validation, so a second link from a peer already held gets neither a
            // Welcome nor a rejection.
            if (hasOtherPeerWithGuid(peer, hello.PeerGuid))
            {
                // A second link from a peer we already hold is closed without
                // a Welcome.
                peer.ScheduleClose(null, TimeSpan.FromMilliseconds(250.0));
                return;
            }

            string rejection = validateHello(hello);
            if (rejection != null)
            {
                peer.Send(new WelcomeMessage
                {
                    Accepted = false,
                    RejectReason = rejection,
                    PeerGuid = LocalPeerGuid,
                    PeerName = LocalPeerName
                }.Serialize());
            }
            else
            {
                // Each accepted link gets a distinct id from the counter: the first is 1, the next
                // 2, and so on.
                peer.PeerId = m_nextPeerId++;
                peer.PeerName = hello.PeerName;
                // On the accepting side the link had no guid before this, so HasPeer and Captains
                // start to see the peer only from here.
                peer.PeerGuid = hello.PeerGuid;

                peer.Send(new WelcomeMessage
                {
                    Accepted = true,
                    RejectReason = string.Empty,
                    AssignedPeerId = peer.PeerId,
                    PeerGuid = LocalPeerGuid,
                    PeerName = LocalPeerName
                }.Serialize());

                State = SessionState.Connected;
                StatusMessage = "Trading with " + hello.PeerName;
                // The guest gets our current trade list straight after the Welcome; nothing is
                // sent when no list has been published yet.
                sendOurRequestsTo(peer);
            }

            // The rejecting Welcome above was queued first, and the 750 ms delay gives it time to
            // leave before Poll disposes the link.
            if (rejection != null)
            {
                // The rejection has to reach the peer before the socket goes,
                // so the close is delayed rather than immediate.
                peer.ScheduleClose("Declined " + hello.PeerName + ": " + rejection,
                    TimeSpan.FromMilliseconds(750.0));
                StatusMessage = "Declined " + hello.PeerName + ": " + rejection;
            }
        }

        private void sendOurRequestsTo(PeerLink peer)
        {
            if (m_ourRequests != null)
            {
                peer.Send(m_ourRequests.Serialize());
            }
        }

        /// <summary>
        /// Checks in order protocol version, game version, mod fingerprint and returns the first
        /// mismatch as text; null means accept. For example, equal protocol versions with game
        /// versions "1.2" and "1.3" give "game version '1.2' does not match host's '1.3'".
        /// </summary>
        private string validateHello(HelloMessage hello)
        {
            if (hello.ProtocolVersion != ProtocolConstants.PROTOCOL_VERSION)
            {
                return "protocol version " + hello.ProtocolVersion + " does not match host's " + ProtocolConstants.PROTOCOL_VERSION;
            }
            if (hello.GameVersion != GameVersion)
            {
                return "game version '" + hello.GameVersion + "' does not match host's '" + GameVersion + "'";
            }
            if (hello.ModSetFingerprint != ModSetFingerprint)
            {
                return "mod '" + hello.ModSetFingerprint + "' does not match host's '" + ModSetFingerprint + "'";
            }
            return null;
        }

        /// <summary>
        /// Offers a trade to the captain with this handle. False when that
        /// captain is not currently connected, in which case the offer simply
        /// is not made.
        /// </summary>
        public bool SendTradeOfferTo(string peerGuid, TradeOfferMessage offer)
        {
            // Uses the first accepted link with this guid, even one scheduled to close; links
            // still in the handshake are skipped.
            lock (m_lock)
            {
                foreach (PeerLink link in m_peers)
                {
                    if (link.PeerGuid == peerGuid && link.PeerId >= 0)
                    {
                        link.Send(offer.Serialize());
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Meant for the From link of an InboundTrade; a null link is ignored, and PeerLink.Send
        /// does nothing once the link has stopped running.
        /// </summary>
        public void SendTradeResult(PeerLink to, TradeResultMessage result)
        {
            to?.Send(result.Serialize());
        }

        /// <summary>
        /// Sends to every link in the list, including ones still in the handshake and ones
        /// scheduled to close.
        /// </summary>
        private void broadcast(byte[] frame)
        {
            lock (m_lock)
            {
                foreach (PeerLink link in m_peers)
                {
                    link.Send(frame);
                }
            }
        }

        /// <summary>
        /// Publish our trade list to every connected peer. It is also sent to
        /// each peer that completes the handshake later.
        /// </summary>
        public void PublishRequests(RequestsMessage requests)
        {
            // Kept so sendOurRequestsTo can give the same list to peers that finish the handshake
            // later.
            m_ourRequests = requests;
            broadcast(requests.Serialize());
        }

        /// <summary>
        /// Returns a new list under the lock, but each entry's Lines is the received message's own
        /// list, not a copy.
        /// </summary>
        public IReadOnlyList<PartnerRequests> GetPartnerRequests()
        {
            lock (m_lock)
            {
                List<PartnerRequests> result = new List<PartnerRequests>();
                foreach (var pair in m_partnerRequests)
                {
                    result.Add(new PartnerRequests
                    {
                        PeerGuid = pair.Key,
                        CaptainName = pair.Value.CaptainName,
                        Lines = pair.Value.Lines
                    });
                }
                return result;
            }
        }

        /// <summary>
        /// First in, first out; null when nothing is waiting. Trades queue only from accepted links
        /// and are cleared by Shutdown.
        /// </summary>
        public InboundTrade TryTakeTrade()
        {
            lock (m_lock)
            {
                return m_inboundTrades.Count > 0 ? m_inboundTrades.Dequeue() : null;
            }
        }

        /// <summary>
        /// Results come back in arrival order and are matched to our offers only by OfferId, since
        /// the peer they came from is not recorded.
        /// </summary>
        public InboundTradeResult TryTakeTradeResult()
        {
            lock (m_lock)
            {
                return m_inboundResults.Count > 0 ? m_inboundResults.Dequeue() : null;
            }
        }

        /// <summary>
        /// Every captain that has completed the handshake with us.
        /// </summary>
        public IReadOnlyList<CaptainInfo> Captains
        {
            // The PeerId test is what excludes dialing links still in the handshake: they already
            // carry the expected guid but still have PeerId -1.
            get
            {
                lock (m_lock)
                {
                    List<CaptainInfo> captains = new List<CaptainInfo>();
                    foreach (PeerLink link in m_peers)
                    {
                        // A pre-handshake link has no identity yet.
                        if (link.PeerId < 0 || link.PeerGuid == null)
                        {
                            continue;
                        }
                        captains.Add(new CaptainInfo
                        {
                            PeerGuid = link.PeerGuid,
                            Name = link.PeerName ?? "Unknown captain"
                        });
                    }
                    return captains;
                }
            }
        }

        /// <summary>Lightweight summaries for a status UI, without exposing PeerLink.</summary>
        public IReadOnlyList<string> DescribePeers()
        {
            lock (m_lock)
            {
                List<string> result = new List<string>();
                foreach (PeerLink link in m_peers)
                {
                    // A guest link still in the handshake shows as "#-1 ?" followed by its
                    // endpoint; " [lost]" marks a link that faulted but has not been dropped yet.
                    result.Add("#" + link.PeerId + " " + (link.PeerName ?? "?") + " (" + link.RemoteEndPoint + ")"
                               + (link.IsConnected ? string.Empty : " [lost]"));
                }
                return result;
            }
        }

        /// <summary>
        /// Clearing m_running first stops ConnectTo from starting dials and lets acceptLoop exit
        /// once the listener is stopped.
        /// </summary>
        public void Shutdown(string reason = "session ended")
        {
            m_running = false;

            lock (m_lock)
            {
                foreach (PeerLink link in m_peers)
                {
                    // Bye goes only to links still connected; after Dispose the link's Send does
                    // nothing.
                    if (link.IsConnected)
                    {
                        link.Send(new ByeMessage { Reason = reason }.Serialize());
                    }
                    link.Dispose();
                }
                m_peers.Clear();
                m_inboundTrades.Clear();
                m_inboundResults.Clear();
                m_partnerRequests.Clear();
            }

            // Stopping the listener makes the blocked AcceptTcpClient throw, which is the accept
            // thread's exit path.
            try { m_listener?.Stop(); } catch (Exception) { }
            m_listener = null;
            State = SessionState.Idle;
            StatusMessage = "Not connected";
        }

        public void Dispose()
        {
            Shutdown("session ended");
        }
    }

    /// <summary>
    /// The latest trade list a peer sent us.
    /// </summary>
    public sealed class PartnerRequests
    {
        /// <summary>
        /// The guid of the peer that sent the list, or its endpoint text when its link had no guid.
        /// </summary>
        public string PeerGuid;
        public string CaptainName;
        public List<RequestLine> Lines = new List<RequestLine>();
    }

    /// <summary>
    /// Carries no link, so the receiver pairs it with its own offer through OfferId alone.
    /// </summary>
    public sealed class InboundTradeResult
    {
        public int OfferId;
        public int QuantityAccepted;
        public string Message;
    }
}
