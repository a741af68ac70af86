// Stand-in for an HTTP JSON network device (no devices here). It serves the description document
// CalriraNetworkDevice.json, an identity group (DeviceInfo.*) and a live group whose readings are
// computed on each request from the time since start and the channel settings below: forward and
// reflected power with status, a status text and a pulse envelope (UniformSequence).
using System;
using System.Linq;
using System.Text.Json;

namespace MeterStandIn
{
    internal sealed class NetworkDevice
    {
        // Channel settings: forward full scale in watts (reflected full scale is a tenth of it),
        // and the envelope's sample count and interval in microseconds.
        private const double FullScale = 100.0;
        private const int EnvelopeSamples = 32;
        private const double EnvelopeInterval = 1.0;

        private readonly string serial;
        private readonly Func<double> clock;

        public NetworkDevice(string serial, Func<double> clock)
        {
            this.serial = serial;
            this.clock = clock;
        }

        public string Serve(string path)
        {
            switch (path)
            {
                case "CalriraNetworkDevice.json":
                    return Description();
                case "data/info":
                    return Info();
                case "data/live":
                    return Live(clock());
                default:
                    return null;
            }
        }

        private static object Property(string name, string id, string type, object[] path, string unit = null, string xAxisUnit = null, double? maxValue = null)
        {
            return new { Name = name, ID = id, Description = "", PropertyPath = path, Type = type, Unit = unit, XAxisUnit = xAxisUnit, MaxValue = maxValue };
        }

        private static string Description()
        {
            return JsonSerializer.Serialize(new
            {
                ProtocolName = "CalriraNetworkDevice",
                Version = 1,
                PropertyGroups = new object[]
                {
                    new
                    {
                        URL = "data/info",
                        Properties = new[]
                        {
                            Property("Model", "DeviceInfo.ModelNumber", "String", new object[] { "model" }),
                            Property("Family", "DeviceInfo.ModelFamily", "String", new object[] { "family" }),
                            Property("Serial", "DeviceInfo.SerialNumber", "ValueWithStatus[String]", new object[] { "serial" }),
                            Property("Firmware", "DeviceInfo.FirmwareVersion", "String", new object[] { "firmware" }),
                        }
                    },
                    new
                    {
                        URL = "data/live",
                        Properties = new[]
                        {
                            Property("Forward", "Measurement.ForwardAveragePower", "ValueWithStatus[Double]", new object[] { "channels", 0, "forward" }, "Unit.Watts", null, FullScale),
                            Property("Reflected", "Measurement.ReflectedAveragePower", "ValueWithStatus[Double]", new object[] { "channels", 0, "reflected" }, "Unit.Watts", null, FullScale / 10),
                            Property("Line", "Measurement.LineStatus", "String", new object[] { "channels", 0, "status" }),
                            Property("Envelope", "Measurement.PowerTimeSeries", "UniformSequence", new object[] { "envelope" }, "Unit.Watts", "Unit.Microseconds", FullScale),
                        }
                    },
                }
            });
        }

        private string Info()
        {
            return JsonSerializer.Serialize(new
            {
                model = "SI-NET-1",
                family = "StandInNetwork",
                serial = new { Value = serial, ErrorLevel = "Normal" },
                firmware = "1.0.0",
            });
        }

        /// <summary>
        /// Forward power swings between 25% and 95% of full scale over 20 s; the reflection
        /// coefficient between 0.05 and 0.40 over 7 s, which gives the reflected power and VSWR.
        /// Above 90% forward reads WarningHigh; reflected reads Warning from VSWR 1.5 and Alarm
        /// from VSWR 2.
        /// </summary>
        private static string Live(double t)
        {
            var forward = FullScale * (0.6 + 0.35 * Math.Sin(2 * Math.PI * t / 20));
            var rho = 0.225 + 0.175 * Math.Sin(2 * Math.PI * t / 7);
            var reflected = forward * rho * rho;
            var vswr = (1 + rho) / (1 - rho);

            // A pulse of 8 to 16 samples starting at sample 4, at the forward level with a small ripple.
            var width = 8 + (int)(8 * (0.5 + 0.5 * Math.Sin(2 * Math.PI * t / 10)));
            var envelope = Enumerable.Range(0, EnvelopeSamples)
                .Select(k => k >= 4 && k < 4 + width ? forward * (1 + 0.02 * Math.Sin(k + t)) : 0.0)
                .ToArray();

            return JsonSerializer.Serialize(new
            {
                channels = new[]
                {
                    new
                    {
                        forward = new { Value = forward, ErrorLevel = forward > 0.9 * FullScale ? "WarningHigh" : "Normal" },
                        reflected = new { Value = reflected, ErrorLevel = vswr >= 2 ? "Alarm" : vswr >= 1.5 ? "Warning" : "Normal" },
                        status = string.Format(System.Globalization.CultureInfo.InvariantCulture, "VSWR {0:0.00}:1", vswr),
                    }
                },
                envelope = new { XAxisStart = 0.0, XAxisInterval = EnvelopeInterval, DataSet = envelope },
            });
        }
    }
}
