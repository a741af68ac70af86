/*
 * Holds the USB vendor ID and the permission broadcast action, plus extension methods that lazily
 * enumerate a device's interfaces and an interface's endpoints by index.
 */
using Android.Hardware.Usb;
using System.Collections.Generic;

namespace Calrira.SensorLibrary.Android
{
    internal static class USBCommon
    {
        public const int VendorID = 0x1422;

        public const string ActionUsbPermission = "com.android.example.USB_PERMISSION";

        public static IEnumerable<UsbInterface> Interfaces(this UsbDevice device)
        {
            // Deferred: nothing is read until enumeration starts, and InterfaceCount is re-read on
            // each step.
            for (int i = 0; i < device.InterfaceCount; i++)
            {
                yield return device.GetInterface(i);
            }
        }

        public static IEnumerable<UsbEndpoint> Endpoints(this UsbInterface usbInterface)
        {
            for (int i = 0; i < usbInterface.EndpointCount; i++)
            {
                yield return usbInterface.GetEndpoint(i);
            }
        }
    }
}
