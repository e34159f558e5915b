// Stands in for the game's API (mods, prototypes, products, entities, storages and the trade dock,
// the game loop and the save's settings): a plain replacement with the members HarbourParty calls.
// Warehouses and the dock really hold and move quantities; the loop's events call their handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;
using Mafi.Core.GameLoop;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace Mafi.Core {
    public sealed class RandomSeedConfig {
        public string MasterRandomSeed;
    }
}

namespace Mafi.Core.Game {
    public sealed class GameNameConfig {
        public string GameName;
    }
}

namespace Mafi.Core.GameLoop {
    public readonly struct GameTime {
        public readonly long Frame;

        public GameTime(long frame) { Frame = frame; }
    }

    /// <summary>
    /// One of the loop's events. Handlers added or removed while it fires take effect from the
    /// next time it fires.
    /// </summary>
    public sealed class GameLoopEvent {
        private readonly List<KeyValuePair<object, Action<GameTime>>> m_handlers = new List<KeyValuePair<object, Action<GameTime>>>();

        public void AddNonSaveable<T>(T owner, Action<GameTime> handler) where T : class {
            m_handlers.Add(new KeyValuePair<object, Action<GameTime>>(owner, handler));
        }

        public void RemoveNonSaveable<T>(T owner, Action<GameTime> handler) where T : class {
            m_handlers.RemoveAll(pair => pair.Key == owner && pair.Value == handler);
        }

        public void Invoke(GameTime time) {
            foreach (KeyValuePair<object, Action<GameTime>> pair in m_handlers.ToArray()) {
                pair.Value(time);
            }
        }
    }

    public interface IGameLoopEvents {
        GameLoopEvent InputUpdate { get; }
        GameLoopEvent RenderUpdate { get; }
    }

    public sealed class GameLoopEvents : IGameLoopEvents {
        public GameLoopEvent InputUpdate { get; } = new GameLoopEvent();
        public GameLoopEvent RenderUpdate { get; } = new GameLoopEvent();
    }
}

namespace Mafi.Core.Prototypes {
    public abstract class Proto {
        public readonly struct ID : IEquatable<ID> {
            public readonly string Value;

            public ID(string value) { Value = value; }

            public bool Equals(ID other) => Value == other.Value;

            public override bool Equals(object obj) => obj is ID other && Equals(other);

            public override int GetHashCode() => Value?.GetHashCode() ?? 0;

            public static bool operator ==(ID a, ID b) => a.Equals(b);

            public static bool operator !=(ID a, ID b) => !a.Equals(b);
        }

        public sealed class Str {
            public readonly LocStr Name;

            public Str(LocStr name) { Name = name; }
        }

        public ID Id { get; }
        public Str Strings { get; }

        protected Proto(ID id, Str strings) {
            Id = id;
            Strings = strings;
        }
    }

    public sealed class ProtosDb {
        private readonly List<Proto> m_protos = new List<Proto>();

        public void Add(Proto proto) { m_protos.Add(proto); }

        public IEnumerable<T> All<T>() where T : Proto => m_protos.OfType<T>();

        public bool TryGetProto<T>(Proto.ID id, out T proto) where T : Proto {
            proto = All<T>().FirstOrDefault(p => p.Id == id);
            return proto != null;
        }
    }

    /// <summary>The prototypes the player has unlocked so far, as the UI sees them.</summary>
    public sealed class UnlockedProtosDbForUi {
        private readonly HashSet<Proto> m_unlocked = new HashSet<Proto>();

        public void Unlock(Proto proto) { m_unlocked.Add(proto); }

        public bool IsUnlocked(Proto proto) => m_unlocked.Contains(proto);
    }
}

namespace Mafi.Core.Products {
    public class ProductProto : Proto {
        public bool IsStorable { get; }

        public ProductProto(ID id, Str strings, bool isStorable = true) : base(id, strings) {
            IsStorable = isStorable;
        }
    }

    public sealed class VirtualProductProto : ProductProto {
        public VirtualProductProto(ID id, Str strings) : base(id, strings, false) { }
    }

    public readonly struct ProductQuantity {
        public readonly ProductProto Product;
        public readonly Quantity Quantity;

        public ProductQuantity(ProductProto product, Quantity quantity) {
            Product = product;
            Quantity = quantity;
        }
    }
}

