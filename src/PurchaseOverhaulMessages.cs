using System.Collections.Generic;
using CardShopCoop.Api;
using CardShopCoop.Net;

namespace CardShopCoop.PurchaseOverhaul
{
    /// <summary>
    /// A client's checkout, sent as product ids and box counts for the host
    /// to place through Purchase Overhaul's own checkout.
    /// </summary>
    [NetworkMessage]
    public sealed class PurchaseOrderRequest : ActionMessage
    {
        /// <summary>
        /// Parallel lists: Boxes[i] is the count for ProductIds[i].
        /// </summary>
        public List<string> ProductIds = new List<string>();
        public List<int> Boxes = new List<int>();

        /// <summary>
        /// Runs on the client when the host's answer arrives. With no active client behaviour the
        /// answer is dropped and the cart is left as it was.
        /// </summary>
        public override void OnMerge(ActionResponseMessage response)
        {
            PurchaseOverhaulClientBehaviour behaviour = PurchaseOverhaulClientBehaviour.Active;
            if (behaviour != null)
            {
                behaviour.CompleteOrder(response);
            }
        }
    }

    [NetworkMessage]
    public sealed class PurchaseOrderResult : ActionResponseMessage
    {
        public bool Success;
        public string Message = "";
        /// <summary>
        /// Filled only on an accepted order; these drive which lines the client removes.
        /// </summary>
        public List<string> ProductIds = new List<string>();
        public List<int> Boxes = new List<int>();
    }

    /// <summary>
    /// A client's request for a host-side download licence for one product,
    /// sent as a product id.
    /// </summary>
    [NetworkMessage]
    public sealed class PurchaseLicenseRequest : ActionMessage
    {
        /// <summary>
        /// The stable co-op id from Purchase Overhaul's bridge, looked up again on the host.
        /// </summary>
        public string ProductId = "";

        public override void OnMerge(ActionResponseMessage response)
        {
            PurchaseOverhaulClientBehaviour behaviour = PurchaseOverhaulClientBehaviour.Active;
            if (behaviour != null)
            {
                behaviour.CompleteLicense(response);
            }
        }
    }

    [NetworkMessage]
    public sealed class PurchaseLicenseResult : ActionResponseMessage
    {
        public bool Success;
        public string Message = "";
    }
}
