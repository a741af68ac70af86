/*
 * Measurement whose values form an evenly spaced sequence along an X axis. It adds an X unit and
 * the names of three fields that supply the X minimum, maximum and interval to the base
 * measurement properties. It dispatches to the measurement visitor and compares by value over
 * every inherited and added property.
 */
using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    public sealed class UniformSequenceMeasurement : Measurement
    {
        public UniformSequenceMeasurement(
            string name,
            string label,
            string unit,
            decimal minimum,
            decimal maximum,
            int executionTime,
            MeasurementSource measurementSource,
            decimal scalingFactor,
            string unitX,
            string xMinimumField,
            string xMaximumField,
            string xIntervalField)
            : base(name, label, unit, minimum, maximum, executionTime, measurementSource, scalingFactor)
        {
            this.UnitX = unitX;
            this.XMinimumField = xMinimumField;
            this.XMaximumField = xMaximumField;
            this.XIntervalField = xIntervalField;
        }

        public string UnitX { get; }

        public string XMinimumField { get; }

        public string XMaximumField { get; }

        public string XIntervalField { get; }

        /// <summary>
        /// Double dispatch to the visitor's uniform-sequence method.
        /// </summary>
        public override TResult Visit<TResult>(IMeasurementVisitor<TResult> visitor)
            => visitor.VisitUniformSequenceMeasurement(this);

        /// <summary>
        /// A null argument yields false. MeasurementSource is compared through its own Equals, so
        /// two separate TextDatasetSource instances with equal names still match; this instance's
        /// source must not be null.
        /// </summary>
        public bool Equals(UniformSequenceMeasurement other)
            => other != null &&
               this.Name == other.Name &&
               this.Label == other.Label &&
               this.Unit == other.Unit &&
               this.Minimum == other.Minimum &&
               this.Maximum == other.Maximum &&
               this.ExecutionTime == other.ExecutionTime &&
               this.MeasurementSource.Equals(other.MeasurementSource) &&
               this.ScalingFactor == other.ScalingFactor &&
               this.UnitX == other.UnitX &&
               this.XMinimumField == other.XMinimumField &&
               this.XMaximumField == other.XMaximumField &&
               this.XIntervalField == other.XIntervalField;

        public override bool Equals(object obj)
            => this.Equals(obj as UniformSequenceMeasurement);

        /// <summary>
        /// Hashes only Name, which stays consistent with Equals because equal measurements always
        /// share a Name; Name must not be null.
        /// </summary>
        public override int GetHashCode()
            => this.Name.GetHashCode();
    }
}
