/*
 * Builds HTTP-backed sensor streams for two kinds of connection info, each made by a
 * connection-info factory that keeps a reference back to this object. Connecting a stream raises
 * DeviceConnected with a TaskCompletionSource, and the awaiting caller resumes only when a handler
 * sets the Sensor on it. Each stream owns its own HttpClient, which it disposes. Its Disconnect
 * routes back here to raise DeviceDisconnected.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calrira.SensorLibrary.Network.Sockets;
using static Calrira.SensorLibrary.SensorStream;
using Calrira.Utilities;
using System.Net.Http;

namespace Calrira.SensorLibrary.Network
{
    public class HTTPSensorStreamFactory : ISensorStreamFactory, IDisposable
    {
        private readonly CPMConnectionInfoFactory cpmConnInfoFactory;
        private readonly BNDConnectionInfoFactory bndConnInfoFactory;
        /// <summary>
        /// Already completed, so awaiting it returns at once.
        /// </summary>
        public Task InitialScan { get; } = Task.FromResult(0);

        public HTTPSensorStreamFactory()
        {
            cpmConnInfoFactory = new CPMConnectionInfoFactory(this);
            bndConnInfoFactory = new BNDConnectionInfoFactory(this);

            // Both factories are built with this instance and exposed as a read-only collection in
            // this fixed order.
            ConnectionInfoFactories = new IConnectionInfoFactory[] { cpmConnInfoFactory, bndConnInfoFactory }.AsReadOnly();
        }

        public IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories { get; }

        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }

        internal async Task<Sensor> ConnectSensorStream(IConnectionInfo connectionInfo, Uri baseUrl, HTTPSensorStream.HTTPProtocol protocol)
        {
            var stream = new HTTPSensorStreamImpl(this, connectionInfo, baseUrl, protocol);
            var sensorTCS = new TaskCompletionSource<Sensor>();

            // With no subscriber the invoke is skipped, and the awaited task below never
            // completes.
            DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(stream, sensorTCS));
            // Completes only when a DeviceConnected handler sets a result, exception or
            // cancellation on sensorTCS.
            return await sensorTCS.Task;
        }

        public IConnectionInfo CreateCPMConnection(string name, string hostname)
        {
            return new CPMConnectionInfo(cpmConnInfoFactory, name, hostname);
        }

        public IConnectionInfo CreateBNDConnection(string url)
        {
            return new BNDConnectionInfo(bndConnInfoFactory, url);
        }

        private void DisconnectStream(HTTPSensorStreamImpl stream)
        {
            // The event args carry only the stream's connection info, not the stream itself.
            DeviceDisconnected?.Invoke(this, new ConnectionDeviceDisconnectedEventArgs(stream.ConnectionInfo));
        }

        private class HTTPSensorStreamImpl : HTTPSensorStream, IConnectionSensorStream, IRemoteSensorStream
        {
            private readonly HTTPSensorStreamFactory factory;
            private readonly HttpClient httpClient;

            public HTTPSensorStreamImpl(HTTPSensorStreamFactory factory, IConnectionInfo connectionInfo, Uri baseUrl, HTTPProtocol protocol)
            {
                this.factory = factory;
                this.httpClient = new HttpClient();
                this.ConnectionInfo = connectionInfo;
                this.BaseUrl = baseUrl;
                this.Protocol = protocol;
            }

            SensorStream IRemoteSensorStream.AsSensorStream => this;
            public IConnectionInfo ConnectionInfo { get; }
            public IRemoteDeviceInfo DeviceInfo => ConnectionInfo;

            public override Uri BaseUrl { get; }
            public override HTTPProtocol Protocol { get; }

            public override int Timeout
            {
                // The value is in milliseconds, and the cast drops any fractional part, so 1500.7
                // ms reads back as 1500.
                get { return (int)httpClient.Timeout.TotalMilliseconds; }
                // HttpClient rejects a new Timeout once it has sent its first request, so set this
                // before any GET or POST.
                set { httpClient.Timeout = TimeSpan.FromMilliseconds(value); }
            }

            public override bool IsSameDevice(SensorStream other)
            {
                var otherImpl = other as IConnectionSensorStream;
                // This is false when other is not an IConnectionSensorStream or its info is not
                // IRemoteDeviceInfo. Otherwise the comparison is left to that info.
                return otherImpl?.ConnectionInfo is IRemoteDeviceInfo info && info.IsSameDevice(ConnectionInfo);
            }

            public override async Task<string> GET(string path)
            {
                // GetAsync does not throw on error status codes, so an error response body comes
                // back as ordinary text.
                var response = await httpClient.GetAsync(BaseUrl.AppendPath(path));
                return await response.Content.ReadAsStringAsync();
            }

            public override async Task<string> POST(string path, string body)
            {
                // StringContent without arguments sends the body as UTF-8 text/plain.
                var response = await httpClient.PostAsync(BaseUrl.AppendPath(path), new StringContent(body));
                return await response.Content.ReadAsStringAsync();
            }

            public override void Dispose()
            {
                httpClient.Dispose();
            }

            public void Disconnect()
            {
                // This only raises the factory's event. It does not dispose the HttpClient.
                factory.DisconnectStream(this);
            }
        }
    }
}
