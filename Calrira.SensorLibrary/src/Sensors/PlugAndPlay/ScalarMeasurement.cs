using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    /// <summary>
    /// This class represents a measurement category. This is a source of series of measurements.
    /// </summary>
    public sealed class ScalarMeasurement : Measurement, IEquatable<ScalarMeasurement>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="name">Name of the measurement category.</param>
        /// <param name="label">Label of the measurement category. The labels does not have to be unique.</param>
        /// <param name="unit">Unit of measurement for the measurement category</param>
        /// <param name="minimum">Minimum value for the measurement category</param>
        /// <param name="maximum">Maximum value for the measurement category.</param>
        /// <param name="executionTime">Expected time for getting the next measurement in milliseconds.</param>
        /// <param name="measurementSource">Source of the measurement.</param>
        /// <param name="scalingFactor">Scaling factor for the measurement.</param>
        public ScalarMeasurement(string name, string label, string unit, decimal minimum, decimal maximum, int executionTime, MeasurementSource measurementSource, decimal scalingFactor)
            : base(name, label, unit, minimum, maximum, executionTime, measurementSource, scalingFactor)
        {
        }
        
        /// <summary>
        /// Visitor patter accept method.
        /// </summary>
        /// <typeparam name="TResult">Type of the return value for the visit method.</typeparam>
        /// <param name="visitor">Instance of the visitor.</param>
        /// <returns>Return value of the visit method.</returns>
        public override TResult Visit<TResult>(IMeasurementVisitor<TResult> visitor)
        {
            // Double dispatch: the visitor gets the concrete measurement type without a cast.
            return visitor.VisitScalarMeasurement(this);
        }

        /// <summary>
        /// Override of the comparison operator.
        /// </summary>
        /// <param name="other">Another object of measurement category type.</param>
        /// <returns>True if the input is equal to this object.</returns>
        public bool Equals(ScalarMeasurement other)
        {
            // The source comparison is delegated to the source's own Equals, so the result depends
            // on how the concrete source type compares. MeasurementSource must be non-null on this
            // instance. Decimals compare by value, so a Minimum of 0.0m equals 0m.
            return other != null &&
                   Name == other.Name &&
                   Label == other.Label &&
                   Unit == other.Unit &&
                   Minimum == other.Minimum &&
                   Maximum == other.Maximum &&
                   ExecutionTime == other.ExecutionTime &&
                   MeasurementSource.Equals(other.MeasurementSource) &&
                   ScalingFactor == other.ScalingFactor;
        }

        public override bool Equals(object obj)
        {
            // Objects of any other type become null through the as cast and compare unequal.
            return Equals(obj as ScalarMeasurement);
        }

        /// <summary>
        /// Hashing Name alone stays consistent with Equals, because equal measurements share a
        /// Name. Name must not be null.
        /// </summary>
        public override int GetHashCode()
            => Name.GetHashCode();
    }
}
