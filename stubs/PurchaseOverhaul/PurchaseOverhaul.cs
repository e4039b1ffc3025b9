// Stand-in for the shop mod Purchase Overhaul, which cannot be had here: a small working shop with
// the members the co-op bridge reads by reflection, a handful of products and a starting sum of
// money.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PurchaseOverhaul
{
    public sealed class Product
    {
        public string Name;
        /// <summary>The co-op id; null for a product that co-op cannot name.</summary>
        public string Id;
        public int BoxPrice;
        public int LicensePrice;
        public bool Licensed;
    }

    public static class Catalogue
    {
        public static readonly List<Product> Products = new List<Product>
        {
            new Product { Id = "basic", Name = "Basic card pack", BoxPrice = 40, Licensed = true },
            new Product { Id = "rare", Name = "Rare card pack", BoxPrice = 120, Licensed = true },
            new Product { Id = "sleeves", Name = "Card sleeves", BoxPrice = 25, LicensePrice = 300 },
            new Product { Id = "display", Name = "Display case", BoxPrice = 200, LicensePrice = 5000 },
        };

        /// <summary>Redraws the shop's catalogue screen.</summary>
        public static void Refresh()
        {
            Console.WriteLine("Catalogue refreshed.");
        }
    }

    public static class Cart
    {
        public sealed class Line
        {
            public Product Product;
            public int Boxes;
        }

        public static List<Line> Lines { get; } = new List<Line>();

        /// <summary>Sets the product's boxes; 0 removes its line. Returns the boxes now held.</summary>
        public static int Set(Product product, int boxes)
        {
            Line line = Lines.Find(l => l.Product == product);
            if (boxes == 0)
            {
                Lines.Remove(line);
                return 0;
            }

            if (line == null)
            {
                line = new Line { Product = product };
                Lines.Add(line);
            }

            line.Boxes = boxes;
            return boxes;
        }

        public static int Boxes(Product product)
        {
            Line line = Lines.Find(l => l.Product == product);
            return line != null ? line.Boxes : 0;
        }
    }

    public static class Checkout
    {
        public static int Money = 1000;

        /// <summary>The refusal text, or null when the cart may be placed.</summary>
        public static string Validate()
        {
            return Cart.Lines.Count == 0 ? "Your cart is empty." : null;
        }

        /// <summary>The local checkout: validates, places the cart's lines and empties the cart.</summary>
        public static bool Place(out string message)
        {
            message = Validate();
            if (message != null || !PlaceRemote(new List<Cart.Line>(Cart.Lines), out message))
            {
                return false;
            }

            Cart.Lines.Clear();
            return true;
        }

        public static bool PlaceRemote(List<Cart.Line> lines, out string message)
        {
            Cart.Line unlicensed = lines.Find(l => !l.Product.Licensed);
            if (unlicensed != null)
            {
                message = unlicensed.Product.Name + " is not licensed.";
                return false;
            }

            int cost = lines.Sum(l => l.Product.BoxPrice * l.Boxes);
            if (cost > Money)
            {
                message = "The order costs $" + cost + " but the shop has $" + Money + ".";
                return false;
            }

            Money -= cost;
            message = "Ordered " + string.Join(", ", lines.Select(l => l.Boxes + " x " + l.Product.Name)) + " for $" + cost + "; $" + Money + " left.";
            return true;
        }

        public static bool BuyLicense(Product p, out string message)
        {
            if (p.Licensed)
            {
                message = p.Name + " is already licensed.";
                return false;
            }

            if (p.LicensePrice > Money)
            {
                message = "The licence for " + p.Name + " costs $" + p.LicensePrice + " but the shop has $" + Money + ".";
                return false;
            }

            Money -= p.LicensePrice;
            p.Licensed = true;
            message = "Licensed " + p.Name + " for $" + p.LicensePrice + "; $" + Money + " left.";
            return true;
        }
    }

    /// <summary>Purchase Overhaul's own co-op bridge.</summary>
    public static class CoopBridge
    {
        public static bool Live { get; set; }

        public static string IdOf(Product product)
        {
            return product.Id;
        }

        public static Product Find(string id)
        {
            return Catalogue.Products.Find(p => p.Id == id);
        }
    }

    public static class Toast
    {
        public static void Show(string text)
        {
            Console.WriteLine("Toast: " + text);
        }
    }
}
