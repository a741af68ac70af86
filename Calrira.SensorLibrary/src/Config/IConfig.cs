/*
 * Describes a setting: its identity, display text, metadata and unit, plus flags for persistence
 * and for invalidating the device.
 */
namespace Calrira.SensorLibrary.Config
{
    public interface IConfig
    {
        ConfigID ID { get; }
        string Name { get; }
        string Description { get; }
        ConfigMetadata Metadata { get; }
        NumUnit Unit { get; }
        bool IsPersistentConfig { get; }
        bool InvalidatesDevice { get; }
    }
}
