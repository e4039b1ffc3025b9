/*
 * Reaches Purchase Overhaul's checkout, cart, product lookup, toast and catalogue only through
 * reflection, resolving every member in static initializers by name, parameter types and return
 * type. Probe then decides once whether the required members are all present, and Available,
 * checked by ShouldRoute and the host handlers, reports that decision. The client uses ReadOrder,
 * ProductIdOf and RemoveOrderedLines to turn its cart into ids and counts and later trim it, while
 * the host uses TryPlaceOrder and TryBuyLicense to rebuild products from ids and run the checkout.
 * Failures come back as messages or logged warnings where the code catches them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using CardShopCoop.Api;

namespace CardShopCoop.PurchaseOverhaul
{
    /// <summary>
    /// Purchase Overhaul's cart and checkout, read where co-op only needs
    /// them: the order it places and the confirmation it gives. Probed once,
    /// so a Purchase Overhaul whose internals have moved disables this bridge
    /// rather than the shop.
    /// </summary>
    internal static class PurchaseOverhaulInterop
    {
        private const string AssemblyName = "PurchaseOverhaul";
        private const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Static initializers run in textual order, so each field may use only fields declared
        /// above it: CartLineType needs CartType, CartSet needs ProductType, and ResolvePlaceRemote
        /// needs CheckoutType and CartLineType. Reordering these lines would resolve against nulls.
        /// </summary>
        private static readonly Type CheckoutType = ResolveType("PurchaseOverhaul.Checkout");
        private static readonly Type CartType = ResolveType("PurchaseOverhaul.Cart");
        private static readonly Type CartLineType = CartType != null ? CartType.GetNestedType("Line", BindingFlags.Public) : null;
        private static readonly Type ProductType = ResolveType("PurchaseOverhaul.Product");
        private static readonly Type CatalogueType = ResolveType("PurchaseOverhaul.Catalogue");
        private static readonly Type CoopBridgeType = ResolveType("PurchaseOverhaul.CoopBridge");
        private static readonly Type ToastType = ResolveType("PurchaseOverhaul.Toast");

        private static readonly PropertyInfo CartLines = CartType != null
            ? CartType.GetProperty("Lines", StaticFlags)
            : null;
        /// <summary>
        /// A method whose parameters or return type no longer match leaves its field null, and for
        /// required members that turns Available off.
        /// </summary>
        private static readonly MethodInfo CartSet = ResolveMethod(CartType, "Set", typeof(int), new[] { ProductType, typeof(int) });
        private static readonly MethodInfo CartBoxes = ResolveMethod(CartType, "Boxes", typeof(int), new[] { ProductType });
        private static readonly MethodInfo ValidateMethod = ResolveMethod(CheckoutType, "Validate", typeof(string));
        private static readonly MethodInfo PlaceRemoteMethod = ResolvePlaceRemote();
        private static readonly MethodInfo BuyLicenseMethod = ResolveMethod(CheckoutType, "BuyLicense", typeof(bool), new[] { ProductType, typeof(string).MakeByRefType() });
        private static readonly PropertyInfo CoopBridgeLive = CoopBridgeType != null ? CoopBridgeType.GetProperty("Live", StaticFlags) : null;
        private static readonly MethodInfo ProductId = ResolveMethod(CoopBridgeType, "IdOf", typeof(string), new[] { ProductType });
        private static readonly MethodInfo FindProduct = ResolveMethod(CoopBridgeType, "Find", ProductType, new[] { typeof(string) });
        private static readonly MethodInfo ToastShow = ResolveMethod(ToastType, "Show", typeof(void), new[] { typeof(string) });
        private static readonly MethodInfo CatalogueRefresh = ResolveMethod(CatalogueType, "Refresh", typeof(void));

        private static readonly FieldInfo ProductName = ProductType != null
            ? ProductType.GetField("Name", BindingFlags.Public | BindingFlags.Instance)
            : null;

        /// <summary>
        /// _probed makes Probe run its check once; _available stays false until then, and also when
        /// the checkout type is absent.
        /// </summary>
        private static bool _probed;
        private static bool _available;

        internal static bool Available
        {
            get
            {
                Probe();
                return _available;
            }
        }

        internal static Type CheckoutSurface
        {
            get { return CheckoutType; }
        }

        internal static Type ProductSurface
        {
            get { return ProductType; }
        }

        /// <summary>True while Purchase Overhaul is readable and its own co-op bridge is not live.</summary>
        internal static bool ShouldRoute
        {
            get
            {
                if (!Available)
                {
                    return false;
                }

                try
                {
                    // A missing Live property counts as not live, so routing goes ahead; only a
                    // boxed true hands ordering back to Purchase Overhaul's own bridge. A failed
                    // read turns routing off, leaving the local checkout in place.
                    object live = CoopBridgeLive != null ? CoopBridgeLive.GetValue(null) : null;
                    return !(live is bool && (bool)live);
                }
                catch (Exception ex)
                {
                    CoopLog.Warn("Purchase Overhaul co-op state could not be read: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// The cart Purchase Overhaul would place, as stable product ids and
        /// positive box counts, or a reason it cannot be read.
        /// </summary>
        internal static bool ReadOrder(out List<string> productIds, out List<int> boxes, out string message)
        {
            productIds = new List<string>();
            boxes = new List<int>();

            // Validate returns null or empty when the cart may be placed; any other text is the
            // refusal shown to the player, and no line is read.
            string refusal = ValidateMethod != null ? ValidateMethod.Invoke(null, null) as string : null;
            if (!string.IsNullOrEmpty(refusal))
            {
                message = refusal;
                return false;
            }

            IEnumerable lines = CartLines != null ? CartLines.GetValue(null) as IEnumerable : null;
            if (lines == null)
            {
                message = "Purchase Overhaul's cart is unavailable.";
                return false;
            }

            // Lines without a product or without a positive count are skipped, while a product
            // lacking an id aborts the whole read. Example: lines (A,3), (B,0), (C,2) give ids [A,
            // C] and boxes [3, 2].
            foreach (object line in lines)
            {
                object product = GetField(line, "Product");
                int requested = GetInt(line, "Boxes");
                if (product == null || requested <= 0)
                {
                    continue;
                }

                string id = ProductId != null ? ProductId.Invoke(null, new object[] { product }) as string : null;
                if (string.IsNullOrEmpty(id))
                {
                    message = NameOf(product) + " cannot be ordered in co-op.";
                    return false;
                }

                productIds.Add(id);
                boxes.Add(requested);
            }

            // A cart holding only skipped lines counts as empty.
            if (productIds.Count == 0)
            {
                message = "Nothing in the cart.";
                return false;
            }

            message = null;
            return true;
        }

        /// <summary>
        /// Runs Purchase Overhaul's own host-side order placement for an
        /// ordered cart. Every amount is clamped to between 1 and 5000 boxes
        /// before it reaches the game.
        /// </summary>
        internal static bool TryPlaceOrder(List<string> productIds, List<int> boxes, out string message)
        {
            message = null;
            // Only 1 to 64 lines with matching list lengths are accepted; anything else is refused
            // before any product is looked up.
            if (productIds == null || boxes == null || productIds.Count != boxes.Count
                || productIds.Count == 0 || productIds.Count > 64)
            {
                message = "The order is invalid.";
                return false;
            }

            Type lineType = CartLineType;
            MethodInfo placeRemote = PlaceRemoteMethod;
            if (lineType == null || placeRemote == null)
            {
                message = "Purchase Overhaul's host order path is unavailable.";
                return false;
            }

            // The cart is built as a List of the runtime line type, since PlaceRemote was resolved
            // against exactly that list type.
            IList cart = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(lineType));
            for (int i = 0; i < productIds.Count; i++)
            {
                // Clamp examples: 0 or -2 becomes 1, 9000 becomes 5000, 40 stays 40.
                int count = Math.Max(1, Math.Min(5000, boxes[i]));
                object product = FindProduct != null ? FindProduct.Invoke(null, new object[] { productIds[i] }) : null;
                // One unknown id refuses the whole order; no partial cart is placed.
                if (product == null)
                {
                    message = "An item in the order is unknown to the host.";
                    return false;
                }

                object line = Activator.CreateInstance(lineType);
                SetField(line, "Product", product);
                SetField(line, "Boxes", count);
                cart.Add(line);
            }

            // args[1] stands for PlaceRemote's out string; Invoke writes it back into this array,
            // which is why the array is kept and read after the call.
            object[] args = new object[] { cart, null };
            try
            {
                object result = placeRemote.Invoke(null, args);
                // A result that is not a bool counts as not placed.
                bool placed = result is bool && (bool)result;
                message = args[1] as string;
                return placed;
            }
            catch (Exception ex)
            {
                message = "The host could not complete the order: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Buys a host-side download licence for one product through Purchase
        /// Overhaul's own checkout.
        /// </summary>
        internal static bool TryBuyLicense(string productId, out string message)
        {
            message = null;
            MethodInfo buyLicense = BuyLicenseMethod;
            // An empty id is refused with the same text as a missing method.
            if (buyLicense == null || string.IsNullOrEmpty(productId))
            {
                message = "Purchase Overhaul's licence path is unavailable.";
                return false;
            }

            object product = FindProduct != null ? FindProduct.Invoke(null, new object[] { productId }) : null;
            if (product == null)
            {
                message = "The licence is unknown to the host.";
                return false;
            }

            // Same out-parameter pattern as TryPlaceOrder: args[1] receives BuyLicense's message.
            object[] args = new object[] { product, null };
            try
            {
                object result = buyLicense.Invoke(null, args);
                bool bought = result is bool && (bool)result;
                message = args[1] as string;
                return bought;
            }
            catch (Exception ex)
            {
                message = "The host could not complete the licence purchase: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Drops the ordered boxes from the client's cart once the host has
        /// accepted them. The client's cart is still full and would otherwise
        /// order the same boxes again.
        /// </summary>
        internal static void RemoveOrderedLines(IReadOnlyList<string> productIds, IReadOnlyList<int> boxes)
        {
            if (productIds == null || boxes == null || CartBoxes == null || CartSet == null)
            {
                return;
            }

            // Runs over the shorter of the two lists and skips unknown ids. Each ordered count is
            // subtracted from what the cart holds now and floored at zero: holding 5 with 3
            // ordered leaves 2, holding 2 with 3 ordered leaves 0.
            for (int i = 0; i < productIds.Count && i < boxes.Count; i++)
            {
                object product = FindProduct != null ? FindProduct.Invoke(null, new object[] { productIds[i] }) : null;
                if (product == null)
                {
                    continue;
                }

                // The cart is re-read here, so boxes added after sending survive: holding 7 after
                // the player added 2 to an order of 3 leaves 4.
                object held = CartBoxes.Invoke(null, new[] { product });
                int current = held is int ? (int)held : 0;
                int remaining = Math.Max(0, current - boxes[i]);
                CartSet.Invoke(null, new[] { product, remaining });
            }
        }

        internal static string NameOf(object product)
        {
            // A missing Name field or a null name yields the fallback text used in refusal
            // messages.
            return (ProductName != null ? ProductName.GetValue(product) as string : null) ?? "An item";
        }

        internal static string ProductIdOf(object product)
        {
            // Uses the same IdOf call as ReadOrder, so order and licence requests name products
            // the same way.
            return ProductId != null ? ProductId.Invoke(null, new[] { product }) as string : null;
        }

        internal static void ShowToast(string text)
        {
            // Empty text shows nothing; a missing Show method is silent and a throwing one is only
            // logged, so reporting an outcome does not raise.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            try
            {
                if (ToastShow != null)
                {
                    ToastShow.Invoke(null, new object[] { text });
                }
            }
            catch (Exception ex)
            {
                CoopLog.Warn("Purchase Overhaul toast failed: " + ex.Message);
            }
        }

        internal static void RefreshCatalogue()
        {
            try
            {
                if (CatalogueRefresh != null)
                {
                    CatalogueRefresh.Invoke(null, null);
                }
            }
            catch (Exception ex)
            {
                CoopLog.Warn("Purchase Overhaul catalogue refresh failed: " + ex.Message);
            }
        }

        private static void Probe()
        {
            if (_probed)
            {
                return;
            }

            // Marked before checking, so later calls return at once whatever the outcome and the
            // warning below is written at most once.
            _probed = true;
            // Without the checkout type this returns quietly, leaving _available false and writing
            // no warning.
            if (CheckoutType == null)
            {
                return;
            }

            // ToastShow, CatalogueRefresh, CoopBridgeLive and ProductName are left out because
            // each call site checks them for null, so they do not decide availability.
            _available = CheckoutType != null
                && CartType != null
                && CartLineType != null
                && ProductType != null
                && ValidateMethod != null
                && PlaceRemoteMethod != null
                && BuyLicenseMethod != null
                && CartLines != null
                && CartSet != null
                && CartBoxes != null
                && ProductId != null
                && FindProduct != null;

            if (!_available)
            {
                CoopLog.Warn("Purchase Overhaul is installed but its order surface could not be read; its co-op bridge is disabled.");
            }
        }

        private static Type ResolveType(string typeName)
        {
            try
            {
                // Only the first loaded assembly named PurchaseOverhaul is searched; if it lacks
                // the type, null is returned without trying any other assembly.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name == AssemblyName)
                    {
                        return assembly.GetType(typeName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                CoopLog.Warn("Purchase Overhaul type probe failed for " + typeName + ": " + ex.Message);
            }

            return null;
        }

        private static MethodInfo ResolveMethod(Type type, string name, Type returnType, params Type[] parameters)
        {
            if (type == null)
            {
                return null;
            }

            // A method that exists with a different return type is treated as absent.
            MethodInfo method = type.GetMethod(name, StaticFlags, null, parameters, null);
            return method != null && method.ReturnType == returnType ? method : null;
        }

        private static MethodInfo ResolvePlaceRemote()
        {
            if (CheckoutType == null || CartLineType == null)
            {
                return null;
            }

            // The list type has to be built from the runtime line type before the method can be
            // matched by its parameters.
            Type listType = typeof(List<>).MakeGenericType(CartLineType);
            return ResolveMethod(CheckoutType, "PlaceRemote", typeof(bool), listType, typeof(string).MakeByRefType());
        }

        private static object GetField(object instance, string name)
        {
            // Only public instance fields are seen; a missing field reads as null, and GetInt
            // turns null or a non-int into 0, which ReadOrder then skips.
            FieldInfo field = instance == null ? null : instance.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            return field != null ? field.GetValue(instance) : null;
        }

        private static int GetInt(object instance, string name)
        {
            object value = GetField(instance, name);
            return value is int ? (int)value : 0;
        }

        private static void SetField(object instance, string name, object value)
        {
            // A missing field is silently left unset, keeping the line's default value.
            FieldInfo field = instance == null ? null : instance.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (field != null)
            {
                field.SetValue(instance, value);
            }
        }
    }
}
