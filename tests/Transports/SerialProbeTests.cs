using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Desktop;
using Microsoft.Win32.SafeHandles;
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
            public volatile string[] Ports;

            public PortListFactory(string[] ports) : base(new DesktopFactoryTests.DirectRunner())
            {
                this.Ports = ports;
            }

            protected override IEnumerable<string> FilterPortNames(IEnumerable<string> portNames) => this.Ports;
        }

        [Theory]
        [InlineData("BPMon   1.02\r\n", 14)]
        [InlineData("4021    1.00    0123456789abcdef0050plus more", 40)]
        public async Task ProbeReadsIdentificationAndReportsRemovedPort(string reply, int idLength)
        {
            int fd = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0);
            string portName = Marshal.PtrToStringAnsi(ptsname(fd));
            using var master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1);

            var factory = new PortListFactory(new[] { portName });
            var connected = new TaskCompletionSource<DeviceConnectedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var disconnected = new TaskCompletionSource<DeviceDisconnectedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            factory.DeviceConnected += (sender, e) => connected.TrySetResult(e);
            factory.DeviceDisconnected += (sender, e) => disconnected.TrySetResult(e);
            factory.Initialize();

            var request = new byte[1];
            Assert.Equal(1, await master.ReadAsync(request, 0, 1).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal((byte)'I', request[0]);
            byte[] replyBytes = Encoding.ASCII.GetBytes(reply);
            master.Write(replyBytes, 0, replyBytes.Length);

            var stream = Assert.IsAssignableFrom<SensorStream.IdentificationSensorStream>(
                (await connected.Task.WaitAsync(TimeSpan.FromSeconds(10))).Stream);
            Assert.Equal(replyBytes.Take(idLength).ToArray(), stream.Identification);
            Assert.Equal(portName, stream.ConnectionDescription);

            factory.Ports = new string[0];
            Assert.True((await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10))).MatchesDisconnectedDevice(stream));
            factory.Dispose();
            stream.Dispose();
        }
    }
}
