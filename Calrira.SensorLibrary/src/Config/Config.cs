/*
 * Holds the shared identifiers and display names for common settings, along with the typed base
 * that configs build on. ConfigIDs values are created once and stay fixed, while ConfigNames reads
 * its resource strings on every access. Config<TValue, TMetadata> exposes its metadata both typed
 * and, through IConfig, as the base ConfigMetadata. Its Visit method lets callers branch on the
 * concrete metadata kind without casting.
 */
using Calrira.SensorLibrary.Properties;

namespace Calrira.SensorLibrary.Config {
    public static class ConfigIDs {
        public static ConfigID CCDFLimit { get; } = new ConfigID("Configuration.CCDFLimit");
        public static ConfigID FilterValue { get; } = new ConfigID("Configuration.FilterValue");
        public static ConfigID ForwardScale { get; } = new ConfigID("Configuration.ForwardScale");
        public static ConfigID InputOffset { get; } = new ConfigID("Configuration.InputOffset");
        public static ConfigID Smoothing { get; } = new ConfigID("Configuration.Smoothing");
    }

    public static class ConfigNames {
        public static string CCDFLimit => Resources.Configuration_CCDFLimit;
        public static string FilterValue => Resources.Configuration_FilterValue;
        public static string ForwardScale => Resources.Configuration_ForwardScale;
        public static string InputOffset => Resources.Configuration_InputOffset;
        public static string Smoothing => Resources.Configuration_Smoothing;
    }

    public abstract class ConfigMetadata {
        public abstract T Visit<T>(IConfigMetadataVisitor<T> visitor);
    }

    public abstract class Config<TValue, TMetadata> : IConfig where TMetadata : ConfigMetadata {
        public abstract ConfigID ID { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }

        public abstract TMetadata Metadata { get; }
        /// <summary>
        /// Explicit interface member, so callers holding only an IConfig reach the typed Metadata
        /// through its base type.
        /// </summary>
        ConfigMetadata IConfig.Metadata => Metadata;

        public abstract NumUnit Unit { get; }
        public abstract bool InvalidatesDevice { get; }
        public abstract bool IsPersistentConfig { get; }

        public abstract void ValidateValueThrow(TValue value);
        /// <summary>
        /// Turns a validation failure into false. Only InvalidConfigValueException is caught, so
        /// any other exception from ValidateValueThrow still propagates.
        /// </summary>
        public bool ValidateValue(TValue value) {
            try {
                ValidateValueThrow(value);
                return true;
            } catch (InvalidConfigValueException) {
                return false;
            }
        }
    }
}