namespace Mafi.Core.Entities {
    public interface IEntitiesManager {
        IEnumerable<T> GetAllEntitiesOfType<T>() where T : class;
    }

    public sealed class EntitiesManager : IEntitiesManager {
        private readonly List<object> m_entities = new List<object>();

        public void Add(object entity) { m_entities.Add(entity); }

        public IEnumerable<T> GetAllEntitiesOfType<T>() where T : class => m_entities.OfType<T>();
    }
}

namespace Mafi.Core.Buildings.Storages {
    /// <summary>A warehouse: holds one storable product at a time, up to its capacity.</summary>
    public sealed class Storage {
        private readonly int m_capacity;

        public Storage(int capacity) { m_capacity = capacity; }

        public Option<ProductProto> StoredProduct { get; private set; }
        public Quantity CurrentQuantity { get; private set; }

        public bool IsProductSupported(ProductProto product) => product.IsStorable;

        public bool AssignProduct(ProductProto product) {
            if (StoredProduct.HasValue || !IsProductSupported(product)) {
                return false;
            }
            StoredProduct = product;
            return true;
        }

        public Quantity AddAsMuchAs(Quantity quantity) {
            int added = StoredProduct.HasValue ? Math.Max(0, Math.Min(quantity.Value, m_capacity - CurrentQuantity.Value)) : 0;
            CurrentQuantity = new Quantity(CurrentQuantity.Value + added);
            return new Quantity(added);
        }

        public Quantity RemoveAsMuchAs(Quantity quantity) {
            int removed = Math.Max(0, Math.Min(quantity.Value, CurrentQuantity.Value));
            CurrentQuantity = new Quantity(CurrentQuantity.Value - removed);
            return new Quantity(removed);
        }
    }
}

namespace Mafi.Core.Buildings.Cargo {
    public sealed class TradeDockProto : Proto {
        public TradeDockProto(ID id, Str strings) : base(id, strings) { }
    }

    /// <summary>The trade dock's cargo, by product; it takes all it is given.</summary>
    public sealed class TradeDock {
        private readonly Dictionary<ProductProto, int> m_cargo = new Dictionary<ProductProto, int>();

        public void StoreProduct(ProductQuantity pq) {
            m_cargo[pq.Product] = GetCargoQuantityOf(pq.Product).Value + pq.Quantity.Value;
        }

        public Quantity RemoveAsMuchAs(ProductQuantity pq) {
            int removed = Math.Max(0, Math.Min(pq.Quantity.Value, GetCargoQuantityOf(pq.Product).Value));
            m_cargo[pq.Product] = GetCargoQuantityOf(pq.Product).Value - removed;
            return new Quantity(removed);
        }

        public Quantity GetCargoQuantityOf(ProductProto product) {
            return new Quantity(m_cargo.TryGetValue(product, out int quantity) ? quantity : 0);
        }
    }

    public sealed class TradeDockManager {
        public Option<TradeDock> TradeDock { get; set; }
    }
}

namespace Mafi.Base {
    public static class Ids {
        public static class Buildings {
            public static readonly Proto.ID TradeDock = new Proto.ID("TradeDock");
        }
    }
}

namespace Mafi.Core.Mods {
    public sealed class ModManifest {
        public string Id;
        public string Version;
    }

    public sealed class ModJsonConfig {
        public ModJsonConfig(IMod mod) { }
    }

    /// <summary>Registers the game's prototypes; the host says which products the game has.</summary>
    public sealed class ProtoRegistrator {
        private readonly ProtosDb m_protosDb;
        private readonly IEnumerable<ProductProto> m_products;

        public ProtoRegistrator(ProtosDb protosDb, IEnumerable<ProductProto> products) {
            m_protosDb = protosDb;
            m_products = products;
        }

        public void RegisterAllProducts() {
            foreach (ProductProto product in m_products) {
                m_protosDb.Add(product);
            }
        }
    }

    public interface IMod {
        ModManifest Manifest { get; }
        bool IsUiOnly { get; }
        Option<IConfig> ModConfig { get; set; }
        ModJsonConfig JsonConfig { get; }

        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
        void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues);
    }
}
