namespace Calrira.SensorLibrary.PulseAnalysis
{
    /// <summary>
    /// The outcome of a pulse search: a measured pulse, or none.
    /// </summary>
    public abstract class PulseResult
    {
        private PulseResult()
        {
        }

        public sealed class Valid : PulseResult
        {
            public Valid(Pulse pulse)
            {
                Pulse = pulse;
            }

            public Pulse Pulse { get; }
        }

        /// <summary>
        /// The trace holds no complete pulse: it never leaves one state, or an edge is missing.
        /// </summary>
        public sealed class NoPulse : PulseResult
        {
        }
    }
}
