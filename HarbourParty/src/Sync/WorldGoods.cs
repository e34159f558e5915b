/*
 * Moves one product's units between the trade dock, if one exists, and Storage entities, and
 * counts them. Withdraw draws from the dock first, then from storages already assigned to the
 * product. Deposit sends everything to the dock when there is one; otherwise it fills storages
 * assigned to the product, then assigns empty storages that accept it. Storage lists are
 * enumerated lazily from the entities manager on every call.
 */
using System.Collections.Generic;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Cargo;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Products;

namespace HarbourParty.Sync {

    /// <summary>
    /// How the game's goods are counted and moved between this captain's warehouses and dock.
    /// It works through the game's own storage API.
    /// </summary>
    public sealed class WorldGoods {

        readonly IEntitiesManager m_entities;
        readonly TradeDockManager m_tradeDock;

        public WorldGoods(IEntitiesManager entities, TradeDockManager tradeDock) {
            m_entities  = entities;
            m_tradeDock = tradeDock;
        }

        /// <summary>
        /// Null when no dock manager was supplied or the manager holds no dock, which switches
        /// Withdraw, Deposit and CountAvailable to storages only.
        /// </summary>
        TradeDock dock {
            get {
                if (m_tradeDock == null) return null;
                Mafi.Option<TradeDock> value = m_tradeDock.TradeDock;
                return value.HasValue ? value.Value : null;
            }
        }

        /// <summary>
        /// Takes goods out ready to send, from the dock first then from warehouses, returning
        /// how many actually left — possibly fewer than asked for.
        /// </summary>
        public int Withdraw(ProductProto product, int quantity) {
            // Example: ask 100 with the dock holding 30 and two storages holding 50 and 40; the
            // dock gives 30, the first storage 50, the second 20, and 100 is returned.
            int remaining = quantity;

            TradeDock tradeDock = dock;
            if (tradeDock != null) {
                Quantity taken = tradeDock.RemoveAsMuchAs(new ProductQuantity(product, new Quantity(remaining)));
                remaining -= taken.Value;
            }

            foreach (Storage storage in storagesHolding(product)) {
                if (remaining <= 0) break;
                Quantity taken = storage.RemoveAsMuchAs(new Quantity(remaining));
                remaining -= taken.Value;
            }

            // The difference between asked and still remaining is the amount actually removed,
            // possibly 0.
            return quantity - remaining;
        }

        /// <summary>
        /// Puts goods received into the dock, or into a warehouse that already holds that
        /// product, or a free one. Returns how many were stored.
        /// </summary>
        public int Deposit(ProductProto product, int quantity) {
            // A null product or non-positive quantity stores nothing and reports 0.
            if (product == null || quantity <= 0) return 0;
            int remaining = quantity;

            // With a dock present, everything goes there and the full quantity is reported.
            TradeDock tradeDock = dock;
            if (tradeDock != null) {
                tradeDock.StoreProduct(new ProductQuantity(product, new Quantity(remaining)));
                return quantity;
            }

            // Fills storages already assigned to the product before claiming empty ones.
            foreach (Storage storage in storagesHolding(product)) {
                if (remaining <= 0) break;
                Quantity added = storage.AddAsMuchAs(new Quantity(remaining));
                remaining -= added.Value;
            }

            if (remaining > 0) {
                foreach (Storage storage in emptyStoragesAccepting(product)) {
                    if (remaining <= 0) break;
                    // A storage that refuses the assignment is skipped and the next candidate is
                    // tried.
                    if (!storage.AssignProduct(product)) continue;
                    Quantity added = storage.AddAsMuchAs(new Quantity(remaining));
                    remaining -= added.Value;
                }
            }

            // Anything not stored is neither kept nor reported, so callers compare this against
            // what they asked to store.
            return quantity - remaining;
        }

        /// <summary>How many units of a product are on the island right now.</summary>
        public int CountAvailable(ProductProto product) {
            int total = 0;

            TradeDock tradeDock = dock;
            // Dock cargo counts toward the island total alongside storages assigned to the
            // product.
            if (tradeDock != null) total += tradeDock.GetCargoQuantityOf(product).Value;

            foreach (Storage storage in storagesHolding(product)) {
                total += storage.CurrentQuantity.Value;
            }
            return total;
        }

        IEnumerable<Storage> storagesHolding(ProductProto product) {
            foreach (Storage storage in m_entities.GetAllEntitiesOfType<Storage>()) {
                // Matched by product id; storages with no assigned product are left out.
                if (storage.StoredProduct.HasValue && storage.StoredProduct.Value.Id == product.Id)
                    yield return storage;
            }
        }

        IEnumerable<Storage> emptyStoragesAccepting(ProductProto product) {
            foreach (Storage storage in m_entities.GetAllEntitiesOfType<Storage>()) {
                // Only storages with no assigned product and support for this product qualify;
                // Deposit assigns the product before filling one.
                if (!storage.StoredProduct.HasValue && storage.IsProductSupported(product))
                    yield return storage;
            }
        }
    }
}
