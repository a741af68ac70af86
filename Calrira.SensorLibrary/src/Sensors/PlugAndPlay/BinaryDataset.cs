/*
 * Describes one named binary dataset as an immutable value: its query text, its integer length, a
 * 32-bit availability mask, the name of its timestamp field and the ordered list of fields it
 * contains. Equality compares every member, and the hash uses the name alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay {
    public sealed class BinaryDataset : IEquatable<BinaryDataset> {
        public BinaryDataset(string name, string query, Int32 length, UInt32 measurementAvailableMask, String timestampField, IReadOnlyList<BinaryDatasetField> fields) {
            Name = name;
            Query = query;
            Length = length;
            MeasurementAvailableMask = measurementAvailableMask;
            TimestampField = timestampField;
            Fields = fields;
        }

        public String Name { get; }

        public String Query { get; }

        public Int32 Length { get; }

        public UInt32 MeasurementAvailableMask { get; }

        public String TimestampField { get; }

        public IReadOnlyList<BinaryDatasetField> Fields { get; }

        /// <summary>
        /// Fields must match element by element in the same order, using each field's own equality,
        /// and Fields must be non-null on both sides.
        /// </summary>
        public Boolean Equals(BinaryDataset other) {
            return other != null &&
                Name == other.Name &&
                Query == other.Query &&
                Length == other.Length &&
                MeasurementAvailableMask == other.MeasurementAvailableMask &&
                TimestampField == other.TimestampField &&
                Fields.SequenceEqual(other.Fields);
        }

        public override Boolean Equals(Object obj) {
            return Equals(obj as BinaryDataset);
        }

        public override Int32 GetHashCode() {
            return Name.GetHashCode();
        }
    }
}
