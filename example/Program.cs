// The host's part for trying the plug-in: the game with Purchase Overhaul's shop, BepInEx's loading
// of the plug-in and the co-op lobby. `host [port]` serves; `client [port]` reads commands.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using CardShopCoop.Net;
using PurchaseOverhaul;

// Runs the shop either as the co-op host or as a client driven by console commands, after printing
// Purchase Overhaul's money and products and loading the co-op plug-in the way BepInEx would. The
// plug-in assembly is loaded by name, and the first type carrying the BepInPlugin attribute is
// constructed. That assembly is then handed to CoopHost or CoopClient. A mode other than host or
// client prints the usage and exits with 2, and a port that is not numeric makes int.Parse throw.
string mode = args.Length > 0 ? args[0] : "";
int port = args.Length > 1 ? int.Parse(args[1]) : 7777;
if (mode != "host" && mode != "client")
{
    Console.WriteLine("usage: example host|client [port]");
    return 2;
}

// The game loads Purchase Overhaul before this plug-in.
Console.WriteLine("Purchase Overhaul: $" + Checkout.Money + "; products " + string.Join(", ", Catalogue.Products.Select(p => p.Id)));
Assembly plugin = Assembly.Load("CardShopCoop.PurchaseOverhaul");
// First throws if no type in the assembly carries the attribute.
Type pluginType = plugin.GetTypes().First(t => t.IsDefined(typeof(BepInPlugin), false));
BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
Console.WriteLine("Loading [" + metadata.Name + " " + metadata.Version + "]");
Activator.CreateInstance(pluginType);

if (mode == "host")
{
    // Disposing the host when this block ends is what stops serving.
    using (new CoopHost(port, plugin))
    {
        Console.WriteLine("Serving on the loopback address, port " + port + ".");
        // The empty loop only blocks until a line reading quit, ignoring surrounding spaces, or
        // the end of input.
        for (string line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
        {
        }
    }

    return 0;
}

CoopClient client = new CoopClient(port, plugin);
for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
{
    // Repeated spaces are dropped, so a blank line yields no words and falls through to the help
    // text.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A missing word, a non-numeric box count or an unknown product throws, and the catch below
    // prints it and keeps the loop running.
    try
    {
        switch (words.FirstOrDefault())
        {
            case "join":
                client.Join();
                Console.WriteLine("Joined the host on port " + port + ".");
                break;
            case "cart":
                Product product = Find(words[1]);
                // The count is added to the boxes already in the cart: cart basic 3 followed by
                // cart basic 2 leaves 5 boxes, and a negative count takes boxes away.
                Cart.Set(product, Cart.Boxes(product) + int.Parse(words[2]));
                PrintCart();
                break;
            case "checkout":
                bool placed = Checkout.Place(out string message);
                Console.WriteLine("checkout: " + placed + ", " + message);
                PrintCart();
                break;
            case "license":
                bool bought = Checkout.BuyLicense(Find(words[1]), out string licenseMessage);
                Console.WriteLine("license: " + bought + ", " + licenseMessage);
                break;
            case "leave":
                client.Leave();
                Console.WriteLine("Left co-op.");
                break;
            case "quit":
                client.Leave();
                return 0;
            default:
                Console.WriteLine("commands: join, cart <id> <boxes>, checkout, license <id>, leave, quit");
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("error: " + ex.Message);
    }
}

// Reached on end of input, which leaves co-op just as quit does.
client.Leave();
return 0;

static Product Find(string id)
{
    // Lookup goes through CoopBridge, and an unknown id becomes an ArgumentException for the
    // command loop to print.
    return CoopBridge.Find(id) ?? throw new ArgumentException("unknown product " + id);
}

static void PrintCart()
{
    Console.WriteLine("Cart: " + (Cart.Lines.Count == 0 ? "empty" : string.Join(", ", Cart.Lines.Select(l => l.Boxes + " x " + l.Product.Name))));
}
