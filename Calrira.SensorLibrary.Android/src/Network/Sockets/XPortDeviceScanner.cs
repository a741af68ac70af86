/*
 * Finds sensors on the local network by broadcasting a four-byte UDP probe to port 30718 and then
 * reading replies until a receive fails, normally by timing out. Each reply is classified by its
 * content. When bytes 93 to 95 spell "CPM", the title stored from offset 106 becomes the name of a
 * CPM connection. Any other replying address is actively tested as a BPME device. Each connection
 * produced this way is raised through DeviceFound. Scan owns the socket for one send-then-receive
 * pass and closes it even when sending or receiving throws.
 */
using Java.Net;
using System;
using System.Text;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Network.Sockets
{
    public sealed class XPortDeviceScanner : IDeviceScanner
    {
        public event EventHandler<DeviceFoundEventArgs> DeviceFound;
        private const ushort xportPortNumber = 30718;
        /// <summary>
        /// The receive truncates longer replies to this many bytes, so the title after offset 106
        /// can hold at most 24 bytes.
        /// </summary>
        private const int bufferSize = 130;

        /// <summary>
        /// Milliseconds; applied as the socket's receive timeout, so scanning ends once three
        /// seconds pass with no new reply.
        /// </summary>
        private const int responseTimeout = 3000;

        private const int CPMIdentifierOffset = 93, CPMSiteTitleOffset = 106;

        private readonly ILogHandler logHandler;
        private readonly HTTPSensorStreamFactory httpFactory;
        private readonly BPMESocketStreamFactory bpmeFactory;
        private readonly Java.Net.InetAddress broadcastIP = Java.Net.InetAddress.GetByAddress(new byte[] { 255, 255, 255, 255 });

        public XPortDeviceScanner(ILogHandler logHandler, HTTPSensorStreamFactory httpFactory, BPMESocketStreamFactory bpmeFactory)
        {
            this.logHandler = logHandler;
            this.httpFactory = httpFactory;
            this.bpmeFactory = bpmeFactory;
        }

        public async Task Scan()
        {
            DatagramSocket socket = new DatagramSocket();
            try
            {
                socket.Broadcast = true;

                await SendBroadcast(socket);
                await ReceiveResponses(socket);
            }
            finally
            {
                socket.Close();
            }
        }

        private async Task SendBroadcast(DatagramSocket socket)
        {
            byte[] buffer = new byte[4] { 0x00, 0x00, 0x00, 0xE5 };
            DatagramPacket packet = new DatagramPacket(buffer, 0, buffer.Length, broadcastIP, xportPortNumber);

            await socket.SendAsync(packet);
        }

        private async Task ReceiveResponses(DatagramSocket socket)
        {
            // The timeout must be set before the first receive, because the loop below relies on
            // it to stop.
            socket.SoTimeout = responseTimeout;
            try
            {
                // The loop has no exit condition. The timeout exception, or any exception thrown
                // while handling a reply, ends it, is logged and is swallowed. Scan then completes
                // normally and drops any replies still unread.
                while(true) 
                {
                    byte[] buffer = new byte[bufferSize];
                    DatagramPacket packet = new DatagramPacket(buffer, buffer.Length);

                    await socket.ReceiveAsync(packet);
                    // packet.Length is the number of bytes actually received, which can be less
                    // than the buffer size.
                    await HandleResponse(packet.Address.HostAddress, packet.GetData(), packet.Length);
                }
            }
            catch (Exception ex) {
                logHandler.LogException(ex);
            }
        }

        public void Initialize()
        {
        }

        private async Task HandleResponse(string address, byte[] data, int length)
        {
            IConnectionInfo connection = await CreateConnectionInfo(address, data, length);
            if (connection != null)
            {
                NotifyDeviceFound(connection);
            }
        }

        private async Task<IConnectionInfo> CreateConnectionInfo(string address, byte[] data, int length)
        {
            // A length above 96 guarantees that offsets 93 to 95 hold received bytes.
            if (length > 96 && data[CPMIdentifierOffset] == 'C' && data[94] == 'P' && data[95] == 'M')
            {
                string name;
                if (CPMSiteTitleOffset < length)
                {
                    // The search runs over the whole buffer, whose unused tail is still zero. For
                    // example, a 120-byte reply with no zero after 106 stops at 120 and gives a
                    // 14-byte name, so only a full 130-byte reply reaches the no-terminator
                    // branch.
                    int terminatorIndex = Array.IndexOf(data, (byte)0x00, CPMSiteTitleOffset);
                    if (terminatorIndex < 0)
                        name = Encoding.UTF8.GetString(data, CPMSiteTitleOffset, length - CPMSiteTitleOffset);
                    else
                        name = Encoding.UTF8.GetString(data, CPMSiteTitleOffset, terminatorIndex - CPMSiteTitleOffset);
                }
                else
                {
                    name = string.Empty;
                }
                return httpFactory.CreateCPMConnection(name, address);
            }

            // Non-CPM replies are probed one at a time; later replies wait in the socket until
            // each probe finishes.
            if (await bpmeFactory.TestBPMEConnection(address))
            {
                return bpmeFactory.CreateBPMEConnection(address);
            }

            return null;
        }

        private void NotifyDeviceFound(IConnectionInfo connectionInfo)
        {
            // With no subscribers, the found connection is simply discarded.
            if (DeviceFound == null)
                return;

            DeviceFound(this, new DeviceFoundEventArgs(connectionInfo));
        }

        public void Dispose()
        {
        }
    }
}
