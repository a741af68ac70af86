/*
 * Disconnect notice keyed by connection info: a stream matches only if it is a connection stream
 * whose connection info reports the same device.
 */
namespace Calrira.SensorLibrary
{
    public class ConnectionDeviceDisconnectedEventArgs : DeviceDisconnectedEventArgs
    {
        private readonly IConnectionInfo connectionInfo;
        public ConnectionDeviceDisconnectedEventArgs(IConnectionInfo connectionInfo){
            this.connectionInfo = connectionInfo;
        }
        public override bool MatchesDisconnectedDevice(SensorStream stream){
            return (stream as IConnectionSensorStream)?.ConnectionInfo?.IsSameDevice(connectionInfo) == true;
        }
    }
}
