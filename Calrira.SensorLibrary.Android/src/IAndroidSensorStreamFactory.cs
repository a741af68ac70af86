using Android.Hardware.Usb;
using System;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Android
{
    /// <summary>
    /// A factory which creates Android sensor streams.
    /// </summary>
    public interface IAndroidSensorStreamFactory : ISensorStreamFactory
    {
        /// <summary>
        /// Add an Android USB device to the sensor scanner.
        /// </summary>
        /// <param name="device">The USB device to add.</param>
        /// <returns>
        /// Asynchronously returns true if the device was successfully added, false otherwise.
        /// </returns>
        Task<Boolean> ConnectUSBDevice(UsbDevice device);
    }
}
