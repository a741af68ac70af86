/*
 * Display names for device functions, read from the resource strings on each property access.
 */
using Calrira.SensorLibrary.Properties;
namespace Calrira.SensorLibrary
{
    public static class DeviceFunctionNames
    {
        public static string ZeroCalibration => Resources.DeviceFunction_ZeroCalibration;
        public static string ResetPowerAlarm => Resources.DeviceFunction_ResetPowerAlarm;
    }
}
