namespace Calrira.SensorLibrary.PulseAnalysis
{
    /// <summary>
    /// A histogram of sample values over the range the statistics saw, in equal-width bins.
    /// The high and low states are found as in IEEE 181: the histogram is split at the middle
    /// of its range, and each state is the mode (the fullest bin) of its half.
    /// </summary>
    public class Histogram<T, TNum> where TNum : struct, INumerical<T>
    {
        private readonly int[] counts;
        private readonly double minimum;
        private readonly double binWidth;

        private Histogram(int[] counts, double minimum, double binWidth)
        {
            this.counts = counts;
            this.minimum = minimum;
            this.binWidth = binWidth;
        }

        /// <summary>
        /// Samples outside the statistics' range (e.g. ones it skipped) are not binned. A
        /// maximum sample goes into the last bin; when every sample is equal they all go into
        /// the first.
        /// </summary>
        public static Histogram<T, TNum> Create(Statistics<T, TNum> statistics, int bins, T[] samples)
        {
            var num = default(TNum);
            var minimum = num.ToDouble(statistics.Minimum);
            var maximum = num.ToDouble(statistics.Maximum);
            var binWidth = (maximum - minimum) / bins;
            var counts = new int[bins];

            foreach (var sample in samples)
            {
                var value = num.ToDouble(sample);

                if (value < minimum || value > maximum)
                    continue;

                var bin = binWidth > 0 ? (int)((value - minimum) / binWidth) : 0;
                counts[bin < bins ? bin : bins - 1]++;
            }

            return new Histogram<T, TNum>(counts, minimum, binWidth);
        }

        public T FindHighState()
        {
            return FindMode(counts.Length / 2, counts.Length);
        }

        public T FindLowState()
        {
            return FindMode(0, counts.Length / 2);
        }

        /// <summary>
        /// The centre of the fullest bin in [first, end); the lowest such bin on a tie.
        /// </summary>
        private T FindMode(int first, int end)
        {
            var mode = first;

            for (var bin = first + 1; bin < end; bin++)
            {
                if (counts[bin] > counts[mode])
                    mode = bin;
            }

            return default(TNum).FromDouble(minimum + (mode + 0.5) * binWidth);
        }
    }
}
