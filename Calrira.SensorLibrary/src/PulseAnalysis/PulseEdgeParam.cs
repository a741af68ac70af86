namespace Calrira.SensorLibrary.PulseAnalysis
{
    /// <summary>
    /// The reference levels of one pulse edge, in sample units. The edge runs from the start
    /// level to the end level (downwards for a falling edge); its time is taken where it
    /// crosses the mid level.
    /// </summary>
    public class PulseEdgeParam<T, TNum> where TNum : struct, INumerical<T>
    {
        /// <summary>
        /// An edge counts only once the trace stays past the end level for
        /// <paramref name="holdSamples"/> further samples, so a short spike is not taken for an
        /// edge. 0 takes the first crossing.
        /// </summary>
        public PulseEdgeParam(int holdSamples, T startLevel, T endLevel, T midLevel)
        {
            HoldSamples = holdSamples;
            StartLevel = startLevel;
            EndLevel = endLevel;
            MidLevel = midLevel;
        }

        public int HoldSamples { get; }

        public T StartLevel { get; }

        public T EndLevel { get; }

        public T MidLevel { get; }
    }
}
