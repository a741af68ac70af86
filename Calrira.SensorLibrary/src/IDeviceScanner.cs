/*
 * Scanner that raises DeviceFound during Scan, with Initialize as a separate setup step.
 */
using System;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary
{
    public interface IDeviceScanner : IDisposable
    {
        void Initialize();
        event EventHandler<DeviceFoundEventArgs> DeviceFound;
        Task Scan();
    }
}
