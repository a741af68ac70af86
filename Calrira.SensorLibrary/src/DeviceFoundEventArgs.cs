/*
 * Event data carrying the remote device information reported when a device is discovered.
 */
using System;
namespace Calrira.SensorLibrary
{
    public class DeviceFoundEventArgs : EventArgs 
    {
        public DeviceFoundEventArgs(IRemoteDeviceInfo remoteDeviceInfo)
        {
            RemoteDeviceInfo = remoteDeviceInfo;
        }

        public IRemoteDeviceInfo RemoteDeviceInfo { get; }
    }
}
