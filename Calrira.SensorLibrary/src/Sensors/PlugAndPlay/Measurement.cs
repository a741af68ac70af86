namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    /// <summary>
    /// A measurement for a device. A device will have a number of measurements.
    /// </summary>
    public abstract class Measurement
    {
        /// <summary>
        /// Internal, so the concrete measurement kinds are fixed by this assembly and
        /// IMeasurementVisitor can cover each one with its own Visit overload.
        /// </summary>
        internal Measurement(string name, string label, string unit, decimal minimum, decimal maximum, int executionTime, MeasurementSource measurementSource, decimal scalingFactor)
        {
            // Values are stored as passed and never validated here. Nothing enforces that minimum
            // is at most maximum, that the scaling factor is non-zero, or that the measurement
            // source is non-null; a visitor reading these must handle such cases itself.
            Name = name;
            Label = label;
            Unit = unit;
            // Minimum, Maximum and ScalingFactor are decimal, so limits given as decimal literals
            // such as 0.1 are held exactly rather than rounded as with double; scaling 12.5 by 0.1
            // gives exactly 1.25.
            Minimum = minimum;
            Maximum = maximum;
            ExecutionTime = executionTime;
            MeasurementSource = measurementSource;
            ScalingFactor = scalingFactor;
        }

        /// <summary>
        /// Gets the name of this <see cref="Measurement"/>.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the label of this <see cref="Measurement"/>.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Gets the unit of this <see cref="Measurement"/>.
        /// </summary>
        public string Unit { get; }

        /// <summary>
        /// Gets the minimum value of this <see cref="Measurement"/>.
        /// </summary>
        public decimal Minimum { get; }

        /// <summary>
        /// Gets the maximum value of this <see cref="Measurement"/>.
        /// </summary>
        public decimal Maximum { get; }

        /// <summary>
        /// Gets the time that it takes to execute this <see cref="Measurement"/>. This is useful in asyncronous execute continuations.
        /// </summary>
        public int ExecutionTime { get; }

        /// <summary>
        /// Gets the <see cref="MeasurementSource"/> of this <see cref="Measurement"/>. This gives the source for the measurment.
        /// </summary>
        public MeasurementSource MeasurementSource { get; }

        /// <summary>
        /// Gets the scaling factor for this <see cref="Measurement"/>.
        /// </summary>
        public decimal ScalingFactor { get; }

        /// <summary>
        /// Implement visitor pattern on this <see cref="Measurement"/>. Allows you to write a <see cref="IMeasurementVisitor{TResult}" /> and pass it into this method. 
        /// Then depending on the conncrete type of the <see cref="Measurement"/> that <i>calls</i> this method, the most specific overload of the visitor's Visit method will be called.
        /// </summary>
        /// <typeparam name="TResult">The return type of the visitor's Visit methods.</typeparam>
        /// <param name="visitor">An object implementing <see cref="IMeasurementVisitor{TResult}"/>.</param>
        /// <returns>The result of the correct overload of the visitor's Visit method as defined by <paramref name="visitor" />.</returns>
        public abstract TResult Visit<TResult>(IMeasurementVisitor<TResult> visitor);
    }
}
