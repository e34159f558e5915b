/*
 * Checks how WorldGoods moves products between a built test game's dock and its warehouses.
 * Withdraw drains the dock first, Deposit prefers the dock, and without a dock Deposit fills
 * warehouses in a fixed order.
 */
using HarbourParty.Example;
using HarbourParty.Sync;
using Mafi;
using Mafi.Core.Products;
using Xunit;

namespace HarbourParty.Tests {
    public sealed class WorldGoodsTests {
        [Fact]
        public void WithdrawTakesFromTheDockFirstThenWarehouses() {
            var game = new StandInGame("Withdraw", "1");
            var goods = new WorldGoods(game.Entities, game.DockManager);
            game.Dock.StoreProduct(new ProductQuantity(game.Coal, new Quantity(10)));

            // The 10 from the dock plus 20 from warehouse 1 make 30. The next call returns only
            // 20, so warehouse 1 began with 40 and was the only other coal.
            Assert.Equal(30, goods.Withdraw(game.Coal, 30));
            Assert.Equal((0, 20), (game.Dock.GetCargoQuantityOf(game.Coal).Value, game.Warehouses[1].CurrentQuantity.Value));
            Assert.Equal(20, goods.Withdraw(game.Coal, 100));
            Assert.Equal(0, goods.CountAvailable(game.Coal));

            Assert.Equal(5000, goods.Deposit(game.Wood, 5000));
            Assert.Equal(5000, game.Dock.GetCargoQuantityOf(game.Wood).Value);
        }

        [Fact]
        public void WithoutADockDepositFillsHoldingWarehousesThenEmptyOnesThatAcceptTheProduct() {
            var game = new StandInGame("Deposit", "1", withDock: false);
            var goods = new WorldGoods(game.Entities, game.DockManager);

            Assert.Equal(0, goods.Deposit(game.Electricity, 10));
            // The numbers fit warehouse 1 starting with 40 coal and holding at most 1000. It takes
            // 960, the empty warehouse 2 takes 40, and later it takes 960 more, which gives 2000
            // in total.
            Assert.Equal(1000, goods.Deposit(game.Coal, 1000));
            Assert.Equal(1000, game.Warehouses[1].CurrentQuantity.Value);
            Assert.Equal((game.Coal, 40), (game.Warehouses[2].StoredProduct.Value, game.Warehouses[2].CurrentQuantity.Value));
            Assert.Equal(960, goods.Deposit(game.Coal, 5000));
            Assert.Equal(2000, goods.CountAvailable(game.Coal));
        }
    }
}
