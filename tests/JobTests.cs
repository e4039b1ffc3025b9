/*
 * Tests co-op purchasing from the client's side of the plug-in, with the client in the test
 * process and the example host started in a separate process. Console output captured through
 * Session shows the toasts and log lines each step produces. The host process's output shows what
 * the host did. The tests check that the hooks on Checkout are installed only once, and that
 * checkout and licence purchases go to the host only after Join. They also check that purchases
 * stay local after Leave or while CoopBridge.Live is set.
 */
using System.Text.RegularExpressions;
using CardShopCoop.Net;
using HarmonyLib;
using PurchaseOverhaul;
using Xunit;

namespace CardShopCoop.PurchaseOverhaul.Tests
{
    public class JobTests : ShopTest
    {
        [Fact]
        public void ClientBehaviourCreatedByTheSessionInstallsBothHooksOnce()
        {
            string log = Session.Capture(() =>
            {
                // One client is created and left at once and a second is created, so the bridge
                // message is expected twice. Each hooked method must still carry a single Harmony
                // prefix, so hooks do not pile up per client.
                new CoopClient(0, Session.Plugin).Leave();
                using (new CoopClient(0, Session.Plugin))
                {
                    Assert.NotNull(PurchaseOverhaulClientBehaviour.Active);
                }
            });

            Assert.Equal(2, Regex.Matches(log, "Purchase Overhaul co-op bridge installed.").Count);
            Assert.DoesNotContain("Warning", log);
            Assert.Single(Harmony.GetPatchInfo(typeof(Checkout).GetMethod("Place")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(typeof(Checkout).GetMethod("BuyLicense")).Prefixes);
        }

        [Fact]
        public void JoinedClientsCheckoutIsPlacedByTheHost()
        {
            using HostProcess host = new HostProcess();
            using CoopClient client = new CoopClient(host.Port, Session.Plugin);
            Cart.Set(_basic, 5);
            // Before Join the checkout is refused rather than placed locally.
            Assert.False(Checkout.Place(out string message));
            Assert.Equal("Waiting for co-op to finish joining.", message);

            client.Join();
            string log = Session.Capture(() => Assert.True(Checkout.Place(out message)));
            Assert.Equal("Order sent to the host.", message);
            // 5 boxes for $200 is $40 a box, and the host's $1000 drops to $800.
            Assert.Contains("Toast: Ordered 5 x Basic card pack for $200; $800 left.", log);
            host.WaitFor("[purchaseoverhaul] host placed order: Ordered 5 x Basic card pack for $200; $800 left.");
            // The cart is emptied once the host has accepted the order.
            Assert.Empty(Cart.Lines);

            // 9 rare boxes cost $1080, or $120 a box, which is more than the $800 left after the
            // first order. The host refuses, and all 9 boxes stay in the cart.
            Cart.Set(_rare, 9);
            log = Session.Capture(() => Checkout.Place(out message));
            Assert.Contains("Toast: The order costs $1080 but the shop has $800.", log);
            Assert.Equal(9, Cart.Boxes(_rare));
        }

        [Fact]
        public void JoinedClientsLicenceIsBoughtByTheHost()
        {
            using HostProcess host = new HostProcess();
            using CoopClient client = new CoopClient(host.Port, Session.Plugin);
            client.Join();
            Product sleeves = CoopBridge.Find("sleeves");
            string message = null;
            string log = Session.Capture(() => Assert.True(Checkout.BuyLicense(sleeves, out message)));
            Assert.Equal("Licence request sent to the host.", message);
            // The catalogue refresh is expected on the line just before the toast, and carriage
            // returns are stripped so the match holds with either line ending.
            Assert.Contains("Catalogue refreshed.\nToast: Licensed Card sleeves for $300; $700 left.", log.Replace("\r", ""));
            host.WaitFor("[purchaseoverhaul] host bought licence: Licensed Card sleeves for $300; $700 left.");
            // The licence was bought on the host, so the client's own product still reads as
            // unlicensed.
            Assert.False(sleeves.Licensed);

            // A second request is answered as already licensed, and no refresh follows.
            log = Session.Capture(() => Checkout.BuyLicense(sleeves, out message));
            Assert.Contains("Toast: Card sleeves is already licensed.", log);
            Assert.DoesNotContain("Catalogue refreshed.", log);
        }

        [Fact]
        public void CheckoutStaysLocalAfterLeavingCoop()
        {
            using HostProcess host = new HostProcess();
            // No using here, because the test calls Leave itself.
            CoopClient client = new CoopClient(host.Port, Session.Plugin);
            client.Join();
            client.Leave();
            Checkout.Money = 1000;
            Cart.Set(_basic, 2);

            Assert.True(Checkout.Place(out string message));
            // 2 boxes at $40 is $80, taken from the local $1000.
            Assert.Equal("Ordered 2 x Basic card pack for $80; $920 left.", message);
            Assert.Empty(Cart.Lines);
            // The host never logged an order, so the checkout was placed in this process.
            Assert.DoesNotContain("placed order", host.Output);
        }

        [Fact]
        public void CheckoutStaysLocalWhilePurchaseOverhaulsOwnBridgeIsLive()
        {
            using CoopClient client = new CoopClient(0, Session.Plugin);
            Checkout.Money = 1000;
            Cart.Set(_basic, 1);
            CoopBridge.Live = true;
            try
            {
                Assert.True(Checkout.Place(out string message));
                Assert.Equal("Ordered 1 x Basic card pack for $40; $960 left.", message);
            }
            finally
            {
                // Live is process-wide, so it is reset even if an assertion fails.
                CoopBridge.Live = false;
            }
        }
    }
}
