using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Application.NDI.VPN.UI;

namespace Application.NDI.VPN.UI.Example
{
    /// <summary>
    /// Starts the bridge and the encoder proxy as the bridge window does, prints every line they
    /// report, and stops them on Enter.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 6 || !Enum.TryParse(args[0], true, out NDIVPNModel.NDIVPNType mode))
            {
                Console.WriteLine("usage: <aggregator|publisher|local> <address> <port> <machine name> <key> <group>");
                return 2;
            }

            // The traced argument lines show the key masked.
            NDIVPNModel.DebugLog = true;
            Trace.Listeners.Add(new ConsoleTraceListener());

            var model = new NDIVPNModel();
            model.NVT = mode;
            model.IpAddr = IPAddress.Parse(args[1]);
            model.Port = int.Parse(args[2]);
            model.MachineName = args[3];
            model.EncryptionKey = args[4];
            model.GroupName = args[5];
            model.NDIDataEventChanged += (s, e) => Console.WriteLine("bridge: " + e.Data);
            model.NDIErrorEventChanged += (s, e) => Console.WriteLine("bridge error: " + e.Error);
            model.NDIProxyDataEventChanged += (s, e) => Console.WriteLine("proxy: " + e.Data);
            model.NDIProxyErrorEventChanged += (s, e) => Console.WriteLine("proxy error: " + e.Error);
            model.AggregatorProcessStartedEventChanged += (s, e) => Console.WriteLine("hub started: " + model.AggregatorStarted);
            model.PublisherProcessStartedEventChanged += (s, e) => Console.WriteLine("sender started: " + model.PublisherStarted);
            model.ProxyHXProcessStartedEventChanged += (s, e) => Console.WriteLine("proxy started: " + model.ProxyStarted);

            model.LaunchVpnApp().Wait();
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();

            if (mode == NDIVPNModel.NDIVPNType.Aggregator)
            {
                model.StopAggregator();
            }
            else if (mode == NDIVPNModel.NDIVPNType.Publisher)
            {
                model.StopPublisher();
            }
            else
            {
                model.StopProxyHX();
            }

            // The programs are asked to exit on a worker thread; their exit clears the flags.
            for (var i = 0; i < 100 && (model.ProxyStarted || model.AggregatorStarted || model.PublisherStarted); i++)
            {
                Thread.Sleep(100);
            }
            model.FreeAllUnmanagedData();
            return 0;
        }
    }
}
