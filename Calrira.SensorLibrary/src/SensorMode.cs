/*
 * Describes a sensor mode as a bundle of its identifier, display name, readings, editable configs
 * and device functions, together with the shared mode identifiers and names. ModeIDs values are
 * created once and stay fixed. ModeNames are literal strings, unlike the resource-backed config
 * names.
 */
using System.Collections.Generic;

namespace Calrira.SensorLibrary {
    public class SensorMode {
        public SensorMode(ModeID id,
                          string name,
                          IReadOnlyList<Reading> readings,
                          IReadOnlyList<Config.IEditableConfig> configs,
                          IReadOnlyList<IDeviceFunction> deviceFunctions) {
            // The lists are stored by reference as given, so later changes to a passed mutable
            // list show through here.
            ID = id;
            Name = name;
            Readings = readings;
            Configs = configs;
            DeviceFunctions = deviceFunctions;
        }

        public SensorMode(ModeID id, string name, IReadOnlyList<Reading> readings)
            : this(id, name, readings, new Config.IEditableConfig[0], new IDeviceFunction[0]) {
        }

        public ModeID ID { get; }
        public string Name { get; }
        public IReadOnlyList<Reading> Readings { get; }
        public IReadOnlyList<Config.IEditableConfig> Configs { get; }
        public IReadOnlyList<IDeviceFunction> DeviceFunctions { get; }
    }

    public static class ModeIDs {
        public static ModeID Default { get; } = new ModeID("Mode.Default");
        public static ModeID AveragePower { get; } = new ModeID("Mode.AveragePower");
        public static ModeID CCDF { get; } = new ModeID("Mode.CCDF");
        public static ModeID AveAPM { get; } = new ModeID("Mode.AverageAPM");
        public static ModeID APM { get; } = new ModeID("Mode.APM");
        public static ModeID _43Avg { get; } = new ModeID("Mode._43Avg");
        public static ModeID _43Peak { get; } = new ModeID("Mode._43Peak");
        public static ModeID _43PeakAvg { get; } = new ModeID("Mode._43PeakAvg");
    }

    public static class ModeNames {
        /// <summary>
        /// These display names are plain literals, so they do not change with the resource culture.
        /// </summary>
        public static string Default { get; } = "Default";
        public static string AveragePower { get; } = "Avg";
        public static string CCDF { get; } = "CCDF";
        public static string AveAPM { get; } = "Ave APM";
        public static string APM { get; } = "APM";
        public static string _43Avg { get; } = "43 Avg";
        public static string _43Peak { get; } = "43 Peak";
        public static string _43PeakAvg { get; } = "43 Peak Avg";
    }
}
