// Stand-in for the network meters (no devices here), run by a person:
//   dotnet run --project stubs/MeterStandIn -- [--address 127.0.0.1] [--device 8080] [--cpm 80] [--discovery 30718] [--title "Stand-in Site"]
// Port 80 needs root. Runs until Ctrl+C.
using System;
using System.Net;
using System.Threading;

namespace MeterStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var address = IPAddress.Loopback;
            int devicePort = 8080, cpmPort = 80, discoveryPort = 30718;
            var title = "Stand-in Site";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--address": address = IPAddress.Parse(args[i + 1]); break;
                    case "--device": devicePort = int.Parse(args[i + 1]); break;
                    case "--cpm": cpmPort = int.Parse(args[i + 1]); break;
                    case "--discovery": discoveryPort = int.Parse(args[i + 1]); break;
                    case "--title": title = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }

            using (var standIn = new DeviceStandIn(address, devicePort, cpmPort, discoveryPort, title))
            {
                standIn.Start();
                Console.WriteLine("network device: " + standIn.NetworkDeviceUrl + " (CalriraNetworkDevice.json)");
                Console.WriteLine("CPM: http://" + address + ":" + standIn.CpmHttpPort + "/inputs,false, discovery on udp " + address + ":" + standIn.DiscoveryPort);

                var stopped = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
                stopped.Wait();
            }
            return 0;
        }
    }
}
