/*
 * Signals a shared AsyncMonitor whenever USB devices may have changed. Create picks the mechanism
 * from UsbDevice.IsLinux: on Linux a background loop pulses the monitor about once a second, and
 * elsewhere LibUsbDotNet device events for one vendor ID pulse it. Start begins signalling and
 * Dispose stops it. Every pulse is made while holding the monitor's lock.
 */
using LibUsbDotNet;
using Nito.AsyncEx;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Desktop
{
    abstract class DeviceNotifier : IDisposable
    {
        public abstract void Start();

        public abstract void Dispose();

        /// <summary>
        /// The same monitor instance is handed to the notifier so that its pulses and the owner's
        /// own pulses reach the same waiters.
        /// </summary>
        public static DeviceNotifier Create(AsyncMonitor monitor)
        {
            if (UsbDevice.IsLinux)
                return new PollingDeviceNotifier(monitor);
            else
                return new LibUsbDotNetDeviceNotifier(monitor);
        }
    }

    /// <summary>
    /// Continually polls for devices.
    /// </summary>
    sealed class PollingDeviceNotifier : DeviceNotifier
    {
        readonly AsyncMonitor monitor;
        readonly CancellationTokenSource scanCancelSource = new CancellationTokenSource();
        Task scanTask;

        public PollingDeviceNotifier(AsyncMonitor monitor)
        {
            this.monitor = monitor;
        }

        public override void Start()
        {
            // A second Start call finds scanTask set and does not start another loop.
            if (scanTask == null)
            {
                scanTask = Task.Run(ScanTaskFunc);
            }
        }

        public override void Dispose()
        {
            // Cancellation ends the loop either at the while check or by making Task.Delay throw
            // OperationCanceledException, which leaves scanTask canceled.
            scanCancelSource.Cancel();
        }

        async Task ScanTaskFunc()
        {
            while (!scanCancelSource.IsCancellationRequested)
            {
                // PulseAll is only valid inside the monitor's lock, so the loop enters it
                // asynchronously rather than blocking a pool thread.
                using (await monitor.EnterAsync())
                {
                    monitor.PulseAll();
                }
                await Task.Delay(1000, scanCancelSource.Token);
            }
        }
    }

    sealed class LibUsbDotNetDeviceNotifier : DeviceNotifier
    {
        const int vendorID = 0x1422;
        readonly AsyncMonitor monitor;
        readonly LibUsbDotNet.DeviceNotify.IDeviceNotifier notifier;

        public LibUsbDotNetDeviceNotifier(AsyncMonitor monitor)
        {
            this.monitor = monitor;
            // The platform notifier is opened at construction, but no events are handled until
            // Start subscribes.
            notifier = LibUsbDotNet.DeviceNotify.DeviceNotifier.OpenDeviceNotifier();
        }

        public override void Start()
        {
            notifier.OnDeviceNotify += Notifier_OnDeviceNotify;
        }

        public override void Dispose()
        {
            notifier.OnDeviceNotify -= Notifier_OnDeviceNotify;
        }

        void Notifier_OnDeviceNotify(object sender, LibUsbDotNet.DeviceNotify.DeviceNotifyEventArgs e)
        {
            // Events with no device, or for another vendor, are ignored and cause no pulse.
            if (e.Device != null && e.Device.IdVendor == vendorID)
            {
                // The event handler is synchronous, so it takes the lock with the blocking Enter
                // before pulsing.
                using (monitor.Enter())
                {
                    monitor.PulseAll();
                }
            }
        }
    }

}
