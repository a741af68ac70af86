/*
 * Sensor action model that also exposes an IDeviceFunction.
 */
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    internal interface ISensorActionModelDeviceFunction : ISensorActionModel
    {
        IDeviceFunction DeviceFunction { get; }
    }
}
