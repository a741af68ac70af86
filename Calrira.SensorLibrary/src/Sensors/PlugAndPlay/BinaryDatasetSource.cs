/*
 * Names a measurement source by pointing at one field of one binary dataset. It joins the
 * measurement-source visitor pattern by routing each visitor to that visitor's binary-dataset
 * case.
 */
using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay {
    public class BinaryDatasetSource : MeasurementSource, IEquatable<BinaryDatasetSource> {
        public BinaryDatasetSource(String datasetName, String fieldName) {
            DatasetName = datasetName;
            FieldName = fieldName;
        }

        public String DatasetName { get; }

        public String FieldName { get; }

        public override TResult Visit<TResult>(IMeasurementSourceVisitor<TResult> visitor) {
            return visitor.VisitBinaryDatasetSource(this);
        }

        public Boolean Equals(BinaryDatasetSource other) {
            return other != null &&
                DatasetName == other.DatasetName &&
                FieldName == other.FieldName;
        }

        public override Boolean Equals(Object obj) {
            return Equals(obj as BinaryDatasetSource);
        }

        /// <summary>
        /// Adding the two name hashes means that swapping the dataset and field names yields the
        /// same hash, while Equals still tells the two apart. Both names must be non-null here.
        /// </summary>
        public override Int32 GetHashCode() {
            return DatasetName.GetHashCode() + FieldName.GetHashCode();
        }
    }
}
