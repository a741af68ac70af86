/*
 * Describes one operating mode of an instrument: a name and label, optional enable and
 * initialisation commands, and the mode's own ordered lists of device functions, configuration
 * parameters and measurements. The instrument-level hash sums these modes' hashes, so Name here
 * also decides how instruments hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Calrira.Utilities;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay {
    public sealed class Mode : IEquatable<Mode> {
        public Mode(
            String name,
            String label,
            Option<String> enableCommand,
            Option<String> initCommand,
            IReadOnlyList<DeviceFunction> functions,
            IReadOnlyList<ConfigurationParameter> configurationParameters,
            IReadOnlyList<Measurement> measurements) {
            Name = name;
            Label = label;
            EnableCommand = enableCommand;
            InitCommand = initCommand;
            Functions = functions;
            ConfigurationParameters = configurationParameters;
            Measurements = measurements;
        }

        public String Name { get; }

        public String Label { get; }

        public Option<String> EnableCommand { get; }

        public Option<String> InitCommand { get; }

        public IReadOnlyList<DeviceFunction> Functions { get; }

        public IReadOnlyList<ConfigurationParameter> ConfigurationParameters { get; }

        public IReadOnlyList<Measurement> Measurements { get; }

        /// <summary>
        /// The optional commands compare through Option's == operator. The three lists must be
        /// non-null and must match element by element in the same order.
        /// </summary>
        public Boolean Equals(Mode other) {
            return other != null && Name == other.Name && Label == other.Label && EnableCommand == other.EnableCommand && InitCommand == other.InitCommand && Functions.SequenceEqual(other.Functions) && ConfigurationParameters.SequenceEqual(other.ConfigurationParameters) && Measurements.SequenceEqual(other.Measurements);
        }

        public override Boolean Equals(Object obj) {
            return Equals(obj as Mode);
        }

        /// <summary>
        /// Hashing by Name alone keeps equal modes hashing alike, since Equals already requires
        /// equal names.
        /// </summary>
        public override Int32 GetHashCode() {
            return Name.GetHashCode();
        }
    }
}
