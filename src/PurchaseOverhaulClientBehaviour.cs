/*
 * Replaces Purchase Overhaul's order placement and licence purchase on a joined client with
 * requests to the host. OnEnable makes the first enabled instance the shared static _active and
 * installs Harmony prefixes on the checkout's Place and BuyLicense, which send ids and box counts
 * through Context.Send instead of running the originals. The host's answer returns through the
 * request messages' OnMerge, which calls CompleteOrder or CompleteLicense on Active to trim the
 * cart or refresh the catalogue and show a toast. Once _active is cleared, both prefixes fall
 * through to the original methods.
 */
using System;
using System.Collections.Generic;
using CardShopCoop.Api;
using CardShopCoop.Attributes;
using HarmonyLib;
using UnityEngine;

namespace CardShopCoop.PurchaseOverhaul
{
    /// <summary>
    /// Routes the joined player's ordering to the host instead of placing it
    /// locally. Purchase Overhaul's order placement and licence purchase are
    /// replaced by requests to the host, which runs Purchase Overhaul's own
    /// checkout; the host's answer is shown through Purchase Overhaul's own
    /// toast.
    /// </summary>
    [ClientBehaviour]
    public sealed class PurchaseOverhaulClientBehaviour : CoopBehaviour
    {
        /// <summary>
        /// The single instance whose prefixes act; the static prefixes reach instance state such as
        /// Context only through this field.
        /// </summary>
        private static PurchaseOverhaulClientBehaviour _active;

        internal static PurchaseOverhaulClientBehaviour Active
        {
            get { return _active; }
        }

        private void OnEnable()
        {
            // A second enabled instance leaves the first in charge and installs nothing, so
            // patching does not happen again while one instance is active.
            if (_active != null)
            {
                return;
            }

            try
            {
                // _active is set before patching so a prefix firing at once already finds it; if
                // patching throws, the catch clears it so a later OnEnable can try again.
                _active = this;
                ApplyPatches();
            }
            catch
            {
                if (ReferenceEquals(_active, this))
                {
                    _active = null;
                }

                throw;
            }
        }

