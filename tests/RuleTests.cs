/*
 * Tests the rules that PurchaseOverhaulInterop applies on each side without any network. The host
 * side clamps box counts and refuses empty, oversized or unknown requests without charging. The
 * client side reads the cart into parallel id and box lists and trims the cart after an order.
 */
using System.Collections.Generic;
using System.Linq;
using PurchaseOverhaul;
using Xunit;

namespace CardShopCoop.PurchaseOverhaul.Tests
{
    public class RuleTests : ShopTest
    {
        [Fact]
        public void HostClampsBoxesAndRefusesInvalidOrUnknownRequests()
        {
            // Money is set high so that the clamped order is affordable.
            Checkout.Money = 1000000;
            // Boxes of 0 and -3 become 1, 9000 becomes 5000, and 40 stays 40. That is 5042 boxes
            // at $40, or $201680.
            Assert.True(PurchaseOverhaulInterop.TryPlaceOrder(new List<string> { "basic", "basic", "basic", "basic" }, new List<int> { 0, -3, 9000, 40 }, out string message));
            Assert.StartsWith("Ordered 1 x Basic card pack, 1 x Basic card pack, 5000 x Basic card pack, 40 x Basic card pack for $201680;", message);

            Assert.False(PurchaseOverhaulInterop.TryPlaceOrder(new List<string>(), new List<int>(), out message));
            Assert.Equal("The order is invalid.", message);
            // 65 lines are refused as invalid.
            Assert.False(PurchaseOverhaulInterop.TryPlaceOrder(Enumerable.Repeat("basic", 65).ToList(), Enumerable.Repeat(1, 65).ToList(), out message));
            Assert.Equal("The order is invalid.", message);

            // Money is recorded to show that a refused order charges nothing, even though its
            // first item is known.
            int money = Checkout.Money;
            Assert.False(PurchaseOverhaulInterop.TryPlaceOrder(new List<string> { "basic", "nothing" }, new List<int> { 1, 1 }, out message));
            Assert.Equal("An item in the order is unknown to the host.", message);
            Assert.Equal(money, Checkout.Money);

            Assert.False(PurchaseOverhaulInterop.TryBuyLicense("nothing", out message));
            Assert.Equal("The licence is unknown to the host.", message);
        }

        [Fact]
        public void ClientCartIsReadAndTrimmedByTheRules()
        {
            Cart.Set(_basic, 3);
            // A zero-box line is added directly to the list, and ReadOrder leaves it out.
            Cart.Lines.Add(new Cart.Line { Product = _rare, Boxes = 0 });
            Assert.True(PurchaseOverhaulInterop.ReadOrder(out List<string> ids, out List<int> boxes, out string message));
            Assert.Equal(new[] { "basic" }, ids);
            Assert.Equal(new[] { 3 }, boxes);

            // A product with no Id set cannot be sent to the host, so the whole read fails.
            Cart.Set(new Product { Name = "Loose cards" }, 1);
            Assert.False(PurchaseOverhaulInterop.ReadOrder(out ids, out boxes, out message));
            Assert.Equal("Loose cards cannot be ordered in co-op.", message);

            Cart.Lines.Clear();
            Cart.Set(_basic, 10);
            Cart.Set(_rare, 3);
            // Ordered boxes are subtracted: basic goes from 10 to 6, and rare's 3 minus 5 ends at
            // 0 rather than below it.
            PurchaseOverhaulInterop.RemoveOrderedLines(new[] { "basic", "rare" }, new[] { 4, 5 });
            Assert.Equal(6, Cart.Boxes(_basic));
            Assert.Equal(0, Cart.Boxes(_rare));
        }
    }
}
