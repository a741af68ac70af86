/*
 * Identifying details of a sensor, including its model family, serial and firmware version.
 */
namespace Calrira.SensorLibrary
{
    public interface ISensorInfo
    {
        string Name { get; }
        string Model { get; }
        ModelFamily ModelFamily { get; }
        string Serial { get; }
        string FirmwareVersion { get; }
    }
}
