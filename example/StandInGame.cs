using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Cargo;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Game;
using Mafi.Core.GameLoop;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Ui.Hud;

namespace HarbourParty.Example {
    /// <summary>
    /// Does the game's part on the stand-in in stubs/: a small world standing for a saved game,
    /// HarbourPartyMod loaded in the game's order, and one frame of the game loop at a time.
    /// </summary>
    public sealed class StandInGame : IDisposable {
        /// <summary>
        /// Every warehouse gets this capacity, and AddAsMuchAs clips to it, so a starting quantity
        /// above 1000 would be cut.
        /// </summary>
        public const int WAREHOUSE_CAPACITY = 1000;

        public readonly ProtosDb Protos = new ProtosDb();
        public readonly UnlockedProtosDbForUi Unlocked = new UnlockedProtosDbForUi();
        public readonly EntitiesManager Entities = new EntitiesManager();
        public readonly TradeDockManager DockManager = new TradeDockManager();
        public readonly GameLoopEvents Loop = new GameLoopEvents();
        public readonly TradeDockProto DockProto = new TradeDockProto(Ids.Buildings.TradeDock, strings("Trade Dock"));

        public readonly ProductProto Iron = product("Iron");
        public readonly ProductProto Wood = product("Wood");
        public readonly ProductProto Coal = product("Coal");
        /// <summary>
        /// Virtual, so IsStorable is false and a warehouse refuses to be assigned it.
        /// </summary>
        public readonly ProductProto Electricity = new VirtualProductProto(new Proto.ID("Electricity"), strings("Electricity"));
        /// <summary>
        /// Gold is handed to the prototype registrator but never unlocked, unlike the four products
        /// above.
        /// </summary>
        public readonly ProductProto Gold = product("Gold");

        /// <summary>Null without a dock.</summary>
        public readonly TradeDock Dock;
        public readonly List<Storage> Warehouses = new List<Storage>();
        /// <summary>Both null in a headless game.</summary>
        public readonly UiRoot UiRoot;
        public readonly ToolbarHud Toolbar;
        public readonly HarbourPartyMod Mod;

        /// <summary>
        /// Pre-incremented in Frame, so the first frame passed to handlers is 1.
        /// </summary>
        private long m_frame;

        public StandInGame(string save, string seed, bool withDock = true, bool headless = false) {
            foreach (Proto unlocked in new Proto[] { Iron, Wood, Coal, Electricity }) {
                Unlocked.Unlock(unlocked);
            }
            // The dock prototype is always known, but it is unlocked only when a dock exists.
            Protos.Add(DockProto);
            if (withDock) {
                Unlocked.Unlock(DockProto);
                Dock = new TradeDock();
                Dock.StoreProduct(new ProductQuantity(Iron, new Quantity(500)));
                // Without a dock, the manager's TradeDock is never set and Dock stays null.
                DockManager.TradeDock = Dock;
                Entities.Add(Dock);
            }
            // Program lists these as warehouses 1 to 3: 300 wood, 40 coal, and one with no product
            // assigned.
            addWarehouse(Wood, 300);
            addWarehouse(Coal, 40);
            addWarehouse(null, 0);

            var builder = new DependencyResolverBuilder();
            // The loop and entities are registered under their interfaces, the rest under their
            // own classes.
            builder.Register<IGameLoopEvents>(Loop);
            builder.Register<IEntitiesManager>(Entities);
            builder.Register(DockManager);
            builder.Register(Protos);
            builder.Register(Unlocked);
            // A game that cannot say which save it is (save null) registers neither.
            if (save != null) {
                builder.Register(new GameNameConfig { GameName = save });
                builder.Register(new RandomSeedConfig { MasterRandomSeed = seed });
            }
            // A headless game leaves UiRoot and Toolbar null and unregistered.
            if (!headless) {
                UiRoot = new UiRoot(new AssetsDb());
                Toolbar = new ToolbarHud();
                builder.Register(UiRoot);
                builder.Register(Toolbar);
            }

            // Loaded in the game's order.
            Mod = new HarbourPartyMod(new ModManifest { Id = "HarbourParty", Version = "0.8.6a" });
            // All five products, Electricity and Gold included, are offered to the mod's prototype
            // registration.
            Mod.RegisterPrototypes(new ProtoRegistrator(Protos, new[] { Iron, Wood, Coal, Electricity, Gold }));
            Mod.RegisterDependencies(builder, Protos, false);
            // Built after RegisterDependencies so the mod's own registrations are included; both
            // init calls then receive the same resolver.
            DependencyResolver resolver = builder.BuildResolver();
            Mod.EarlyInit(resolver);
            Mod.Initialize(resolver, false);
        }

        /// <summary>One frame of the game loop: input first, then rendering.</summary>
        public void Frame() {
            var time = new GameTime(++m_frame);
            // The same GameTime goes to both events within one frame.
            Loop.InputUpdate.Invoke(time);
            Loop.RenderUpdate.Invoke(time);
        }

        public void Dispose() {
            // Only the mod is disposed; the world objects are simply dropped.
            Mod.Dispose();
        }

        private void addWarehouse(ProductProto stored, int quantity) {
            var warehouse = new Storage(WAREHOUSE_CAPACITY);
            if (stored != null) {
                warehouse.AssignProduct(stored);
                // Quantity is added only after a product is assigned, because AddAsMuchAs adds
                // nothing to a warehouse without one.
                warehouse.AddAsMuchAs(new Quantity(quantity));
            }
            Warehouses.Add(warehouse);
            Entities.Add(warehouse);
        }

        private static ProductProto product(string name) => new ProductProto(new Proto.ID(name), strings(name));

        private static Proto.Str strings(string name) => new Proto.Str(new LocStr(name));
    }
}
