/*
 * Tests PartySession over real TCP on loopback. They cover a full handshake and trade exchange
 * between two sessions, declined and duplicate handshakes, traffic sent before a handshake, lost
 * links, dialing after a failure, and picking a free port. A background thread polls every
 * registered session, because sessions act only when polled. Raw TcpClient links write frames
 * directly through Wire and MessageCodec to send messages a session would never send itself.
 * Everything is disposed only after the polling thread has stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HarbourParty.Protocol;
using Xunit;

namespace HarbourParty.Tests {
    public sealed class SessionTests : IDisposable {
        /// <summary>
        /// Every session asks for this port. Start moves on to the next free port of eight, so
        /// sessions in one test get different ports, and tests always read BoundPort.
        /// </summary>
        private const int PORT = 28100;
        private readonly List<IDisposable> m_owned = new List<IDisposable>();
        /// <summary>
        /// Marked volatile so the pump thread sees the stop flag set by Dispose.
        /// </summary>
        private volatile bool m_stopped;
        private readonly List<PartySession> m_pumped = new List<PartySession>();
        private readonly Thread m_pump;

        public SessionTests() {
            // Polls every session of the test in the background, as the game's input update does.
            m_pump = new Thread(() => {
                while (!m_stopped) {
                    // The lock is needed because session adds to this list from the test thread
                    // while the pump enumerates it, and adding during enumeration would throw.
                    lock (m_pumped) { foreach (PartySession s in m_pumped) s.Poll(); }
                    Thread.Sleep(5);
                }
            }) { IsBackground = true };
            m_pump.Start();
        }

        public void Dispose() {
            m_stopped = true;
            // Joining first ensures no Poll runs on a session while it is being disposed.
            m_pump.Join();
            foreach (IDisposable owned in m_owned) owned.Dispose();
        }

        private PartySession session(string name, string game = "g", string mods = "m") {
            var s = new PartySession { LocalPeerName = name, GameVersion = game, ModSetFingerprint = mods };
            s.Start(PORT);
            // m_owned holds both sessions and raw clients, and they are disposed in the order they
            // were created.
            m_owned.Add(s);
            lock (m_pumped) { m_pumped.Add(s); }
            return s;
        }

        private TcpClient raw(PartySession host) {
            var client = new TcpClient();
            client.Connect("127.0.0.1", host.BoundPort);
            m_owned.Add(client);
            return client;
        }

        /// <summary>A raw link that has said Hello and been welcomed.</summary>
        private TcpClient welcomed(PartySession host, string guid) {
            TcpClient client = raw(host);
            send(client, hello(guid));
            // The cast throws if the first reply is anything other than a Welcome.
            Assert.True(((WelcomeMessage)read(client)).Accepted);
            return client;
        }

        private static void send(TcpClient client, byte[] frame) { Wire.WriteFrame(client.GetStream(), frame); }

        private static object read(TcpClient client) {
            byte[] frame = Wire.ReadFrame(client.GetStream());
            // A null frame means the other side closed the link, and tests use that to prove the
            // host hung up.
            return frame == null ? null : MessageCodec.Decode(frame);
        }

        /// <summary>
        /// The defaults match the host sessions (protocol 1, game "g", mods "m"), so only an
        /// argument that is changed causes a decline.
        /// </summary>
        private static byte[] hello(string guid, int protocol = 1, string game = "g", string mods = "m") {
            return new HelloMessage { ProtocolVersion = protocol, PeerName = "Raw", GameVersion = game, ModSetFingerprint = mods, PeerGuid = guid }.Serialize();
        }

        [Fact]
        public void CaptainsHandshakeTradeAndSayBye() {
            PartySession host = session("Host");
            PartySession guest = session("Guest");
            var requests = new RequestsMessage { CaptainName = "Guest" };
            requests.Lines.Add(new RequestLine { ProductId = "Coal" });
            // Requests published before connecting still reach the host once the link is up.
            guest.PublishRequests(requests);

            guest.ConnectTo("127.0.0.1", host.BoundPort, host.LocalPeerGuid);
            Wait.Until(() => host.Captains.Count == 1 && guest.Captains.Count == 1 && host.GetPartnerRequests().Count == 1);
            Assert.Equal(SessionState.Connected, guest.State);
            Assert.Equal("Trading with Host", guest.StatusMessage);
            Assert.Equal(guest.LocalPeerGuid, host.Captains[0].PeerGuid);
            Assert.Equal("Host", guest.Captains[0].Name);
            Assert.Equal("Coal", host.GetPartnerRequests()[0].Lines.Single().ProductId);
            // Peer descriptions are numbered from #1 and include the remote endpoint.
            Assert.StartsWith("#1 Guest (127.0.0.1:", host.DescribePeers().Single());

            Assert.True(guest.SendTradeOfferTo(host.LocalPeerGuid, new TradeOfferMessage { OfferId = 3, ProductId = "Wood", Quantity = 50, SenderName = "Guest" }));
            // An offer to an unknown guid returns false.
            Assert.False(guest.SendTradeOfferTo("nobody", new TradeOfferMessage()));
            InboundTrade trade = null;
            Wait.Until(() => (trade = host.TryTakeTrade()) != null);
            Assert.Equal(("Wood", 50, "Guest"), (trade.ProductId, trade.Quantity, trade.SenderName));
            // The reply goes back over trade.From, the link the offer came in on. The host may
            // accept less than was offered, here 20 of 50.
            host.SendTradeResult(trade.From, new TradeResultMessage { OfferId = 3, QuantityAccepted = 20, Message = "no room" });
            InboundTradeResult result = null;
            Wait.Until(() => (result = guest.TryTakeTradeResult()) != null);
            Assert.Equal((3, 20, "no room"), (result.OfferId, result.QuantityAccepted, result.Message));

            guest.Shutdown("game closing");
            // Shutdown puts the guest back to Idle at once. The host learns of it through the
            // link, shows the guest's reason and drops its requests.
            Assert.Equal(SessionState.Idle, guest.State);
            Wait.Until(() => host.Captains.Count == 0);
            Assert.Equal("Peer Guest left: game closing", host.StatusMessage);
            Assert.Empty(host.GetPartnerRequests());
        }

        [Theory]
        [InlineData(2, "g", "m", "protocol version 2 does not match host's 1")]
        [InlineData(1, "old", "m", "game version 'old' does not match host's 'g'")]
        [InlineData(1, "g", "other", "mod 'other' does not match host's 'm'")]
        public void HandshakeDeclinesWithItsReason(int protocol, string game, string mods, string reason) {
            PartySession host = session("Host");
            TcpClient client = raw(host);
            send(client, hello("r1", protocol, game, mods));

            var welcome = (WelcomeMessage)read(client);
            Assert.False(welcome.Accepted);
            Assert.Equal(reason, welcome.RejectReason);
            // After declining, the host closes the link, so the next read returns null.
            Assert.Null(read(client));
            Assert.Equal("Declined Raw: " + reason, host.StatusMessage);
            Assert.Empty(host.Captains);
        }

        [Fact]
        public void SecondLinkFromAHeldPeerIsClosedWithoutAWelcome() {
            PartySession host = session("Host");
            welcomed(host, "twin");

            TcpClient second = raw(host);
            send(second, hello("twin"));
            // A second Hello with a guid already held gets no Welcome and its link is closed,
            // while the first link stays the only captain.
            Assert.Null(read(second));
            Assert.Single(host.Captains);
        }

        [Fact]
        public void TradeTrafficBeforeTheHandshakeDoesNotCountButAPingGetsAPong() {
            PartySession host = session("Host");
            TcpClient client = raw(host);
            var requests = new RequestsMessage { CaptainName = "Raw" };
            // An offer, requests and a result are all sent before any Hello. None of them may
            // count, but the ping that follows is answered.
            send(client, new TradeOfferMessage { OfferId = 1, ProductId = "Coal", Quantity = 5 }.Serialize());
            send(client, requests.Serialize());
            send(client, new TradeResultMessage { OfferId = 1 }.Serialize());
            send(client, new PingMessage { SentTicks = 77 }.Serialize());

            var pong = (PingMessage)read(client);
            // The reply is marked IsReply and echoes the same SentTicks, 77.
            Assert.True(pong.IsReply);
            Assert.Equal(77, pong.SentTicks);
            Assert.Null(host.TryTakeTrade());
            Assert.Null(host.TryTakeTradeResult());
            Assert.Empty(host.GetPartnerRequests());
            Assert.Empty(host.Captains);
        }

        [Fact]
        public void LostLinkIsDroppedWithAStatus() {
            PartySession host = session("Host");
            // Closing the client end makes the host see the link end and drop the captain with a
            // "lost" status.
            welcomed(host, "gone").Close();

            Wait.Until(() => host.Captains.Count == 0);
            Assert.Equal("Peer Raw lost: peer closed the connection", host.StatusMessage);
        }

        [Fact]
        public void ConnectToDialsOnceAndBacksOffAfterADial() {
            PartySession host = session("Host");
            PartySession guest = session("Guest");
            var unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            // Port 0 lets the system choose a free port. Stopping the listener then leaves a port
            // where nothing listens, so the dial below must fail.
            int deadPort = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();

            guest.ConnectTo("127.0.0.1", deadPort, "late");
            // The failure is reported later through StatusMessage, not by the ConnectTo call.
            Wait.Until(() => guest.StatusMessage.StartsWith("Could not reach 127.0.0.1:" + deadPort));
            guest.ConnectTo("127.0.0.1", host.BoundPort, "late");
            guest.ConnectTo("127.0.0.1", host.BoundPort, "twice");
            guest.ConnectTo("127.0.0.1", host.BoundPort, "twice");

            // The later calls for late and twice, twice over, result in one captain on the host.
            Wait.Until(() => host.Captains.Count == 1);
            Assert.Single(guest.DescribePeers());
            // The guest holds a single peer, and none is known as late.
            Assert.False(guest.HasPeer("late"));
        }

        [Fact]
        public void StartTakesTheFirstFreePortOfEightAndFaultsWhenNoneIsFree() {
            var taken = new List<TcpListener>();
            try {
                // Takes ports 28150 through 28157 on all interfaces, so every port in the
                // session's range of eight is busy.
                for (int port = PORT + 50; port < PORT + 58; port++) {
                    var listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    taken.Add(listener);
                }
                var s = new PartySession();
                m_owned.Add(s);
                s.Start(PORT + 50);
                // With no free port, Start does not throw: the session faults and its status names
                // the whole range.
                Assert.Equal(SessionState.Faulted, s.State);
                Assert.Equal("No free port in 28150-28157", s.StatusMessage);

                // Freeing the fourth port, 28153, lets a second Start on the same object succeed
                // there, so Start can be retried after a fault.
                taken[3].Stop();
                s.Start(PORT + 50);
                Assert.Equal(SessionState.Listening, s.State);
                Assert.Equal(PORT + 53, s.BoundPort);
            }
            finally {
                foreach (TcpListener listener in taken) listener.Stop();
            }
        }
    }
}
