/*
 * Runs each desktop stream factory (VISA, HID and serial) through one start, first scan and
 * dispose cycle and expects it to report no device. Each factory gets a runner that calls its
 * actions inline. The VISA resource manager is also expected to fail to load its native library,
 * with DllNotFoundException as the inner cause.
 */
using System;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Desktop;
using Calrira.SensorLibrary.Desktop.Windows;
using Calrira.UsbTmc;
using Xunit;

namespace BrilaNo.Tests.Transports
{
    /// <summary>
    /// The desktop stream factories on a machine without VISA, sensors or the Windows registry:
    /// each must finish its first scan, find nothing and stop.
    /// </summary>
    public class DesktopFactoryTests
    {
        internal sealed class DirectRunner : IMainThreadRunner
        {
            public Task InvokeAsync(Action action)
            {
                // The action runs on the caller's thread before returning, so an exception from it
                // is thrown out of InvokeAsync itself instead of being stored in the returned
                // task.
                action();
                return Task.CompletedTask;
            }
        }

        private static async Task<int> StartScanAndStop(ISensorStreamFactory factory)
        {
            int connected = 0;
            factory.DeviceConnected += (sender, e) => connected++;
            factory.Initialize();
            // The handler is attached before Initialize, so a device found in the first scan is
            // counted. WaitAsync throws TimeoutException if that scan takes longer than 10
            // seconds.
            await factory.InitialScan.WaitAsync(TimeSpan.FromSeconds(10));
            factory.Dispose();
            return connected;
        }

        [Fact]
        public async Task VisaFactoryFindsNothingWithoutVisaLibrary()
        {
            Assert.Equal(0, await StartScanAndStop(new VisaSensorStreamFactory(new DirectRunner())));
        }

        [Fact]
        public void ResourceManagerReportsMissingVisaLibrary()
        {
            var e = Assert.ThrowsAny<Exception>(() => ResourceManager.Create());
            // The outer exception is matched by its type name only. IsType then requires the inner
            // exception to be exactly DllNotFoundException, not a subclass.
            Assert.Equal("VisaLoadException", e.GetType().Name);
            Assert.IsType<DllNotFoundException>(e.InnerException);
        }

        [Fact]
        public async Task HidFactoryStartsAndStops()
        {
            Assert.Equal(0, await StartScanAndStop(new HIDSensorStreamFactory(new DirectRunner())));
        }

        [Fact]
        public async Task SerialFactoryFindsNoAdapterPortsOutsideWindows()
        {
            Assert.Equal(0, await StartScanAndStop(new SerialSensorStreamFactory(new DirectRunner())));
        }
    }
}
