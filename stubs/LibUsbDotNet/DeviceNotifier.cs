// Stand-in for LibUsbDotNet's device notification (the package is not available here): only the
// members the desktop device notifier uses. This notifier raises no events; the sensor stream
// factories rescan every 200 ms on their own, so device changes are still picked up.
using System;

namespace LibUsbDotNet.DeviceNotify
{
    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new SilentDeviceNotifier();
        }

        private sealed class SilentDeviceNotifier : IDeviceNotifier
        {
            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify
            {
                add { }
                remove { }
            }
        }
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public UsbDeviceNotifyInfo Device { get; }
    }

    public class UsbDeviceNotifyInfo
    {
        public int IdVendor { get; }
    }
}
