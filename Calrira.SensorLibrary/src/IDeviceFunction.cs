/*
 * A named, identified device action, started asynchronously through Run.
 */
using System.Threading.Tasks;

namespace Calrira.SensorLibrary {
    public interface IDeviceFunction {
        DeviceFunctionID ID { get; }
        string Name { get; }
        Task Run();
    }
}
