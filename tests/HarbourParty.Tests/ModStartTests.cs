/*
 * Checks how the mod starts with the game. On the first frame of a StandInGame with a user
 * interface, it adds the toolbar button, advertises itself and listens on port 27960. A headless
 * game starts nothing, and a resolver with a user interface but no world makes the start fail,
 * which only gets logged. Console output is captured so the log lines can be asserted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using HarbourParty.Example;
using HarbourParty.Protocol;
using Mafi;
using Mafi.Core.GameLoop;
using Mafi.Core.Mods;
using Mafi.Unity;
using UnityEngine;
using Xunit;

namespace HarbourParty.Tests {
    /// <summary>
    /// Tests in the "mod" collection never run at the same time, which matters because they all
    /// bind port 27960.
    /// </summary>
    [Collection("mod")]
    public sealed class ModStartTests {
        [Fact]
        public void FirstRenderUpdateStartsTheServiceAndBuildsTheWindow() {
            using var game = new StandInGame("Start", "1");
            Assert.Contains(game.Protos.All<Mafi.Core.Products.ProductProto>(), p => p.Id.Value == "Gold");
            // The toolbar is empty before any frame, so constructing the game does not start the
            // service.
            Assert.Empty(game.Toolbar.Buttons);

            game.Frame();

            Assert.Equal("Trade with Friends", game.Toolbar.Buttons.Single().Title);
            // A listener with a different game version still hears the beacon, so the mod's party
            // is picked out by its fingerprint instead.
            using var listener = new LanDiscovery { GameVersion = "other" };
            listener.Start();
            DiscoveredParty party = null;
            Wait.Until(() => (party = listener.GetDiscovered().FirstOrDefault(p => p.ModSetFingerprint == "HarbourParty")) != null);
            Assert.Equal(27960, party.Port);
            using var client = new TcpClient();
            // A successful connect proves a TCP listener is open on the advertised port.
            client.Connect("127.0.0.1", party.Port);
        }

        [Fact]
        public void HeadlessGameStartsNothingAndAFailedStartIsLogged() {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try {
                using (var game = new StandInGame("Headless", "1", headless: true)) {
                    game.Frame();
                    game.Frame();
                    // Two frames in a headless game must not open the port, and the refused
                    // connect shows that nothing is listening.
                    Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", 27960));
                }

                // A game with a user interface but no world: starting fails, and the game goes on.
                var loop = new GameLoopEvents();
                var builder = new DependencyResolverBuilder();
                builder.Register<IGameLoopEvents>(loop);
                builder.Register(new UiRoot(new AssetsDb()));
                var mod = new HarbourPartyMod(new ModManifest { Id = "HarbourParty", Version = "1" });
                mod.Initialize(builder.BuildResolver(), false);
                // Neither render update may throw after the failed start, and the two Dispose
                // calls that follow must be harmless.
                loop.RenderUpdate.Invoke(new GameTime(1));
                loop.RenderUpdate.Invoke(new GameTime(2));
                mod.Dispose();
                mod.Dispose();
            }
            finally {
                // Restored in finally, so a failing assertion cannot leave the console redirected
                // for later tests.
                Console.SetOut(console);
            }
            Assert.Contains("no user interface, skipping the party service", log.ToString());
            Assert.Contains("HarbourParty: failed to start (InvalidOperationException", log.ToString());
        }
    }
}
