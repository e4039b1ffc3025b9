/*
 * Handles a client's order and licence requests on the host by running Purchase Overhaul's
 * checkout through PurchaseOverhaulInterop and answering with a result message. A rejection meant
 * for the player carries a result payload repeating the same text, while a null request is
 * rejected without one, so the client shows its own default text.
 */
using CardShopCoop.Api;
using CardShopCoop.Attributes;
using CardShopCoop.Net;

namespace CardShopCoop.PurchaseOverhaul
{
    /// <summary>
    /// Performs the purchase for a joined client through Purchase Overhaul's
    /// own checkout, and answers with the outcome so the client can update
    /// its cart and show the result.
    /// </summary>
    [ServerBehaviour]
    public sealed class PurchaseOverhaulHostBehaviour : CoopBehaviour
    {
        [MessageHandler]
        private ActionOutcome HandleOrder(CoopMessageContext context, PurchaseOrderRequest message)
        {
            if (message == null)
            {
                return ActionOutcome.Reject("order is missing");
            }

            // Checked per request: Available probes lazily and stays false when the checkout
            // cannot be read.
            if (!PurchaseOverhaulInterop.Available)
            {
                return ActionOutcome.Reject(
                    "Purchase Overhaul is not installed on the host.",
                    new PurchaseOrderResult
                    {
                        Success = false,
                        Message = "Purchase Overhaul is not installed on the host.",
                    });
            }

            string reply;
            // TryPlaceOrder refuses mismatched, empty or over-64-line orders and clamps each box
            // count; its message, when present, becomes the client's toast, otherwise a default
            // text is used.
            if (!PurchaseOverhaulInterop.TryPlaceOrder(message.ProductIds, message.Boxes, out reply))
            {
                string text = string.IsNullOrEmpty(reply) ? "The host refused the order." : reply;
                return ActionOutcome.Reject(
                    text,
                    new PurchaseOrderResult { Success = false, Message = text });
            }

            string accepted = string.IsNullOrEmpty(reply) ? "Order placed." : reply;
            CoopLog.Info("[purchaseoverhaul] host placed order: " + accepted);
            // The requested ids and counts are echoed unchanged, not the clamped ones, so the
            // client subtracts what it asked for: a request for 6000 boxes is placed as 5000 but
            // takes 6000 off the client's cart, floored at zero.
            return ActionOutcome.Applied(new PurchaseOrderResult
            {
                Success = true,
                Message = accepted,
                ProductIds = message.ProductIds,
                Boxes = message.Boxes,
            });
        }

        [MessageHandler]
        private ActionOutcome HandleLicense(CoopMessageContext context, PurchaseLicenseRequest message)
        {
            if (message == null)
            {
                return ActionOutcome.Reject("licence request is missing");
            }

            if (!PurchaseOverhaulInterop.Available)
            {
                return ActionOutcome.Reject(
                    "Purchase Overhaul is not installed on the host.",
                    new PurchaseLicenseResult
                    {
                        Success = false,
                        Message = "Purchase Overhaul is not installed on the host.",
                    });
            }

            string reply;
            // Same reply rules as for orders; an empty product id is refused inside TryBuyLicense.
            if (!PurchaseOverhaulInterop.TryBuyLicense(message.ProductId, out reply))
            {
                string text = string.IsNullOrEmpty(reply) ? "The host refused the licence." : reply;
                return ActionOutcome.Reject(
                    text,
                    new PurchaseLicenseResult { Success = false, Message = text });
            }

            string accepted = string.IsNullOrEmpty(reply) ? "Licence bought." : reply;
            CoopLog.Info("[purchaseoverhaul] host bought licence: " + accepted);
            return ActionOutcome.Applied(new PurchaseLicenseResult
            {
                Success = true,
                Message = accepted,
            });
        }
    }
}
