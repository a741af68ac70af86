// Stand-in for a CPM meter (no devices here): the XML pages "inputs,false" (settings and data) and
// "inputs" (data), and the reply to the XPort discovery datagram. The data are computed on each
// request from the time since start and the channel settings below.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace MeterStandIn
{
    internal sealed class CpmMeter
    {
        // Offsets in the discovery reply that the scanner reads: the "CPM" marker and the
        // zero-terminated site title; the reply is as long as the scanner's buffer.
        private const int MarkerOffset = 93;
        private const int SiteTitleOffset = 106;
        private const int ReplyLength = 130;

        // Channel settings: channel 1 is directional, channel 2 non-directional. Full scale and
        // forward alarm in watts; VSWR alarm in hundredths (150 = 1.50), 0 = off.
        private static readonly string[] channelLabels = { "Transmitter", "Combiner" };
        private static readonly bool[] directional = { true, false };
        private static readonly int[] sensorPower = { 100, 500 };
        private static readonly int[] forwardAlarm = { 90, 400 };
        private static readonly int[] vswrAlarm = { 150, 0 };
        private static readonly string[] userLabels = { "Door", "Smoke" };
        private static readonly bool[] userEnabled = { true, false };

        private readonly string siteTitle;
        private readonly string serial;
        private readonly Func<double> clock;

        public CpmMeter(string siteTitle, string serial, Func<double> clock)
        {
            this.siteTitle = siteTitle;
            this.serial = serial;
            this.clock = clock;
        }

        /// <summary>
        /// The discovery query is the four bytes 00 00 00 E5; anything else gets no reply (null).
        /// </summary>
        public byte[] DiscoveryReply(byte[] query)
        {
            if (!query.SequenceEqual(new byte[] { 0x00, 0x00, 0x00, 0xE5 }))
                return null;

            var reply = new byte[ReplyLength];
            Encoding.ASCII.GetBytes("CPM").CopyTo(reply, MarkerOffset);
            var title = Encoding.UTF8.GetBytes(siteTitle);
            // The title is cut to leave its terminating zero inside the reply.
            Array.Copy(title, 0, reply, SiteTitleOffset, Math.Min(title.Length, ReplyLength - SiteTitleOffset - 1));
            return reply;
        }

        public string Serve(string path)
        {
            switch (path)
            {
                case "inputs,false":
                    return new XElement("inputs", Settings(), Data(clock())).ToString();
                case "inputs":
                    return new XElement("inputs", Data(clock())).ToString();
                default:
                    return null;
            }
        }

        private XElement Settings()
        {
            var settings = new XElement("settings");
            for (int i = 0; i < channelLabels.Length; i++)
            {
                settings.Add(new XElement("Settings_En", 1), new XElement("Settings_vswr", vswrAlarm[i]), new XElement("Settings_FWD", forwardAlarm[i]),
                             new XElement("Settings_Sensor_Power", sensorPower[i]), new XElement("Settings_PTT", 0), new XElement("Settings_Channel_Label", channelLabels[i]));
            }
            for (int i = 0; i < userLabels.Length; i++)
            {
                settings.Add(new XElement("Settings_User_En", userEnabled[i] ? 1 : 0), new XElement("Settings_User_Normally", 0), new XElement("Settings_User_Label", userLabels[i]));
            }
            settings.Add(new XElement("Settings_Site_Title", siteTitle), new XElement("Settings_Firmware_Rev", "2.1"));
            return settings;
        }

        /// <summary>
        /// Per channel, forward power swings between 20% and 100% of full scale over 30 s (phase
        /// shifted per channel) and the reflection coefficient between 0.05 and 0.35 over 11 s.
        /// An alarm is 1 when forward power or VSWR passes its setting. User input i closes
        /// (1) for 5 s out of every 10 s, shifted per input.
        /// </summary>
        private XElement Data(double t)
        {
            var data = new XElement("data", new XElement("serial", serial), new XElement("Channels", channelLabels.Length));
            for (int i = 0; i < channelLabels.Length; i++)
            {
                var forward = sensorPower[i] * (0.6 + 0.4 * Math.Sin(2 * Math.PI * t / 30 + i));
                var rho = directional[i] ? 0.2 + 0.15 * Math.Sin(2 * Math.PI * t / 11 + i) : 0;
                var vswr = (1 + rho) / (1 - rho);
                data.Add(new XElement("Directional", directional[i] ? 1 : 0),
                         new XElement("Forward", Number(forward)),
                         new XElement("Reverse", Number(forward * rho * rho)),
                         new XElement("VSWR", Number(vswr)),
                         new XElement("FWD_Alarms", forward > forwardAlarm[i] ? 1 : 0),
                         new XElement("VSWR_Alarms", vswrAlarm[i] != 0 && vswr * 100 > vswrAlarm[i] ? 1 : 0));
            }
            for (int i = 0; i < userLabels.Length; i++)
            {
                data.Add(new XElement("User_Input", ((int)(t / 5) + i) % 2));
            }
            return data;
        }

        private static string Number(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
