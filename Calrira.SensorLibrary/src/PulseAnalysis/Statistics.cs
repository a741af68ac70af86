namespace Calrira.SensorLibrary.PulseAnalysis
{
    /// <summary>
    /// Running count, minimum and maximum of a sample stream.
    /// </summary>
    public class Statistics<T, TNum> where TNum : struct, INumerical<T>
    {
        private readonly int skipSamples;
        private int seen;
        private double minimum = double.PositiveInfinity;
        private double maximum = double.NegativeInfinity;

        /// <summary>
        /// The first <paramref name="skipSamples"/> samples added are not counted, e.g. a
        /// settling stretch at the start of a record. 0 counts every sample.
        /// </summary>
        public Statistics(int skipSamples)
        {
            this.skipSamples = skipSamples;
        }

        public int Count { get; private set; }

        public T Minimum => default(TNum).FromDouble(minimum);

        public T Maximum => default(TNum).FromDouble(maximum);

        public void AddSample(T sample)
        {
            if (seen++ < skipSamples)
                return;

            var value = default(TNum).ToDouble(sample);

            if (value < minimum)
                minimum = value;
            if (value > maximum)
                maximum = value;

            Count++;
        }
    }
}
