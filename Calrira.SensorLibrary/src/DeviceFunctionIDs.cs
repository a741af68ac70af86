/*
 * Fixed identifiers for device functions, each built once from its string key and returned as the
 * same instance on every access.
 */
namespace Calrira.SensorLibrary
{
    public static class DeviceFunctionIDs
    {
        public static DeviceFunctionID ZeroCalibration { get; } = new DeviceFunctionID("Function.CalibrateZeroOffset");
        public static DeviceFunctionID ResetPowerAlarm { get; } = new DeviceFunctionID("Function.ResetPowerAlarm");
    }
}
