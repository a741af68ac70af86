/*
 * Immutable measurement source naming a dataset and one field within it; it dispatches to source
 * visitors and compares by both names.
 */
using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    public sealed class TextDatasetSource : MeasurementSource, IEquatable<TextDatasetSource>
    {
        public TextDatasetSource(string datasetName, string fieldName)
        {
            this.DatasetName = datasetName;
            this.FieldName = fieldName;
        }

        public string DatasetName { get; }

        public string FieldName { get; }

        /// <summary>
        /// Double dispatch: routes the caller's visitor to its text-dataset method, so callers need
        /// no type checks.
        /// </summary>
        public override TResult Visit<TResult>(IMeasurementSourceVisitor<TResult> visitor)
            => visitor.VisitTextDatasetSource(this);

        public bool Equals(TextDatasetSource other)
            => other != null &&
               this.DatasetName == other.DatasetName &&
               this.FieldName == other.FieldName;

        public override bool Equals(object obj)
            => this.Equals(obj as TextDatasetSource);

        /// <summary>
        /// Sums both name hashes, so swapping DatasetName and FieldName gives the same hash while
        /// Equals still tells them apart; neither name may be null.
        /// </summary>
        public override int GetHashCode()
            => this.DatasetName.GetHashCode() + this.FieldName.GetHashCode();
    }
}
