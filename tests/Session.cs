/*
 * Shared test setup. It preloads Purchase Overhaul, captures console output, starts every test
 * with an empty cart and runs the example host as a child process. All of this is process-wide
 * state, which is why tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using CardShopCoop.PurchaseOverhaul;
using PurchaseOverhaul;
using Xunit;

// The hooks, the cart and the active client behaviour are process-wide, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CardShopCoop.PurchaseOverhaul.Tests
{
    internal static class Session
    {
        internal static readonly Assembly Plugin = typeof(PurchaseOverhaulPlugin).Assembly;

        /// <summary>Purchase Overhaul is loaded before the plug-in, as the game loads it.</summary>
        [ModuleInitializer]
        internal static void LoadPurchaseOverhaul()
        {
            // Forces Checkout's static constructor to run when the test module loads, before any
            // test constructs a client.
            RuntimeHelpers.RunClassConstructor(typeof(Checkout).TypeHandle);
        }

        /// <summary>
        /// Console.Out is swapped globally for the duration of the action, and the finally restores
        /// it even when an assertion inside throws.
        /// </summary>
        internal static string Capture(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }

            return writer.ToString();
        }
    }

    /// <summary>Each test starts with an empty cart.</summary>
    public abstract class ShopTest
    {
        /// <summary>
        /// These lookups run before the constructor body, so the products are found before the cart
        /// is cleared.
        /// </summary>
        protected readonly Product _basic = CoopBridge.Find("basic");
        protected readonly Product _rare = CoopBridge.Find("rare");

        protected ShopTest()
        {
            // Cart is static, so lines left by an earlier test would leak into the next one.
            Cart.Lines.Clear();
        }
    }

    /// <summary>The example's host, in its own process as in the game, on a free loopback port.</summary>
    internal sealed class HostProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        internal HostProcess()
        {
            // Binding port 0 lets the system choose a free port, which is read and then released
            // so the host can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Standard input is redirected and never written, so the host's loop stays blocked and
            // serves until it is killed.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            start.ArgumentList.Add("host");
            start.ArgumentList.Add(Port.ToString());
            _process = Process.Start(start);
            // Lines arrive on another thread, so appends and reads both lock the builder.
            _process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            // The constructor returns only once the host reports that it is serving.
            WaitFor("Serving on the loopback address");
        }

        internal int Port { get; }

        internal string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        internal void WaitFor(string text)
        {
            // Polls every 50 ms up to 300 times, about 15 seconds, then lets the assertion report
            // the output.
            for (int i = 0; i < 300 && !Output.Contains(text); i++)
            {
                Thread.Sleep(50);
            }

            Assert.Contains(text, Output);
        }

        public void Dispose()
        {
            // The host is killed because it is never sent quit or the end of its input.
            _process.Kill();
            _process.Dispose();
        }
    }
}
