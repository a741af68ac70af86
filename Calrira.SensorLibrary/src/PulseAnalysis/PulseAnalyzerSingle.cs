using System.Linq;

namespace Calrira.SensorLibrary.PulseAnalysis
{
    /// <summary>
    /// Measures the first positive pulse of a single trace: a rising edge, the falling edge
    /// after it and, for the period, the next rising edge. Each reference-level crossing is
    /// placed between its two samples by linear interpolation, so times are in fractional
    /// sample indexes.
    /// </summary>
    public class PulseAnalyzerSingle<T, TNum, TData> where TNum : struct, INumerical<T> where TData : IEEPulseData<T, TNum>
    {
        private readonly TData data;

        public PulseAnalyzerSingle(TData data)
        {
            this.data = data;
        }

        /// <summary>
        /// The pulse is searched from the first sample at or below the rising edge's start
        /// level, so a pulse already under way when the trace starts is not taken. Without a
        /// next rising edge the off time, period, repetition rate and duty cycle are NaN.
        /// </summary>
        public PulseResult FindFirstPulse()
        {
            var num = default(TNum);
            var samples = data.Samples.Select(num.ToDouble).ToArray();
            var highState = num.ToDouble(data.HighState);
            var lowState = num.ToDouble(data.LowState);

            // A trace with no high state above its low state (e.g. a flat one) has no pulse.
            if (!(highState > lowState))
                return new PulseResult.NoPulse();

            var rise = FindEdge(samples, 0, data.RisingEdge, true);
            if (rise == null)
                return new PulseResult.NoPulse();

            var fall = FindEdge(samples, rise.EndIndex, data.FallingEdge, false);
            if (fall == null)
                return new PulseResult.NoPulse();

            var nextRise = FindEdge(samples, fall.EndIndex, data.RisingEdge, true);
            var nextMid = nextRise?.Mid ?? double.NaN;

            var width = fall.Mid - rise.Mid;
            var period = nextMid - rise.Mid;

            // The overshoot is the peak between the end of the rising edge and the start of the
            // falling edge, above the high state.
            var peak = samples.Skip(rise.EndIndex).Take(fall.StartIndex - rise.EndIndex).Max();

            return new PulseResult.Valid(new Pulse(width, rise.End - rise.Start, fall.End - fall.Start, nextMid - fall.Mid, period, width / period, (peak - highState) / (highState - lowState)));
        }

        /// <summary>
        /// Finds the first edge after <paramref name="from"/>: the trace must first be at or
        /// beyond the start level, then cross the end level. The start and mid crossings are
        /// the last ones before the end crossing.
        /// </summary>
        private static Edge FindEdge(double[] samples, int from, PulseEdgeParam<T, TNum> edge, bool rising)
        {
            var num = default(TNum);
            var startLevel = num.ToDouble(edge.StartLevel);
            var endLevel = num.ToDouble(edge.EndLevel);
            var midLevel = num.ToDouble(edge.MidLevel);

            var begin = from;
            while (begin < samples.Length && (rising ? samples[begin] > startLevel : samples[begin] < startLevel))
                begin++;

            for (var end = begin + 1; end < samples.Length; end++)
            {
                if (Crosses(samples, end, endLevel, rising) && Holds(samples, end, edge.HoldSamples, endLevel, rising))
                {
                    var startIndex = LastCrossing(samples, begin, end, startLevel, rising);

                    return new Edge
                    {
                        StartIndex = startIndex,
                        EndIndex = end,
                        Start = Interpolate(samples, startIndex, startLevel),
                        Mid = Interpolate(samples, LastCrossing(samples, begin, end, midLevel, rising), midLevel),
                        End = Interpolate(samples, end, endLevel),
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Whether the trace crosses the level between samples index - 1 and index.
        /// </summary>
        private static bool Crosses(double[] samples, int index, double level, bool rising)
        {
            return rising
                ? samples[index - 1] <= level && samples[index] > level
                : samples[index - 1] >= level && samples[index] < level;
        }

        private static bool Holds(double[] samples, int index, int holdSamples, double level, bool rising)
        {
            if (index + holdSamples >= samples.Length)
                return false;

            for (var i = index + 1; i <= index + holdSamples; i++)
            {
                if (rising ? samples[i] <= level : samples[i] >= level)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The index of the last crossing in (begin, end]. The trace is at or before the level
        /// at begin and past it at end, so there is one.
        /// </summary>
        private static int LastCrossing(double[] samples, int begin, int end, double level, bool rising)
        {
            var index = end;
            while (index > begin + 1 && !Crosses(samples, index, level, rising))
                index--;

            return index;
        }

        /// <summary>
        /// The fractional sample index where the line from sample index - 1 to sample index
        /// meets the level.
        /// </summary>
        private static double Interpolate(double[] samples, int index, double level)
        {
            return index - 1 + (level - samples[index - 1]) / (samples[index] - samples[index - 1]);
        }

        private sealed class Edge
        {
            public int StartIndex;
            public int EndIndex;
            public double Start;
            public double Mid;
            public double End;
        }
    }
}
