using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    /// <summary>
    /// The class represents a sensor dataset.
    /// </summary>
    public sealed class TextDataset : IEquatable<TextDataset>
    {
        /// <summary>
        /// The default constructor.
        /// </summary>
        /// <param name="name">Dataset name.</param>
        /// <param name="query">Query used to get the dataset.</param>
        /// <param name="length">Number of lines in dataset.</param>
        /// <param name="measurementAvailableMask">A mask used to determine if a measurement is available. Optional parameter that is used when the sensor does a broadcast measurement.</param>
        /// <param name="timestampField">Field that has a timestamp. Optional.</param>
        /// <param name="fields">Descriptions of the text-based dataset fields.</param>
        public TextDataset(string name, string query, int length, uint measurementAvailableMask, string timestampField, IReadOnlyList<TextDatasetField> fields)
        {
            Name = name;
            Query = query;
            Length = length;
            MeasurementAvailableMask = measurementAvailableMask;
            TimestampField = timestampField;
            // The list reference is kept, not copied. Later changes made through the caller's list
            // show up here and in equality.
            Fields = fields;
        }

        /// <summary>
        /// Dataset name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Query used to access the dataset data.
        /// </summary>
        public string Query { get; }

        /// <summary>
        /// Number of lines in one result.
        /// </summary>
        public int Length { get; }

        /// <summary>
        /// a maks used to determine if a broacast result is a real measurement data line or not.
        /// </summary>
        public uint MeasurementAvailableMask { get; }

        /// <summary>
        /// Name of the timestamp field.
        /// </summary>
        public string TimestampField { get; }

        /// <summary>
        /// Field descriptions of the text-based dataset.
        /// </summary>
        public IReadOnlyList<TextDatasetField> Fields { get; }

        public bool Equals(TextDataset other)
        {
            // SequenceEqual compares the fields in order, each with its own Equals, so the same
            // fields in a different order make the datasets unequal. Fields must be non-null on
            // both sides, or SequenceEqual throws.
            return other != null &&
                Name == other.Name &&
                Query == other.Query &&
                Length == other.Length &&
                MeasurementAvailableMask == other.MeasurementAvailableMask &&
                TimestampField == other.TimestampField &&
                Fields.SequenceEqual(other.Fields);
        }


        public override bool Equals(object obj)
        {
            // Any other type becomes null through the as cast and compares unequal.
            return Equals(obj as TextDataset);
        }

        /// <summary>
        /// Hashing Name alone is consistent with Equals, because equal datasets share a Name.
        /// Datasets with the same name but different fields collide but still compare unequal.
        /// </summary>
        public override int GetHashCode()
            => Name.GetHashCode();
    }
}
