/*
 * Base for disconnect notices; each subclass decides which streams belong to the departed device.
 */
using System;
namespace Calrira.SensorLibrary
{
    public abstract class DeviceDisconnectedEventArgs : EventArgs
    {
        public abstract bool MatchesDisconnectedDevice(SensorStream stream);
    }
}
