/*
 * Exercises LAN discovery over real UDP sockets. Advertising instances are heard by every listener
 * but never by themselves, and hand-built datagrams probe which beacons are kept and how long a
 * silent entry lasts. A theory with no sockets then covers how a found party judges compatibility
 * and describes itself. Results are read through heard after waiting, because beacons arrive in
 * the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using HarbourParty.Protocol;
using Xunit;

namespace HarbourParty.Tests {
    public sealed class DiscoveryTests {
        // Every test has a game version of its own, so it hears no other test's captains.
        private readonly string m_game = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Builds a new list on each call, so a condition polled inside Wait.Until always sees the
        /// latest snapshot. It keeps whatever order GetDiscovered gives.
        /// </summary>
        private List<DiscoveredParty> heard(LanDiscovery discovery) {
            return discovery.GetDiscovered().Where(p => p.GameVersion == m_game).ToList();
        }

        /// <summary>
        /// Writes the fields in this exact order: a leading constant, the version, name, this
        /// test's game version, mod fingerprint "m", guid and port 4321. The expiry test needs
        /// these datagrams to pass the heard filter, so the game field must be m_game.
        /// </summary>
        private byte[] beacon(int version, string name, string guid) {
            var writer = new WireWriter();
            writer.WriteInt32(0x48503031);
            writer.WriteInt32(version);
            writer.WriteString(name);
            writer.WriteString(m_game);
            writer.WriteString("m");
            writer.WriteString(guid);
            writer.WriteInt32(4321);
            return writer.ToArray();
        }

        [Fact]
        public void BeaconsAnnounceEachCaptainSortedByNameAndNotToItself() {
            using var zed = new LanDiscovery { LocalPeerName = "Zed", GameVersion = m_game, ModSetFingerprint = "m", AdvertisedPort = 1111 };
            using var abe = new LanDiscovery { LocalPeerName = "Abe", GameVersion = m_game, ModSetFingerprint = "m", AdvertisedPort = 2222 };
            // ear never calls SetAdvertising. Because zed and abe must each hear exactly one
            // party, ear's silence is checked along the way.
            using var ear = new LanDiscovery { GameVersion = m_game };
            foreach (LanDiscovery discovery in new[] { zed, abe, ear }) {
                discovery.Start();
                // All three start in one process and none may fault, so their listening sockets
                // must be able to share the discovery port.
                Assert.Null(discovery.FaultReason);
            }
            zed.SetAdvertising(true);
            abe.SetAdvertising(true);

            // zed and abe each count one, which shows an advertiser does not list its own beacon,
            // while ear counts both.
            Wait.Until(() => heard(ear).Count == 2 && heard(zed).Count == 1 && heard(abe).Count == 1);
            // zed started first, yet Abe comes back first, so the list is ordered by name.
            Assert.Equal(new[] { "Abe", "Zed" }, heard(ear).Select(p => p.PeerName));
            DiscoveredParty party = heard(ear)[0];
            // The port is the advertised 2222, not the discovery port, and the address is where
            // the beacon came from.
            Assert.Equal((abe.LocalPeerGuid, "m", "127.0.0.1", 2222), (party.PeerGuid, party.ModSetFingerprint, party.Address, party.Port));
            Assert.Equal("Abe", heard(zed).Single().PeerName);
            Assert.Equal("Zed", heard(abe).Single().PeerName);
        }

        [Fact]
        public void ForeignDatagramsAndOtherVersionsAreIgnoredAndSilenceExpiresAnEntry() {
            // ear sets no game version of its own; what it hears is still filtered by m_game,
            // which the hand-built beacons carry.
            using var ear = new LanDiscovery();
            ear.Start();
            using var sender = new UdpClient { EnableBroadcast = true };
            var everyone = new IPEndPoint(IPAddress.Parse("127.255.255.255"), LanDiscovery.DISCOVERY_PORT);
            // Eight junk bytes, a version 2 beacon and a version 1 beacon go out in that order,
            // and only the version 1 beacon may survive.
            foreach (byte[] datagram in new[] { new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, beacon(2, "Two", "v2"), beacon(1, "One", "v1") }) {
                sender.Send(datagram, datagram.Length, everyone);
            }
            // Taken after the last send, so the expiry time measured below starts from the last
            // beacon.
            DateTime sent = DateTime.UtcNow;

            Wait.Until(() => heard(ear).Count == 1);
            Assert.Equal("v1", heard(ear).Single().PeerGuid);
            // Nothing re-sends, so the v1 entry has to expire on its own. The range of 4.5 to 7
            // seconds bounds that expiry with slack for polling.
            Wait.Until(() => heard(ear).Count == 0);
            Assert.InRange((DateTime.UtcNow - sent).TotalSeconds, 4.5, 7);
        }

        [Theory]
        [InlineData("g", "m", true, "Abe  127.0.0.1:27960")]
        [InlineData("h", "m", false, "Abe  127.0.0.1:27960  [game g]")]
        [InlineData("g", "n", false, "Abe  127.0.0.1:27960  [different mods]")]
        [InlineData("h", "n", false, "Abe  127.0.0.1:27960  [game g]")]
        public void CompatibilityAndDescription(string localGame, string localMods, bool compatible, string line) {
            // The party is fixed at game "g" and mods "m", and each row changes only the local
            // pair.
            var party = new DiscoveredParty { PeerName = "Abe", GameVersion = "g", ModSetFingerprint = "m", Address = "127.0.0.1", Port = 27960 };
            Assert.Equal(compatible, party.IsCompatible(localGame, localMods));
            // The row where both differ still shows "[game g]", so a game mismatch is reported
            // before a mod mismatch.
            Assert.Equal(line, party.Describe(localGame, localMods));
        }
    }
}
