using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    /// <summary>
    /// Represents a single value measured by the sensor.
    /// </summary>
    public sealed class SingleValueSource : MeasurementSource, IEquatable<SingleValueSource>
    {
        /// <summary>
        /// The default constructor.
        /// </summary>
        /// <param name="measurementAvailableMask">A mask used to determine if a measurement is available used when the sensor does a broadcast measurement. Optional parameter.</param>
        /// <param name="query">Query used to get the measurement.</param>
        /// <param name="type">Type of the measured value in .NET type notation.</param>
        /// <param name="elementCount">Number of elements in one result. Usually 1 for scalar Arrays will have more than one element.</param>
        /// <param name="statusMask">Optional mask used together with the measurementAvailableMask to determine if a broadcast result is not an error.</param>
        public SingleValueSource(uint measurementAvailableMask, string query, string type, int elementCount, uint statusMask)
        {
            // The masks are described as optional, but a uint has no absent value. Whatever is
            // passed, zero included, is stored and takes part in equality.
            MeasurementAvailableMask = measurementAvailableMask;
            Query = query;
            Type = type;
            ElementCount = elementCount;
            StatusMask = statusMask;
        }

        /// <summary>
        /// A mask used to determine if a measurement is available.
        /// </summary>
        public uint MeasurementAvailableMask { get; }

        /// <summary>
        /// Query used to read the measured value.
        /// </summary>
        public string Query { get; }

        /// <summary>
        /// Type of the measured value in .NET type notation.
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// Number of content items in one data response. Usually one, but can be more for arrays etc.
        /// </summary>
        public int ElementCount { get; }
        
        /// <summary>
        /// Mask used the determine if a result is actual measurement or an error code.
        /// </summary>
        public uint StatusMask { get; }
        
        /// <summary>
        /// Visitor patter accept method.
        /// </summary>
        /// <typeparam name="TResult">Type of the return value for the visit method.</typeparam>
        /// <param name="visitor">Instance of the visitor.</param>
        /// <returns>Return value of the visit method.</returns>
        public override TResult Visit<TResult>(IMeasurementSourceVisitor<TResult> visitor)
        {
            // Double dispatch: the visitor receives the concrete source type, so it can read the
            // masks and ElementCount directly.
            return visitor.VisitSingleValueSource(this);
        }

        /// <summary>
        /// Override of the comparison operator.
        /// </summary>
        /// <param name="other">Another object of measurement source type.</param>
        /// <returns>True if the input is equal to this object.</returns>
        public bool Equals(SingleValueSource other)
        {
            // All five fields are compared. Two sources with the same Query but a different Type,
            // ElementCount or mask are therefore unequal. Strings compare ordinally and
            // case-sensitively.
            return other != null &&
                   MeasurementAvailableMask == other.MeasurementAvailableMask &&
                   Query == other.Query &&
                   Type == other.Type &&
                   ElementCount == other.ElementCount &&
                   StatusMask == other.StatusMask;
        }

        public override bool Equals(object obj)
        {
            // Any other type becomes null through the as cast and compares unequal.
            return Equals(obj as SingleValueSource);
        }

        /// <summary>
        /// Only Query is hashed. This is consistent with Equals because equal sources always share
        /// a Query. Query must not be null.
        /// </summary>
        public override int GetHashCode()
            => Query.GetHashCode();
    }
}
