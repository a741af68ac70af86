/*
 * Tests the serial probe against a POSIX pseudo-terminal. The slave's path goes to a factory whose
 * port list the test controls, and the test answers on the master side as the meter would: it
 * reads the one-byte request, writes an identification reply and checks the connected stream.
 * Emptying the port list must then bring a disconnect. A second test passes a fixed identification
 * to the desktop program's own sensor factories through an in-memory stream. That stream records
 * every command and answers EEPROM reads from a serial string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using BrilaNo.Desktop;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Desktop;
using Microsoft.Win32.SafeHandles;
using Nito.AsyncEx;
using Xunit;

namespace BrilaNo.Tests.Transports
{
    /// <summary>
    /// The serial scan against a pseudo-terminal: the test plays the meter on the master side.
    /// </summary>
    public class SerialProbeTests
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);

        private sealed class PortListFactory : SerialSensorStreamFactoryBase
        {
            /// <summary>
            /// The factory's scans read this through FilterPortNames. It is volatile so that a scan
            /// on another thread sees the test's swap to an empty array.
            /// </summary>
            public volatile string[] Ports;

            public PortListFactory(string[] ports) : base(new DesktopFactoryTests.DirectRunner())
            {
                this.Ports = ports;
            }

            /// <summary>
            /// The names the system lists are ignored and exactly the test's ports are offered, so
            /// an empty array makes the port look removed.
            /// </summary>
            protected override IEnumerable<string> FilterPortNames(IEnumerable<string> portNames) => this.Ports;
        }

        [Theory]
        [InlineData("BPMon   1.02\r\n", 14)]
        [InlineData("4021    1.00    0123456789abcdef0050plus more", 40)]
        public async Task ProbeReadsIdentificationAndReportsRemovedPort(string reply, int idLength)
        {
            int fd = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            // grantpt and unlockpt must both return 0 before the slave at ptsname's path can be
            // opened. The && chain skips them if the open itself failed.
            Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0);
            // ptsname returns a pointer into a static buffer, so the path is copied into a string
            // right away.
            string portName = Marshal.PtrToStringAnsi(ptsname(fd));
            // Because ownsHandle is true, disposing the stream closes the master fd. A buffer size
            // of 1 sends each Write straight to the terminal instead of holding it.
            using var master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1);

            var factory = new PortListFactory(new[] { portName });
            // RunContinuationsAsynchronously keeps the test's awaits from running inline inside
            // the factory's event call. TrySetResult ignores any later events instead of throwing.
            var connected = new TaskCompletionSource<DeviceConnectedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var disconnected = new TaskCompletionSource<DeviceDisconnectedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            factory.DeviceConnected += (sender, e) => connected.TrySetResult(e);
            factory.DeviceDisconnected += (sender, e) => disconnected.TrySetResult(e);
            factory.Initialize();

            var request = new byte[1];
            // The probe's request is the single byte I. The read waits up to 10 seconds for the
            // factory to open the port and send it.
            Assert.Equal(1, await master.ReadAsync(request, 0, 1).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal((byte)'I', request[0]);
            byte[] replyBytes = Encoding.ASCII.GetBytes(reply);
            master.Write(replyBytes, 0, replyBytes.Length);

            var stream = Assert.IsAssignableFrom<SensorStream.IdentificationSensorStream>(
                (await connected.Task.WaitAsync(TimeSpan.FromSeconds(10))).Stream);
            // The first reply is 14 bytes and all of them are kept, line ending included. The
            // second reply is 45 bytes, and only its first 40, up to "plus", form the
            // identification.
            Assert.Equal(replyBytes.Take(idLength).ToArray(), stream.Identification);
            Assert.Equal(portName, stream.ConnectionDescription);

            // The next scan finds no ports, so the stream on the removed port must be reported as
            // disconnected.
            factory.Ports = new string[0];
            Assert.True((await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10))).MatchesDisconnectedDevice(stream));
            factory.Dispose();
            stream.Dispose();
        }

        /// <summary>
        /// A 4020 identification block, as the serial probe reads it, is made a sensor by the
        /// desktop program's own sensor factory list; the serial comes from EEPROM page 4. Its
        /// power readings average over the smoothing window, also when smoothing is lowered
        /// while a window is filling.
        /// </summary>
        [Fact]
        public void FourOhTwoZeroIdentificationBecomesASensorThroughTheProgramsFactories()
        {
            // AsyncContext.Run blocks until the lambda finishes and runs its continuations on one
            // thread.
            AsyncContext.Run(async () =>
            {
                using var program = new UIModelFactory();
                // The private sensorFactories field is read by reflection. If that field is
                // renamed, GetField returns null and the GetValue call fails.
                var factories = (IEnumerable<ISensorFactory>)typeof(UIModelFactory)
                    .GetField("sensorFactories", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program);
                var stream = new MemoryIdentificationStream(Encoding.ASCII.GetBytes("4021    1.00    0123456789abcdef0050plus more").Take(40).ToArray(), "S123");
                Sensor sensor = null;
                // The first factory that returns a value makes the sensor, and the factories after
                // it aren't asked.
                foreach (var factory in factories)
                {
                    var created = await factory.CreateSensor(stream);
                    if (created.HasValue) { sensor = created.Value; break; }
                }
                Assert.Equal(("4021", "4020", "S123"), (sensor.Model, sensor.ModelFamily.Name, sensor.Serial));
                // The first command is an EEPROM read whose third byte is 48. As traced in Read,
                // that gives index 0, which the stream answers with 'S'.
                Assert.Equal(new byte[] { (byte)'Z', 4, 48 }, stream.Commands[0]);

                // GlobalConfigs[1] is taken to be the smoothing choice. Choices[2] sets a wider
                // window, and Choices[1] lowers it while the window is only nine reads full.
                var smoothing = (ChoiceConfig)sensor.GlobalConfigs[1];
                await smoothing.SetValue(smoothing.Choices[2]);
                for (int i = 0; i < 9; i++)
                    await sensor.ReadValues();
                await smoothing.SetValue(smoothing.Choices[1]);
                var forward = (ReadingResult.DoubleResult)(await sensor.ReadValues())[0];
                // Every read gets the same reply, so an average over any window equals that one
                // value, 1.0, whether or not the window was cut to the new size.
                Assert.Equal((true, 1.0), (sensor.DataReady, forward.Value));
            });
        }

        private sealed class MemoryIdentificationStream : SensorStream.IdentificationSensorStream
        {
            /// <summary>
            /// Holds the serial string. Read serves its characters one per address.
            /// </summary>
            private readonly string eeprom;
            /// <summary>
            /// Holds every Write in order. Read looks only at the last one, so a Read must follow a
            /// Write; with none recorded, index -1 throws.
            /// </summary>
            public readonly List<byte[]> Commands = new List<byte[]>();

            public MemoryIdentificationStream(byte[] identification, string serial)
            {
                Identification = identification;
                eeprom = serial;
            }

            public override byte[] Identification { get; }
            public override string ConnectionDescription => "memory";
            public override int Timeout { get; set; }
            public override void Dispose() { }
            public override bool IsSameDevice(SensorStream other) => other == this;

            public override Task Write(byte[] data)
            {
                Commands.Add(data);
                return Task.CompletedTask;
            }

            /// <summary>
            /// EEPROM replies: the serial's byte at the last address asked for, then 0xFF. Any
            /// other command reads the value 1.0.
            /// </summary>
            public override Task<byte[]> Read(int bytesToRead)
            {
                if (Commands[Commands.Count - 1][0] != (byte)'Z')
                    return Task.FromResult(new byte[] { 1, 0x40, 0, 0 });
                // The index is the third command byte less 48. With serial "S123", bytes 48 to 51
                // give S, 1, 2 and 3, and 52 or more give 0xFF. The second reply byte is always 0,
                // and the reply length ignores bytesToRead.
                int index = Commands[Commands.Count - 1][2] - 48;
                return Task.FromResult(new[] { index < eeprom.Length ? (byte)eeprom[index] : (byte)0xFF, (byte)0 });
            }
        }
    }
}
