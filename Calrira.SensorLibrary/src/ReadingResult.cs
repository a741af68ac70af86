/*
 * ReadingResult pairs a Reading with a measured value, a timestamp and a ReadingStatus in one of
 * three sealed variants: a single double, a double array with x-axis start and interval, or a
 * string. Each variant exposes its reading under a typed property and through the base Reading
 * property. Each dispatches to both an action visitor and a value-returning visitor. Equality
 * compares the reading, the value fields and the status, but never Timestamp.
 */
using System;
namespace Calrira.SensorLibrary
{
    public abstract class ReadingResult
    {
        public abstract Reading Reading { get; }
        public abstract DateTime Timestamp { get; }
        public abstract ReadingStatus Status { get; }
        /// <summary>
        /// Two visitor forms: the void one for side effects and the generic one to compute a value
        /// per variant; every variant implements both.
        /// </summary>
        public abstract void Visit(IReadingResultVisitor visitor);
        public abstract T Visit<T>(IReadingResultVisitor<T> visitor);
        private ReadingResult() { } //prevent anyone else from subclassing

        public sealed class DoubleResult : ReadingResult
        {
            /// <summary>
            /// Status defaults to Normal when the caller passes none.
            /// </summary>
            public DoubleResult(Reading.DoubleReading reading, double value, double maxValue, DateTime timestamp, ReadingStatus status = ReadingStatus.Normal)
            {
                DoubleReading = reading;
                Value = value;
                MaxValue = maxValue;
                Timestamp = timestamp;
                Status = status;
            }
            public Reading.DoubleReading DoubleReading { get; }
            /// <summary>
            /// Returns the same object as DoubleReading, typed as the base class.
            /// </summary>
            public override Reading Reading => DoubleReading;
            public double Value { get; }
            public double MaxValue { get; }
            public override DateTime Timestamp { get; }
            public override ReadingStatus Status { get; }

            public override void Visit(IReadingResultVisitor visitor)
            {
                visitor.VisitDoubleResult(this);
            }
            public override T Visit<T>(IReadingResultVisitor<T> visitor)
            {
                return visitor.VisitDoubleResult(this);
            }

            /// <summary>
            /// Timestamp is left out, so results with the same reading, values and status are equal
            /// even if taken at different times. The reading's own Equals is called, so
            /// DoubleReading must not be null.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is DoubleResult result &&
                    DoubleReading.Equals(result.DoubleReading) &&
                    Value == result.Value &&
                    MaxValue == result.MaxValue &&
                    Status == result.Status;
            }
            public override int GetHashCode()
            {
                // Weights 1, 3, 5 and 7 over the same fields Equals compares, with Timestamp in
                // neither.
                return DoubleReading.GetHashCode() + Value.GetHashCode() * 3 + MaxValue.GetHashCode() * 5 + Status.GetHashCode() * 7;
            }
        }

        public sealed class DoubleArrayResult : ReadingResult
        {
            /// <summary>
            /// Same shape as DoubleResult plus the array and two x-axis values, all stored as
            /// passed in; status again defaults to Normal.
            /// </summary>
            public DoubleArrayResult(Reading.DoubleArrayReading reading, double[] value, double maxValue, double xAxisStart, double xAxisInterval, System.DateTime timestamp, ReadingStatus status = ReadingStatus.Normal)
            {
                DoubleArrayReading = reading;
                Value = value;
                MaxValue = maxValue;
                XAxisStart = xAxisStart;
                XAxisInterval = xAxisInterval;
                Timestamp = timestamp;
                Status = status;
            }
            public Reading.DoubleArrayReading DoubleArrayReading { get; }
            public override Reading Reading => DoubleArrayReading;
            public double[] Value { get; }
            public double MaxValue { get; }
            public double XAxisStart { get; }
            public double XAxisInterval { get; }
            public override System.DateTime Timestamp { get; }
            public override ReadingStatus Status { get; }

            public override void Visit(IReadingResultVisitor visitor)
            {
                visitor.VisitDoubleArrayResult(this);
            }
            public override T Visit<T>(IReadingResultVisitor<T> visitor)
            {
                return visitor.VisitDoubleArrayResult(this);
            }

            public override bool Equals(object obj)
            {
                // Besides the reading and status, MaxValue and both x-axis values must match;
                // Timestamp is ignored as in DoubleResult.
                return obj is DoubleArrayResult result &&
                    DoubleArrayReading.Equals(result.DoubleArrayReading) &&
                    Value == result.Value &&
                    MaxValue == result.MaxValue &&
                    XAxisStart == result.XAxisStart &&
                    XAxisInterval == result.XAxisInterval &&
                    Status == result.Status;
            }
            public override int GetHashCode()
            {
                // Prime weights 1 to 17 combine the same fields Equals checks.
                return DoubleArrayReading.GetHashCode() + Value.GetHashCode() * 3 + MaxValue.GetHashCode() * 5 + XAxisStart.GetHashCode() * 7 + XAxisInterval.GetHashCode() * 13 + Status.GetHashCode() * 17;
            }
        }

        public sealed class StringResult : ReadingResult
        {
            /// <summary>
            /// String results have no MaxValue; the value string is stored as given.
            /// </summary>
            public StringResult(Reading.StringReading reading, string value, DateTime timestamp, ReadingStatus status = ReadingStatus.Normal)
            {
                StringReading = reading;
                Value = value;
                Timestamp = timestamp;
                Status = status;
            }
            public Reading.StringReading StringReading { get; }
            public override Reading Reading => StringReading;
            public string Value { get; }
            public override DateTime Timestamp { get; }
            public override ReadingStatus Status { get; }

            public override void Visit(IReadingResultVisitor visitor)
            {
                visitor.VisitStringResult(this);
            }
            public override T Visit<T>(IReadingResultVisitor<T> visitor)
            {
                return visitor.VisitStringResult(this);
            }

            public override bool Equals(object obj)
            {
                // String == compares contents ordinally, so equal text held in different instances
                // still matches.
                return obj is StringResult result &&
                    StringReading.Equals(result.StringReading) &&
                    Value == result.Value &&
                    Status == result.Status;
            }
            public override int GetHashCode()
            {
                // Value.GetHashCode is called directly, so hashing needs a non-null Value.
                return StringReading.GetHashCode() + Value.GetHashCode() * 3 + Status.GetHashCode() * 5;
            }
        }
    }
}
