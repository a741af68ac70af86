/*
 * Opens TCP connections to sensors on port 10001 and reports them through events instead of
 * scanning for them. A connection request goes from ConnectBPMESensorStream to a fire-and-forget
 * helper, which runs the handshake in CreateSocketStreamInternal: a 16-byte ID exchange, then an
 * encrypted stream that is used to send one byte and read back a 40-byte identification. A
 * successful handshake is wrapped in a BPMESocketStream and announced through DeviceConnected. A
 * stream that ends, or whose Disconnect is called, comes back through DisconnectStream, which
 * raises DeviceDisconnected with its connection info.
 */
using Calrira.SensorLibrary.Errors;
using Calrira.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Network.Sockets
{
    /// <summary>
    /// A factory which creates wifi socket streams.
    /// </summary>
    public class BPMESocketStreamFactory : ISensorStreamFactory
    {

        private readonly BPMEConnectionInfoFactory bpmeConnInfoFactory;

        private const int bpmePort = 10001;

        /// <summary>
        /// Task which completes once the initial wifi device scan completes.
        /// This factory does not scan, so this task is already complete.
        /// This task cannot fail.
        /// </summary>
        public Task InitialScan { get; } = Task.FromResult(0);

        /// <summary>
        /// This key is passed to the encryptor together with the 16 ID bytes received from the
        /// device.
        /// </summary>
        private readonly byte[] AES_KEY = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Create a new wifi socket stream factory.
        /// </summary>
        public BPMESocketStreamFactory()
        {
            // The connection info factory keeps a reference to this factory, so it can call back
            // into the internal connect and test methods.
            this.bpmeConnInfoFactory = new BPMEConnectionInfoFactory(this);
            // This is a read-only sequence that holds only the one BPME connection info factory.
            this.ConnectionInfoFactories = new IConnectionInfoFactory[] { this.bpmeConnInfoFactory }.AsReadOnly();
        }

        /// <summary>
        /// This event is raised when a new wifi sensor is connected.
        /// </summary>
        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        /// <summary>
        /// This event is raised when a wifi sensor disconnects.
        /// </summary>
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;
        /// <summary>
        /// Does nothing; connections are made on request.
        /// </summary>
        public void Initialize() { }

        /// <summary>
        /// Releases nothing; streams are closed individually.
        /// </summary>
        public void Dispose()
        {

        }

        public IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories { get; }

        /// <summary>
        /// The helper runs the handshake. A failure faults the returned task. On success, the
        /// completion source is handed to DeviceConnected subscribers inside the event args, and
        /// this method does not set a result itself.
        /// </summary>
        internal async Task<Sensor> ConnectBPMESensorStream(BPMEConnectionInfo connectionInfo)
        {
            var completionSource = new TaskCompletionSource<Sensor>();
            this.ConnectBPMESensorStreamHelper(connectionInfo, completionSource);
            return await completionSource.Task;
        }

        public IConnectionInfo CreateBPMEConnection(String hostname)
        {
            return new BPMEConnectionInfo(this.bpmeConnInfoFactory, hostname);
        }

        /// <summary>
        /// This runs the full handshake, including its retries, and closes the socket at once. Any
        /// exception becomes false.
        /// </summary>
        internal async Task<bool> TestBPMEConnection(String hostname)
        {
            try
            {
                using (await CreateSocketStreamInternal(new BPMEConnectionInfo(this.bpmeConnInfoFactory, hostname)))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task<BPMESocketStream> CreateSocketStreamInternal(BPMEConnectionInfo connectionInfo)
        {
            // After a failure the catch rethrows only once attempts has reached 0, so starting at
            // 5 gives six attempts in total (5, 4, 3, 2, 1, 0), with no delay between them.
            for (int attempts = 5; ; attempts--)
            {
                TcpClient socket = null;
                try
                {
                    String hostname = connectionInfo.Hostname;
                    socket = new TcpClient();
                    socket.SendTimeout = 1000;
                    socket.ReceiveTimeout = 1000;

                    // Connect to the device.
                    await socket.ConnectAsync(hostname, BPMESocketStreamFactory.bpmePort).TimeoutAfter(2000); // 2sec timeout

                    // The socket timeouts are 1000 ms, while each awaited handshake step is
                    // wrapped in TimeoutAfter with 2000 ms.
                    var stream = socket.GetStream();
                    stream.ReadTimeout = 1000;
                    stream.WriteTimeout = 1000;

                    // Chose a random ID and send it to the device.
                    var id = new byte[16];
                    using (var random = RandomNumberGenerator.Create())
                    {
                        random.GetBytes(id);
                    }
                    await stream.WriteAsync(id, 0, id.Length).TimeoutAfter(2000);

                    // Receive the identification from the device.
                    int bytesReceived;
                    // The same id buffer is reused. The random bytes already sent are overwritten
                    // by the device's 16 bytes, and those device bytes are what the encryptor
                    // receives. A read returning 0 means the peer closed the connection, so it
                    // throws instead of looping forever.
                    for (bytesReceived = 0; bytesReceived < id.Length;)
                    {
                        var bytes = await stream.ReadAsync(id, bytesReceived, id.Length - bytesReceived).TimeoutAfter(2000);
                        if (bytes == 0)
                        {
                            throw new IOException("Device closed the connection.");
                        }
                        bytesReceived += bytes;
                    }

                    var aes = new BPMEAesEncryptor(this.AES_KEY, id);
                    var encryptedStream = new BPMEEncryptedDataStream(stream, aes);

                    // Tell the device that we are a wifi client
                    await encryptedStream.WriteAsync(new byte[] { 0x49 }, 0, 1).TimeoutAfter(2000);

                    // Receive the sensor identification.
                    var clientId = new byte[40];
                    // These 40 bytes arrive through the encrypted stream, and they become the
                    // stream's Identification.
                    for (int clientIdReceived = 0; clientIdReceived < clientId.Length;)
                    {
                        var count = await encryptedStream.ReadAsync(clientId, clientIdReceived, clientId.Length - clientIdReceived).TimeoutAfter(2000);
                        if (count == 0)
                        {
                            throw new IOException("Device closed the connection.");
                        }
                        clientIdReceived += count;
                    }

                    return new BPMESocketStream(this, connectionInfo, socket, encryptedStream, clientId);
                }
                catch (Exception)
                {
                    // The socket from the failed attempt is closed before the next attempt opens a
                    // new TcpClient.
                    socket?.Close();
                    if (attempts <= 0)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// This is async void, so exceptions cannot reach the caller. They are delivered only
        /// through the completion source. If DeviceConnected has no subscribers, the opened stream
        /// is not passed anywhere.
        /// </summary>
        private async void ConnectBPMESensorStreamHelper(BPMEConnectionInfo connectionInfo, TaskCompletionSource<Sensor> completionSource)
        {
            try
            {

                BPMESocketStream stream = await this.CreateSocketStreamInternal(connectionInfo);
                if (DeviceConnected != null)
                {
                    DeviceConnected(this, new DeviceConnectedEventArgs(stream, completionSource));
                }
            }
            catch (Exception e)
            {
                completionSource.TrySetException(e);
            }
        }


        /// <summary>
        /// The stream reads and writes through the encrypted stream, while the raw TcpClient is
        /// kept only for its timeouts and for closing.
        /// </summary>
        private class BPMESocketStream : SensorStream.IdentificationSensorStream, IConnectionSensorStream, IRemoteSensorStream
        {
            private readonly BPMESocketStreamFactory factory;
            private readonly BPMEConnectionInfo connectionInfo;

            private readonly TcpClient socket;
            private readonly Stream stream;

            public BPMESocketStream(BPMESocketStreamFactory factory, BPMEConnectionInfo connectionInfo, TcpClient socket, Stream stream, Byte[] identification)
            {
                this.factory = factory;
                this.connectionInfo = connectionInfo;
                this.socket = socket;
                this.stream = stream;
                this.identification = identification;
            }

            /// <summary>
            /// The getter reports only ReceiveTimeout, and the setter keeps the send and receive
            /// timeouts equal. Read and Write also pass this value to TimeoutAfter.
            /// </summary>
            public override int Timeout
            {
                get
                {
                    return this.socket.ReceiveTimeout;
                }
                set
                {
                    this.socket.ReceiveTimeout = value;
                    this.socket.SendTimeout = value;
                }
            }

            private readonly Byte[] identification;
            public override byte[] Identification
            {
                get { return this.identification; }
            }

            public override String ConnectionDescription
            {
                get { return this.connectionInfo.Message; }
            }

            /// <summary>
            /// The loop fills exactly bytesToRead bytes; for example, a 10-byte request that
            /// arrives as 4 and 6 takes two reads. A request for 0 bytes returns an empty array
            /// without reading. A 0-byte read raises DeviceDisconnected first and then throws
            /// SensorIOException.
            /// </summary>
            public override async Task<Byte[]> Read(int bytesToRead)
            {
                var bytes = new Byte[bytesToRead];
                for (int offset = 0; offset < bytes.Length;)
                {
                    int numBytesRecv = await this.stream.ReadAsync(bytes, offset, bytes.Length - offset).TimeoutAfter(this.Timeout);
                    if (numBytesRecv == 0)
                    {
                        this.factory.DisconnectStream(this);
                        throw new SensorIOException("Device has stopped returning data.");
                    }
                    offset += numBytesRecv;
                }
                return bytes;
            }

            public override async Task Write(Byte[] data)
            {
                await this.stream.WriteAsync(data, 0, data.Length).TimeoutAfter(this.Timeout);
            }

            SensorStream IRemoteSensorStream.AsSensorStream { get { return this; } }
            public IConnectionInfo ConnectionInfo { get { return this.connectionInfo; } }
            public IRemoteDeviceInfo DeviceInfo { get { return this.connectionInfo; } }

            /// <summary>
            /// The comparison is delegated to the other stream's connection info. Streams that do
            /// not implement IConnectionSensorStream, or that have no connection info, compare as
            /// different.
            /// </summary>
            public override bool IsSameDevice(SensorStream other)
            {
                return (other as IConnectionSensorStream)?.ConnectionInfo?.IsSameDevice(this.connectionInfo) == true;
            }

            /// <summary>
            /// Only the socket is closed here, and no DeviceDisconnected event is raised.
            /// </summary>
            public override void Dispose()
            {
                this.socket.Close();
            }

            /// <summary>
            /// This raises DeviceDisconnected but leaves the socket open. Closing it is left to
            /// Dispose.
            /// </summary>
            public void Disconnect()
            {
                this.factory.DisconnectStream(this);
            }
        }

        /// <summary>
        /// With no subscribers this does nothing. Otherwise the event carries the stream's
        /// connection info rather than the stream itself.
        /// </summary>
        private void DisconnectStream(BPMESocketStream stream)
        {
            if (this.DeviceDisconnected == null)
            {
                return;
            }

            this.DeviceDisconnected(this, new ConnectionDeviceDisconnectedEventArgs(stream.ConnectionInfo));
        }
    }
}
