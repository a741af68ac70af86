namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    /// <summary>
    /// The source of a <see cref="Measurement"/>.
    /// </summary>
    public abstract class MeasurementSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementSource"/> class.
        /// </summary>
        protected MeasurementSource()
        {
        }

        /// <summary>
        /// Implement visitor pattern on this <see cref="MeasurementSource"/>. Allows you to write a <see cref="IMeasurementSourceVisitor{TResult}" /> and pass it into this method. 
        /// Then depending on the conncrete type of the <see cref="MeasurementSource"/> that <i>calls</i> this method, the most specific overload of the visitor's Visit method will be called.
        /// </summary>
        /// <typeparam name="TResult">The return type of the visitor's Visit methods.</typeparam>
        /// <param name="visitor">An object implementing <see cref="IMeasurementSourceVisitor{TResult}"/>.</param>
        /// <returns>The result of the correct overload of the visitor's Visit method as defined by <paramref name="visitor" />.</returns>
        public abstract TResult Visit<TResult>(IMeasurementSourceVisitor<TResult> visitor);
    }
}