        internal void Shutdown()
        {
            // Only the active instance clears the slot. The Harmony patches stay installed, but
            // with _active null both prefixes return true and the original methods run.
            if (!ReferenceEquals(_active, this))
            {
                return;
            }

            _active = null;
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        private void ApplyPatches()
        {
            if (!PurchaseOverhaulInterop.Available)
            {
                // Not installed, or its API is unreadable: leave the shop untouched.
                return;
            }

            // Both patches are attempted before either result is judged, so a failure on one does
            // not keep the other from being tried.
            bool ordered = TryPatch(
                PurchaseOverhaulInterop.CheckoutSurface,
                "Place",
                new HarmonyMethod(typeof(PurchaseOverhaulClientBehaviour), "PlacePrefix"),
                null,
                typeof(string).MakeByRefType());

            bool licensed = TryPatch(
                PurchaseOverhaulInterop.CheckoutSurface,
                "BuyLicense",
                new HarmonyMethod(typeof(PurchaseOverhaulClientBehaviour), "BuyLicensePrefix"),
                null,
                PurchaseOverhaulInterop.ProductSurface,
                typeof(string).MakeByRefType());

            if (ordered && licensed)
            {
                CoopLog.Info("Purchase Overhaul co-op bridge installed.");
            }
            else
            {
                CoopLog.Warn("Purchase Overhaul co-op bridge is incomplete (order=" + ordered + ", licence=" + licensed + "); some purchases may stay local.");
            }
        }

        // -- client checkout redirect -----------------------------------

        private static bool PlacePrefix(out string message, ref bool __result)
        {
            // Harmony prefix: returning true runs the original Place, while returning false skips
            // it and makes __result its return value, with message filling its out parameter.
            // Routing stops when no instance is active or when ShouldRoute is false, for example
            // because Purchase Overhaul's own co-op bridge is live.
            PurchaseOverhaulClientBehaviour behaviour = _active;
            if (behaviour == null || !PurchaseOverhaulInterop.ShouldRoute)
            {
                message = null;
                return true;
            }

            __result = behaviour.TrySendOrder(out message);
            return false;
        }

        /// <summary>
        /// Same contract as PlacePrefix; p is the product BuyLicense was called with and is
        /// forwarded unchanged.
        /// </summary>
        private static bool BuyLicensePrefix(object p, out string message, ref bool __result)
        {
            PurchaseOverhaulClientBehaviour behaviour = _active;
            if (behaviour == null || !PurchaseOverhaulInterop.ShouldRoute)
            {
                message = null;
                return true;
            }

            __result = behaviour.TrySendLicense(p, out message);
            return false;
        }

        private bool CanSend(out string message)
        {
            // Each check returns a player-facing reason through message, which the prefix hands
            // back as the checkout's own message; a client still joining is told to wait instead
            // of getting a send failure.
            if (Context == null || !Context.InGame)
            {
                message = "Waiting for co-op to finish joining.";
                return false;
            }

            if (Context.Host == null)
            {
                message = "Not connected to the host.";
                return false;
            }

            message = null;
            return true;
        }

        private bool TrySendOrder(out string message)
        {
            if (!CanSend(out message))
            {
                return false;
            }

            List<string> productIds;
            List<int> boxes;
            // ReadOrder's refusal, such as Validate's reason or an item without an id, is passed
            // on unchanged as the message.
            if (!PurchaseOverhaulInterop.ReadOrder(out productIds, out boxes, out message))
            {
                return false;
            }

            PurchaseOrderRequest request = new PurchaseOrderRequest
            {
                ProductIds = productIds,
                Boxes = boxes,
            };

            try
            {
                // A throwing send becomes a false result carrying the exception text, so the
                // checkout sees a failed order and not an exception.
                Context.Send(request);
            }
            catch (Exception ex)
            {
                message = "The order could not be sent: " + ex.Message;
                CoopLog.Warn(message);
                return false;
            }

            // The ordered lines leave the cart only once the host has accepted
            // them, so the cart stays exactly as the player left it until the host rules.
            message = "Order sent to the host.";
            // True here only means the request left the client; the outcome arrives later in
            // CompleteOrder.
            return true;
        }

        private bool TrySendLicense(object product, out string message)
        {
            if (!CanSend(out message))
            {
                return false;
            }

            if (product == null)
            {
                message = "No item.";
                return false;
            }

            // An empty id means the host would have nothing to look the product up by, so no
            // request is sent.
            string productId = PurchaseOverhaulInterop.ProductIdOf(product);
            if (string.IsNullOrEmpty(productId))
            {
                message = PurchaseOverhaulInterop.NameOf(product) + " cannot be licensed in co-op.";
                return false;
            }

            PurchaseLicenseRequest request = new PurchaseLicenseRequest { ProductId = productId };
            try
            {
                Context.Send(request);
            }
            catch (Exception ex)
            {
                message = "The licence request could not be sent: " + ex.Message;
                CoopLog.Warn(message);
                return false;
            }

            message = "Licence request sent to the host.";
            return true;
        }

        internal void CompleteOrder(ActionResponseMessage response)
        {
            // The cast gives null when the host replied without a PurchaseOrderResult payload, as
            // it does for a missing order, and the default text is then shown. Success and not
            // Rejected are both required before any cart line is touched.
            PurchaseOrderResult result = response as PurchaseOrderResult;
            if (result != null && result.Success && !result.Rejected)
            {
                // Lines are removed only on acceptance and before the toast, using the ids and
                // counts the host echoed back.
                PurchaseOverhaulInterop.RemoveOrderedLines(result.ProductIds, result.Boxes);
                PurchaseOverhaulInterop.ShowToast(result.Message);
                return;
            }

            // Only a null message falls back to the default text; an empty one shows nothing,
            // because ShowToast ignores empty text.
            PurchaseOverhaulInterop.ShowToast((result != null ? result.Message : null) ?? "The host rejected the order.");
        }

        internal void CompleteLicense(ActionResponseMessage response)
        {
            PurchaseLicenseResult result = response as PurchaseLicenseResult;
            if (result != null && result.Success && !result.Rejected)
            {
                // The catalogue is refreshed only on acceptance; a failed refresh is caught and
                // logged inside RefreshCatalogue.
                PurchaseOverhaulInterop.RefreshCatalogue();
                PurchaseOverhaulInterop.ShowToast(result.Message);
                return;
            }

            PurchaseOverhaulInterop.ShowToast((result != null ? result.Message : null) ?? "The host rejected the licence.");
        }
    }
}
