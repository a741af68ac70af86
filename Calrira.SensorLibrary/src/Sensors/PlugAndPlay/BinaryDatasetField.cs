/*
 * Records one field inside a binary dataset: its name, its type text, an element count, and two
 * integer offsets, one for the value and one for the status. The object is immutable and compares
 * by value on all five members.
 */
using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay {
    public sealed class BinaryDatasetField : IEquatable<BinaryDatasetField> {
        public BinaryDatasetField(string name, string type, Int32 elementCount, Int32 valueOffset, Int32 statusOffset) {
            Name = name;
            Type = type;
            ElementCount = elementCount;
            ValueOffset = valueOffset;
            StatusOffset = statusOffset;
        }

        public String Name { get; }

        public String Type { get; }

        public Int32 ElementCount { get; }

        public Int32 ValueOffset { get; }

        public Int32 StatusOffset { get; }


        /// <summary>
        /// Strings compare ordinally and case-sensitively, so a type of "float" differs from
        /// "Float", and two null names count as equal.
        /// </summary>
        public Boolean Equals(BinaryDatasetField other) {
            return other != null &&
                Name == other.Name &&
                Type == other.Type &&
                ElementCount == other.ElementCount &&
                ValueOffset == other.ValueOffset &&
                StatusOffset == other.StatusOffset;
        }

        public override Boolean Equals(Object obj) {
            return Equals(obj as BinaryDatasetField);
        }

        public override Int32 GetHashCode() {
            return Name.GetHashCode();
        }
    }
}
