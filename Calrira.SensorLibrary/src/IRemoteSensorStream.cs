/*
 * A remote stream that can be viewed as a SensorStream, with its device info and Disconnect.
 */
namespace Calrira.SensorLibrary
{
    public interface IRemoteSensorStream
    {
        SensorStream AsSensorStream { get; }

        void Disconnect();
        IRemoteDeviceInfo DeviceInfo { get; }
    }
}
