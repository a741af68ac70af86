// Stand-in for the network meters (no devices here), for a person (Program) or a test in-process:
// starts the HTTP JSON network device, the CPM meter's HTTP pages and its XPort discovery responder
// on one local address, and remembers the last body served per path so a caller can compare.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MeterStandIn
{
    public sealed class DeviceStandIn : IDisposable
    {
        private readonly Stopwatch clock = new Stopwatch();
        private readonly ConcurrentDictionary<string, string> lastServed = new ConcurrentDictionary<string, string>();
        private readonly IPAddress address;
        private readonly HttpServer networkDeviceServer;
        private readonly HttpServer cpmServer;
        private readonly CpmMeter cpm;
        private readonly int requestedDiscoveryPort;
        private UdpClient discovery;

        /// <summary>
        /// Port 0 lets the system pick a free port; the ports bound are read back after Start.
        /// The CPM client always asks port 80 of the address that answered the discovery.
        /// </summary>
        public DeviceStandIn(IPAddress address, int networkDevicePort, int cpmHttpPort, int discoveryPort, string siteTitle = "Stand-in Site")
        {
            this.address = address;
            this.requestedDiscoveryPort = discoveryPort;
            var networkDevice = new NetworkDevice("ND-0001", Seconds);
            this.cpm = new CpmMeter(siteTitle, "CPM-0001", Seconds);
            this.networkDeviceServer = new HttpServer(address, networkDevicePort, "application/json", path => Remember(path, networkDevice.Serve(path)));
            this.cpmServer = new HttpServer(address, cpmHttpPort, "text/xml", path => Remember(path, cpm.Serve(path)));
        }

        public int NetworkDevicePort => networkDeviceServer.Port;
        public int CpmHttpPort => cpmServer.Port;
        public int DiscoveryPort => ((IPEndPoint)discovery.Client.LocalEndPoint).Port;

        /// <summary>
        /// The base URL a network device connection takes.
        /// </summary>
        public string NetworkDeviceUrl => "http://" + address + ":" + NetworkDevicePort + "/";

        /// <summary>
        /// The last body served for the path (e.g. "data/live", "inputs"), or null.
        /// </summary>
        public string LastServed(string path)
        {
            return lastServed.TryGetValue(path, out var body) ? body : null;
        }

        public void Start()
        {
            clock.Start();
            networkDeviceServer.Start();
            cpmServer.Start();
            discovery = new UdpClient(new IPEndPoint(address, requestedDiscoveryPort));
            _ = AnswerDiscovery(discovery);
        }

        public void Stop()
        {
            networkDeviceServer.Stop();
            cpmServer.Stop();
            discovery?.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        private double Seconds()
        {
            return clock.Elapsed.TotalSeconds;
        }

        private string Remember(string path, string body)
        {
            if (body != null)
                lastServed[path] = body;
            return body;
        }

        private async Task AnswerDiscovery(UdpClient udp)
        {
            while (true)
            {
                try
                {
                    var query = await udp.ReceiveAsync();
                    var reply = cpm.DiscoveryReply(query.Buffer);
                    if (reply != null)
                        await udp.SendAsync(reply, reply.Length, query.RemoteEndPoint);
                }
                catch (ObjectDisposedException)
                {
                    // Stop closes the socket, which ends the loop.
                    return;
                }
                catch (SocketException)
                {
                    // E.g. the last asker's port closed before the reply (ICMP port unreachable).
                    if (udp.Client == null)
                        return;
                }
            }
        }
    }
}
