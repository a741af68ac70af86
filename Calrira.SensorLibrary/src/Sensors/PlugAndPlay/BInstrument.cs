/*
 * Holds one instrument's parsed plug-and-play description as an immutable object: a revision
 * string, a calibration-status definition, a timestamp, and ordered lists of configuration
 * parameters, device functions, modes, binary datasets and text datasets. The constructor stores
 * every argument as given, and the getter-only properties keep those values afterwards. Equality
 * compares every member by value and relies on each nested type's own equality, while the hash is
 * built from the modes alone.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay {
    public sealed class BInstrument : IEquatable<BInstrument> {
        public BInstrument(
                String pnpXmlRevision,
                CalibrationStatus calibrationStatus,
                Timestamp timestamp,
                IReadOnlyList<ConfigurationParameter> configurationParameters,
                IReadOnlyList<DeviceFunction> deviceFunctions,
                IReadOnlyList<Mode> modes,
                IReadOnlyList<BinaryDataset> binaryDatasets,
                IReadOnlyList<TextDataset> textDatasets) {
            PnpXmlRevision = pnpXmlRevision;
            CalibrationStatus = calibrationStatus;
            Timestamp = timestamp;
            ConfigurationParameters = configurationParameters;
            DeviceFunctions = deviceFunctions;
            Modes = modes;
            BinaryDatasets = binaryDatasets;
            TextDatasets = textDatasets;
        }

        public String PnpXmlRevision { get; }

        public CalibrationStatus CalibrationStatus { get; }

        public Timestamp Timestamp { get; }

        public IReadOnlyList<ConfigurationParameter> ConfigurationParameters { get; }

        public IReadOnlyList<DeviceFunction> DeviceFunctions { get; }

        public IReadOnlyList<Mode> Modes { get; }

        public IReadOnlyList<BinaryDataset> BinaryDatasets { get; }

        public IReadOnlyList<TextDataset> TextDatasets { get; }

        /// <summary>
        /// Two instruments are equal only when the revision strings match ordinally, both nested
        /// objects report equal, and every list holds equal elements in the same order. The same
        /// items in a different order make them unequal. Every list on both sides must be non-null,
        /// since SequenceEqual rejects a null list.
        /// </summary>
        public Boolean Equals(BInstrument other) {
            return other != null &&
                PnpXmlRevision == other.PnpXmlRevision &&
                CalibrationStatus.Equals(other.CalibrationStatus) &&
                Timestamp.Equals(other.Timestamp) &&
                ConfigurationParameters.SequenceEqual(other.ConfigurationParameters) &&
                DeviceFunctions.SequenceEqual(other.DeviceFunctions) &&
                Modes.SequenceEqual(other.Modes) &&
                BinaryDatasets.SequenceEqual(other.BinaryDatasets) &&
                TextDatasets.SequenceEqual(other.TextDatasets);
        }

        public override Boolean Equals(Object obj) {
            return Equals(obj as BInstrument);
        }

        /// <summary>
        /// The hash is the sum of the mode hashes, and each mode hash is the hash of its name, so
        /// it ignores mode order and every other member. Equal instruments still hash alike because
        /// equal mode lists contain modes with equal names. For example, modes named A and B give
        /// hash(A) + hash(B) whichever comes first.
        /// </summary>
        public override Int32 GetHashCode() {
            return Modes.Select(mode => mode.GetHashCode())
                .Aggregate(0, (a, b) => a + b);
        }
    }
}
