/*
 * Drives the trade window through StandInGame instances that talk over the real network. Captains
 * find each other, needs are picked, saved under a save key and published, and requests show a
 * partner's needs against local stock. Sending moves goods, caps a shipment and returns what
 * cannot be delivered. Play helpers locate sections, buttons, cards and rows by their visible text
 * and step the given games until a condition holds, so most assertions read displayed strings. A
 * class fixture at the end pairs two captains once and reuses them for the amount checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using HarbourParty.Example;
using HarbourParty.Protocol;
using Mafi;
using Mafi.Core.Products;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using Xunit;

namespace HarbourParty.Tests {
    [Collection("mod")]
    public sealed class ModTests {
        /// <summary>
        /// Searches all of XDG_CONFIG_HOME for the needs file of a save key. SingleOrDefault gives
        /// null when no such file exists and throws if the key was written in more than one place.
        /// </summary>
        private static string needsFile(string key) {
            return Directory.GetFiles(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "needs-" + key + ".txt", SearchOption.AllDirectories).SingleOrDefault();
        }

        [Fact]
        public void DisposeSaysByeAndStopsListeningAndIsSafeTwice() {
            var (a, b) = Play.Pair("ByeA", "ByeB");
            // The using blocks dispose a again after it was already disposed twice by hand, so
            // Dispose must tolerate repeated calls.
            using (a) using (b) {
                a.Dispose();
                a.Dispose();
                // b must drop a from Captains Online after a says goodbye. Only b is stepped here,
                // since a is gone.
                Play.Until(() => Play.Texts(Play.Section(b, "Captains Online")).Contains("Nobody else is on your network right now."), b);
                // The refused connect shows that a closed its listener on 27960.
                Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", 27960));
            }
        }

        [Fact]
        public void FriendsWindowOpensByKeyOrButtonAndTheButtonFollowsTheDockUnlock() {
            // With withDock false the dock is still locked, so the toolbar button starts hidden.
            using var game = new StandInGame("Window", "1", withDock: false);
            game.Frame();
            var button = game.Toolbar.Buttons.Single();
            Assert.False(button.IsShown);
            Assert.Equal("Assets/Unity/UserInterface/Toolbar/CargoShip.svg", button.IconPath);

            // F4 toggles the window even while the button is hidden.
            game.UiRoot.PressKey(KeyCode.F4);
            Assert.Equal("Trade with Friends", game.UiRoot.OpenWindows.Single().Title);
            game.UiRoot.PressKey(KeyCode.F4);
            Assert.Empty(game.UiRoot.OpenWindows);

            // Unlocking the dock shows the button only after the next frame.
            game.Unlocked.Unlock(game.DockProto);
            game.Frame();
            Assert.True(button.IsShown);
            button.Click();
            Assert.Single(game.UiRoot.OpenWindows);
            button.Click();
            Assert.Empty(game.UiRoot.OpenWindows);
        }

        [Fact]
        public void CaptainsFindEachOtherAndTheSelectionFallsBackToTheFirst() {
            using var a = Play.Open("CardsA");
            a.Frame();
            Assert.Contains("Nobody else is on your network right now.", Play.Texts(Play.Section(a, "Captains Online")));

            using var b = Play.Open("CardsB");
            using var c = Play.Open("CardsC");
            Play.Button(Play.Section(b, "Needs"), "Add Wood").Click();
            Play.Button(Play.Section(c, "Needs"), "Add Coal").Click();
            // All three games are stepped together so each one both sends and receives beacons.
            Play.Until(() => Play.Cards(a).Count == 2 && Play.Cards(b).Count == 2 && Play.Cards(c).Count == 2, a, b, c);
            // Every card shows the same machine name here, so a card's owner cannot be told from
            // its text.
            Assert.All(Play.Cards(a), card => Assert.Contains(Environment.MachineName, Play.Texts(card)));

            // Whichever card is C's, picking it by its radio shows C's needs alone.
            int cIndex = -1;
            Play.Until(() => {
                // The order of the two cards is not known ahead, so each try flips between index 0
                // and 1. cIndex ends on the card whose selection shows Coal.
                cIndex = (cIndex + 1) % 2;
                Play.All(Play.Cards(a)[cIndex]).OfType<Radio>().Single().Click();
                a.Frame();
                return Play.Texts(Play.Section(a, "Requests")).Contains("Coal");
            }, a, b, c);
            Assert.True(Play.All(Play.Cards(a)[cIndex]).OfType<Radio>().Single().IsSelected);
            // Only the selected captain's needs are listed, so B's Wood is absent.
            Assert.DoesNotContain("Wood", Play.Texts(Play.Section(a, "Requests")));

            // Clicking the card body, not only its radio, also changes the selection.
            Play.Cards(a)[1 - cIndex].Click();
            Play.Until(() => Play.Texts(Play.Section(a, "Requests")).Contains("Wood"), a, b, c);
            Assert.DoesNotContain("Coal", Play.Texts(Play.Section(a, "Requests")));
            Play.Cards(a)[cIndex].Click();
            a.Frame();
            Assert.Contains("Coal", Play.Texts(Play.Section(a, "Requests")));

            c.Dispose();
            // C was the selected card, so once it leaves, the selection falls back to the only
            // remaining card and Wood shows without a click.
            Play.Until(() => Play.Cards(a).Count == 1 && Play.Texts(Play.Section(a, "Requests")).Contains("Wood"), a, b);
        }

        [Fact]
        public void NeedsArePickedSavedPerSavePublishedAndRestored() {
            var (a, b) = Play.Pair("Needs", "NeedsB");
            using (a) using (b) {
                var picker = Play.Section(a, "Needs");
                // Products not yet picked appear as Add buttons in a fixed order: Iron, Wood,
                // Coal.
                Assert.Equal(new[] { "Add Iron", "Add Wood", "Add Coal" }, Play.All(picker).OfType<ButtonText>().Select(x => x.Text));

                Play.Button(picker, "Add Coal").Click();
                Play.Button(picker, "Add Wood").Click();
                // Picked products move to the front as Remove buttons in the order they were
                // picked, followed by the rest.
                Assert.Equal(new[] { "Remove Coal", "Remove Wood", "Add Iron" }, Play.All(picker).OfType<ButtonText>().Select(x => x.Text));
                Play.Until(() => Play.Texts(Play.Section(b, "Requests")).Contains("Wood"), a, b);

                Play.Button(picker, "Remove Wood").Click();
                Play.Until(() => !Play.Texts(Play.Section(b, "Requests")).Contains("Wood"), a, b);
                Assert.Contains("Coal", Play.Texts(Play.Section(b, "Requests")));
                // The needs file holds one product id per line. After Wood is removed, only Coal
                // is left in it.
                Assert.Equal(new[] { "Coal" }, File.ReadAllLines(needsFile("Needs_1")));
            }

            // A game opened again under the same name reads the saved needs back, so Coal shows as
            // already picked.
            using var again = Play.Open("Needs");
            Assert.Equal("Remove Coal", Play.All(Play.Section(again, "Needs")).OfType<ButtonText>().First().Text);
        }

        [Fact]
        public void AGameThatCannotSayItsSaveKeepsItsNeedsUnderDefault() {
            // Opened with both arguments null, the game cannot name its save, and its needs are
            // written under the key default.
            using var game = Play.Open(null, null);
            Play.Button(Play.Section(game, "Needs"), "Add Iron").Click();
            Assert.Equal(new[] { "Iron" }, File.ReadAllLines(needsFile("default")));
        }

        [Fact]
        public void RequestsShowTheSelectedCaptainsNeedsWithOurStock() {
            using var lone = Play.Open("Alone");
            lone.Frame();
            // With no partner at all, Requests shows the hint that friends appear automatically.
            Assert.Contains("No friends found yet. They appear here automatically.", Play.Texts(Play.Section(lone, "Requests")));
            lone.Dispose();

            var (a, b) = Play.Pair("AskA", "AskB");
            using (a) using (b) {
                // A partner that has picked no needs shows "Not asking for anything.".
                Play.Until(() => Play.Texts(Play.Section(a, "Requests")).Contains("Not asking for anything."), a, b);
                Play.Button(Play.Section(b, "Needs"), "Add Coal").Click();
                Play.Button(Play.Section(b, "Needs"), "Add Wood").Click();
                Play.Until(() => Play.Texts(Play.Section(a, "Requests")).Contains("Wood"), a, b);

                Row coal = Play.RequestRow(a, "Coal");
                // Each request row shows our stock and a prefilled amount. With 40 Coal in stock,
                // the field offers all 40.
                Assert.Equal(("40", "40"), (Play.All(coal).OfType<Display>().Single().Text, Play.All(coal).OfType<TextField>().Single().GetText()));
                Row wood = Play.RequestRow(a, "Wood");
                // With 300 Wood the field starts at 100. Both rows fit a prefill of the smaller of
                // stock and 100.
                Assert.Equal(("300", "100"), (Play.All(wood).OfType<Display>().Single().Text, Play.All(wood).OfType<TextField>().Single().GetText()));
            }
        }

        [Fact]
        public void SendMovesGoodsDockFirstCapsAShipmentAndPutsThemBackWhenTheCaptainIsGone() {
            var (a, b) = Play.Pair("SendA", "SendB");
            using (a) using (b) {
                Play.Button(Play.Section(b, "Needs"), "Add Coal").Click();
                Play.Button(Play.Section(b, "Needs"), "Add Iron").Click();
                Play.Until(() => Play.Texts(Play.Section(a, "Requests")).Contains("Iron"), a, b);

                Play.Send(a, "Coal", "25");
                Assert.Equal("Sent 25 Coal", Play.Result(a));
                // Sending 25 of the 40 Coal leaves 15 in the first warehouse.
                Assert.Equal(15, a.Warehouses[1].CurrentQuantity.Value);
                Play.Until(() => b.Dock.GetCargoQuantityOf(b.Coal).Value == 25, a, b);
                // Logs list the newest entry first: the receiver gets +25 and the sender -25, each
                // naming the machine.
                Assert.Equal("+25 from " + Environment.MachineName, Play.Log(b)[0]);
                Assert.Equal("-25 to " + Environment.MachineName, Play.Log(a)[0]);

                a.Dock.StoreProduct(new ProductQuantity(a.Iron, new Quantity(20000)));
                // After adding 20000, the row must read 20500 before the send, so the stock shown
                // is already refreshed.
                Play.Until(() => Play.All(Play.RequestRow(a, "Iron")).OfType<Display>().Single().Text == "20500", a);
                Play.Send(a, "Iron", "15000");
                // Asking for 15000 sends only 10000, the cap on one shipment. The dock drops from
                // 20500 to 10500, so all of it left the dock.
                Assert.Equal("Sent 10000 Iron", Play.Result(a));
                Assert.Equal(10500, a.Dock.GetCargoQuantityOf(a.Iron).Value);

                a.Warehouses[1].RemoveAsMuchAs(new Quantity(15));
                Play.Send(a, "Coal", "15");
                // With the only Coal warehouse emptied, the send is refused outright instead of
                // sending a partial amount.
                Assert.Equal("No Coal available to send.", Play.Result(a));

                // The row is captured before b leaves, because it is still clicked after the cards
                // are gone.
                Row iron = Play.RequestRow(a, "Iron");
                b.Dispose();
                Play.Until(() => Play.Cards(a).Count == 0, a);
                Play.All(iron).OfType<TextField>().Single().Text("500");
                Play.Button(iron, "Send").Click();
                Assert.Equal("That captain is no longer connected.", Play.Result(a));
                // The refused send leaves the dock at 10500 Iron afterwards.
                Assert.Equal(10500, a.Dock.GetCargoQuantityOf(a.Iron).Value);
            }
        }

        [Fact]
        public void ReceivedGoodsGoToWarehousesWithoutADockAndWhatDoesNotFitIsReturned() {
            // dockB false gives B no dock, so anything it receives must land in its warehouses.
            var (a, b) = Play.Pair("GiveA", "GiveB", dockB: false);
            using (a) using (b) {
                Play.Button(Play.Section(b, "Needs"), "Add Coal").Click();
                Play.Button(Play.Section(b, "Needs"), "Add Iron").Click();
                // Adding 1000 to A's dock makes 1500 Iron available to offer.
                a.Dock.StoreProduct(new ProductQuantity(a.Iron, new Quantity(1000)));
                Play.Until(() => Play.Texts(Play.Section(a, "Requests")).Contains("Iron"), a, b);

                Play.Send(a, "Coal", "25");
                Play.Send(a, "Iron", "1500");
                // A's log reaches three entries: the two sends and the return of what B could not
                // take.
                Play.Until(() => Play.Log(a).Count == 3, a, b);
                // B's Coal warehouse rises by the 25 sent, from 40 to 65.
                Assert.Equal(65, b.Warehouses[1].CurrentQuantity.Value);
                Assert.Equal((b.Iron, 1000), (b.Warehouses[2].StoredProduct.Value, b.Warehouses[2].CurrentQuantity.Value));
                // The 500 Iron B could not store come back as "returned" and land in A's dock,
                // which the 1500 send had emptied.
                Assert.Equal("+500 from returned", Play.Log(a)[0]);
                Assert.Equal(500, a.Dock.GetCargoQuantityOf(a.Iron).Value);
                Assert.Equal("+1000 from " + Environment.MachineName, Play.Log(b)[0]);
            }
        }

        [Fact]
        public void AnOfferOfAnUnknownProductIsRefused() {
            using var game = Play.Open("Refuse");
            // A bare PartySession on port 28400 with the game version and mod fingerprint the game
            // accepts joins it directly and sends an offer the window could never produce.
            using var stranger = new PartySession { LocalPeerName = "Stranger", GameVersion = "0.8.6a", ModSetFingerprint = "HarbourParty" };
            stranger.Start(28400);
            stranger.ConnectTo("127.0.0.1", 27960, "mod");
            // Both sides have to be stepped: the game by frames and the stranger by Poll.
            Wait.Until(() => stranger.Captains.Count == 1, () => { game.Frame(); stranger.Poll(); });

            stranger.SendTradeOfferTo(stranger.Captains[0].PeerGuid, new TradeOfferMessage { OfferId = 1, ProductId = "Unobtainium", Quantity = 5, SenderName = "Stranger" });
            InboundTradeResult result = null;
            Wait.Until(() => (result = stranger.TryTakeTradeResult()) != null, () => { game.Frame(); stranger.Poll(); });
            // An unknown product is answered with zero accepted and the reason "unknown product".
            Assert.Equal((0, "unknown product"), (result.QuantityAccepted, result.Message));
            game.Frame();
            // The game records the refusal in its log once its next frame runs.
            Assert.Equal("refused from Stranger", Play.Log(game).Single());
        }

        [Fact]
        public void TradeLogKeepsTheNewestThirtyFirstAndClears() {
            var (a, b) = Play.Pair("LogA", "LogB");
            using (a) using (b) {
                Play.Button(Play.Section(b, "Needs"), "Add Iron").Click();
                Play.Until(() => Play.Texts(Play.Section(a, "Requests")).Contains("Iron"), a, b);
                // Thirty-one sends of one unit and a final send of two make 32 entries, of which
                // only the newest 30 are kept, newest first.
                for (int i = 0; i < 31; i++) {
                    Play.Send(a, "Iron", "1");
                }
                Play.Send(a, "Iron", "2");
                a.Frame();

                Assert.Equal(30, Play.Log(a).Count);
                Assert.Equal("-2 to " + Environment.MachineName, Play.Log(a)[0]);
                // Clear empties the log, and the empty-state text shows after the next frame.
                Play.Button(Play.Section(a, "Trade Log"), "Clear").Click();
                a.Frame();
                Assert.Contains("Nothing traded yet.", Play.Texts(Play.Section(a, "Trade Log")));
            }
        }
    }
}

namespace HarbourParty.Tests {
    /// <summary>Two captains paired once; the second needs Coal, of which the first has 40.</summary>
    public sealed class CoalRequest : IDisposable {
        public readonly StandInGame A;
        public readonly StandInGame B;

        /// <summary>
        /// Runs once for all SendChecks rows. Every row must leave A's 40 Coal untouched, because
        /// the next row reuses this state.
        /// </summary>
        public CoalRequest() {
            (A, B) = Play.Pair("CheckA", "CheckB");
            Play.Button(Play.Section(B, "Needs"), "Add Coal").Click();
            Play.Until(() => Play.Texts(Play.Section(A, "Requests")).Contains("Coal"), A, B);
        }

        public void Dispose() {
            A.Dispose();
            B.Dispose();
        }
    }

    /// <summary>
    /// One coal request is shared by every row, and the "mod" collection keeps these rows from
    /// overlapping other tests on port 27960.
    /// </summary>
    [Collection("mod")]
    public sealed class SendChecks : IClassFixture<CoalRequest> {
        private readonly CoalRequest m_captains;

        public SendChecks(CoalRequest captains) { m_captains = captains; }

        [Theory]
        [InlineData("", "Enter an amount to send.")]
        [InlineData("a lot", "Enter an amount to send.")]
        [InlineData("0", "Enter an amount to send.")]
        [InlineData("-3", "Enter an amount to send.")]
        [InlineData("41", "You only have 40 to give.")]
        public void SendRefusesABadAmount(string amount, string message) {
            // An amount that is empty, not a number, zero or negative gets the same prompt, while
            // 41 is refused for going over the 40 in stock.
            Play.Send(m_captains.A, "Coal", amount);
            Assert.Equal(message, Play.Result(m_captains.A));
            // The unchanged stock shows that a refused send takes nothing, which keeps the shared
            // fixture valid for the next row.
            Assert.Equal(40, m_captains.A.Warehouses[1].CurrentQuantity.Value);
        }
    }
}
