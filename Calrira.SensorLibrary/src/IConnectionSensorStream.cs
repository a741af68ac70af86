/*
 * A remote stream that also reports the connection info it uses.
 */
namespace Calrira.SensorLibrary {
    public interface IConnectionSensorStream : IRemoteSensorStream {

        IConnectionInfo ConnectionInfo { get; }
    }
}
