/*
 * A discovered remote device: Connect yields a Sensor asynchronously, and IsSameDevice compares
 * two entries.
 */
using System.Threading.Tasks;

namespace Calrira.SensorLibrary
{
    public interface IRemoteDeviceInfo
    {
        Task<Sensor> Connect();
        string Message { get; }
        bool IsSameDevice(IRemoteDeviceInfo other);
    }
}
