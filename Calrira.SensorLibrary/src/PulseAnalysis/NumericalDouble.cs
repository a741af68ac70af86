namespace Calrira.SensorLibrary.PulseAnalysis
{
    /// <summary>
    /// The numeric operations the pulse-analysis types need on their sample type. The
    /// analysis itself is done in double, so a sample type only has to convert both ways.
    /// </summary>
    public interface INumerical<T>
    {
        double ToDouble(T value);
        T FromDouble(double value);
    }

    /// <summary>
    /// The numeric operations for double samples.
    /// </summary>
    public struct NumericalDouble : INumerical<double>
    {
        public double ToDouble(double value)
        {
            return value;
        }

        public double FromDouble(double value)
        {
            return value;
        }
    }
}
