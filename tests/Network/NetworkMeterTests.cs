using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Errors;
using Calrira.SensorLibrary.Network;
using Calrira.SensorLibrary.Network.Sockets;
using Calrira.SensorLibrary.Sensors;
using Calrira.Utilities;
using MeterStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrilaNo.Tests.Network
{
    /// <summary>
    /// The network meters, found and read through the library as the desktop program joins it:
    /// the HTTP stream factory raises DeviceConnected and the sensor manager picks the sensor
    /// factory, in the program's order. The meters are the stand-in on 127.0.0.1.
    /// </summary>
    public class NetworkMeterTests : IDisposable
    {
        /// <summary>
        /// The same Log goes to the manager and to the scanner, so exceptions from either end up in
        /// the one queue that UnreachableNetworkDeviceFailsAsUnsupported inspects.
        /// </summary>
        private readonly Log log = new Log();
        /// <summary>
        /// One HTTP factory instance is shared by the manager, the scanner in the CPM test and the
        /// direct CreateBNDConnection call in the unreachable test.
        /// </summary>
        private readonly HTTPSensorStreamFactory http = new HTTPSensorStreamFactory();
        private readonly BPMESocketStreamFactory bpme = new BPMESocketStreamFactory();
        private readonly SensorManager manager;

        public NetworkMeterTests()
        {
            // The stream factories are listed BPME first, and the sensor factories in the
            // program's order as the class summary describes, so reordering either list would stop
            // the test from matching the desktop program.
            manager = new SensorManager(log, new ISensorStreamFactory[] { bpme, http }, new ISensorFactory[]
            {
                new Sensor5010Factory(), new Sensor5012Factory(), new SensorPnPFactory(), new SensorBPMEFactory(),
                new SensorCPMFactory(), new SensorCalriraNetworkDeviceFactory(), new SensorGATTFactory(),
            });
            // xUnit builds a new instance of this class for each test, so every test gets its own
            // initialized manager and none shares connection state with another.
            manager.Initialize();
        }

        public void Dispose()
        {
            // Pairs with the constructor's Initialize; xUnit calls it once each test has finished.
            manager.Dispose();
        }

        /// <summary>
        /// The CPM client asks port 80 of the address that answered the scan, so the stand-in's
        /// CPM pages are bound to 127.0.0.1:80 (root, as in CI).
        /// </summary>
        [Fact]
        public async Task ScanFindsTheCpmAndItsSensorReadsWhatTheMeterServes()
        {
            using (var standIn = new DeviceStandIn(IPAddress.Loopback, 0, 80, 0, "Roof"))
            {
                standIn.Start();
                // Target is static, so it keeps pointing later scanners at this endpoint after the
                // test; DiscoveryPort is read only after Start has run.
                XPortDeviceScanner.Target = new IPEndPoint(IPAddress.Loopback, standIn.DiscoveryPort);
                var scanner = new XPortDeviceScanner(log, http, bpme);
                // TrySetResult keeps only the first device found; a second DeviceFound event is
                // ignored instead of throwing as SetResult would.
                var found = new TaskCompletionSource<IRemoteDeviceInfo>();
                scanner.DeviceFound += (sender, e) => found.TrySetResult(e.RemoteDeviceInfo);
                // The scan task is kept and awaited only at the end, so a scan that faults still
                // fails the test after the reading checks.
                var scan = scanner.Scan();

                var device = await found.Task.TimeoutAfter(5000);
                Assert.Equal("CPM: Roof (127.0.0.1)", device.Message);
                var sensor = await device.Connect().TimeoutAfter(10000);
                Assert.Equal(new[] { "CPM", "CPM-0001", "2.1" }, new[] { sensor.Model, sensor.Serial, sensor.FirmwareVersion });

                var results = await sensor.ReadValues();
                var data = XDocument.Parse(standIn.LastServed("inputs")).Root.Element("data");
                // Value takes the channel-th element with that tag, counting from 0, and parses it
                // with the invariant culture so a decimal comma culture cannot change the number.
                double Value(string tag, int channel) => double.Parse(data.Elements(tag).ElementAt(channel).Value, System.Globalization.CultureInfo.InvariantCulture);
                // Alarm maps the text "0" to Normal and any other text to Alarm; for example, a
                // second FWD_Alarms element of "0" expects channel 2 to be Normal.
                ReadingStatus Alarm(string tag, int channel) => data.Elements(tag).ElementAt(channel).Value == "0" ? ReadingStatus.Normal : ReadingStatus.Alarm;

                // Channel 1 is directional (forward, reflected, VSWR), channel 2 is not (average
                // power); of the two user inputs only the first is enabled.
                Assert.Equal(new[] { "Transmitter Forward Average Power", "Transmitter Reflected Average Power", "Transmitter Match", "Combiner Average Power", "Door" },
                             results.Select(result => result.Reading.Name));
                // The first four results must all be DoubleResult, or Cast throws; the fifth, the
                // door, is a StringResult.
                var power = results.Take(4).Cast<ReadingResult.DoubleResult>().ToList();
                Assert.Equal(new[] { Value("Forward", 0), Value("Reverse", 0), Value("VSWR", 0), Value("Forward", 1) }, power.Select(result => result.Value));
                // Only the maxima of forward, reflected and channel 2 power are checked (100, 10
                // and 500); the VSWR maximum is left alone.
                Assert.Equal(new[] { 100d, 10, 500 }, new[] { power[0].MaxValue, power[1].MaxValue, power[3].MaxValue });
                // Reflected power has no alarm tag of its own in the served document, so it is
                // expected to be Normal.
                Assert.Equal(new[] { Alarm("FWD_Alarms", 0), ReadingStatus.Normal, Alarm("VSWR_Alarms", 0), Alarm("FWD_Alarms", 1) }, power.Select(result => result.Status));
                var door = (ReadingResult.StringResult)results[4];
                Assert.Equal(Alarm("User_Input", 0), door.Status);
                // For example, a User_Input of "0" gives Normal and the text "OK (Normally open)";
                // any other value gives "Alarmed (Normally open)".
                Assert.Equal((door.Status == ReadingStatus.Normal ? "OK" : "Alarmed") + " (Normally open)", door.Value);
                await scan;
            }
        }

        [Fact]
        public async Task NetworkDeviceConnectionReadsTheDeviceValues()
        {
            using (var standIn = new DeviceStandIn(IPAddress.Loopback, 0, 0, 0))
            {
                standIn.Start();
                // A connection as the add-connection dialog makes it: the "BNDConnection" factory with its Url field.
                var factory = manager.ConnectionInfoFactories.Single(connectionFactory => connectionFactory.ID == "BNDConnection");
                // Every field of the factory gets the URL with its trailing slash trimmed, which
                // matches the Url field the comment above names.
                var sensor = await factory.Create(factory.Fields.ToDictionary(field => field, field => standIn.NetworkDeviceUrl.TrimEnd('/'))).Connect();
                Assert.Equal(new[] { "SI-NET-1", "StandInNetwork", "ND-0001", "1.0.0" }, new[] { sensor.Model, sensor.ModelFamily.Name, sensor.Serial, sensor.FirmwareVersion });

                var results = await sensor.ReadValues();
                // Both tokens are parsed from the data/live document last served, which the
                // assertions take as the one this ReadValues used.
                var channel = JObject.Parse(standIn.LastServed("data/live"))["channels"][0];
                var envelope = JObject.Parse(standIn.LastServed("data/live"))["envelope"];
                // The identity group has no readings; the live group gives them in schema order.
                Assert.Equal(new[] { "Measurement.ForwardAveragePower", "Measurement.ReflectedAveragePower", "Measurement.LineStatus", "Measurement.PowerTimeSeries" },
                             results.Select(result => result.Reading.ID.ID));
                var forward = (ReadingResult.DoubleResult)results[0];
                var reflected = (ReadingResult.DoubleResult)results[1];
                // 100 and 10 are the expected maxima for forward and reflected power; the values
                // themselves come from the served channel.
                Assert.Equal(new[] { (double)channel["forward"]["Value"], 100, (double)channel["reflected"]["Value"], 10 }, new[] { forward.Value, forward.MaxValue, reflected.Value, reflected.MaxValue });
                // Status converts each served ErrorLevel into the ReadingStatus the sensor is
                // expected to report.
                Assert.Equal(new[] { Status(channel["forward"]), Status(channel["reflected"]) }, new[] { forward.Status, reflected.Status });
                Assert.Equal((string)channel["status"], ((ReadingResult.StringResult)results[2]).Value);
                var trace = (ReadingResult.DoubleArrayResult)results[3];
                Assert.Equal(envelope["DataSet"].Values<double>(), trace.Value);
                // The trace's x axis is expected to start at 0 with an interval of 1.0, and the
                // trace maximum is expected to be 100.
                Assert.Equal(new[] { 0, 1.0, 100 }, new[] { trace.XAxisStart, trace.XAxisInterval, trace.MaxValue });
            }
        }

        /// <summary>
        /// Nothing answers on the port: the network device factory's request fails (logged), no
        /// factory takes the stream and the connection fails as unsupported.
        /// </summary>
        [Fact]
        public async Task UnreachableNetworkDeviceFailsAsUnsupported()
        {
            string url;
            using (var standIn = new DeviceStandIn(IPAddress.Loopback, 0, 0, 0))
            {
                standIn.Start();
                url = standIn.NetworkDeviceUrl;
            }

            // The connection is built straight from the HTTP factory, not through the manager's
            // connection factories.
            await Assert.ThrowsAsync<DeviceUnsupportedException>(() => http.CreateBNDConnection(url).Connect().TimeoutAfter(10000));
            // The HttpRequestException never reaches the caller; it can only be seen through the
            // log's queue.
            Assert.Contains(log.Exceptions, ex => ex is HttpRequestException);
        }

        /// <summary>
        /// Maps "Normal" and "Alarm" directly; any other text, and a missing ErrorLevel (cast to a
        /// null string), falls to Questionable.
        /// </summary>
        private static ReadingStatus Status(JToken valueWithStatus)
        {
            switch ((string)valueWithStatus["ErrorLevel"])
            {
                case "Normal":
                    return ReadingStatus.Normal;
                case "Alarm":
                    return ReadingStatus.Alarm;
                default:
                    return ReadingStatus.Questionable;
            }
        }

        /// <summary>
        /// Debug, warning and error messages are dropped and only exceptions are kept, in a
        /// ConcurrentQueue so that logging from several threads while a test reads it is allowed.
        /// </summary>
        private sealed class Log : ILogHandler
        {
            public ConcurrentQueue<Exception> Exceptions { get; } = new ConcurrentQueue<Exception>();
            public void LogDebug(string message) { }
            public void LogWarning(string message) { }
            public void LogError(string message) { }
            public void LogException(Exception ex) => Exceptions.Enqueue(ex);
        }
    }
}
