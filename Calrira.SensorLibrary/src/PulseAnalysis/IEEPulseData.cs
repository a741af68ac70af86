namespace Calrira.SensorLibrary.PulseAnalysis
{
    /// <summary>
    /// A sampled trace with its state levels and the reference levels of its edges, as an
    /// IEEE 181 pulse measurement takes them.
    /// </summary>
    public class IEEPulseData<T, TNum> where TNum : struct, INumerical<T>
    {
        public IEEPulseData(T[] samples, PulseEdgeParam<T, TNum> risingEdge, PulseEdgeParam<T, TNum> fallingEdge, T highState, T lowState)
        {
            Samples = samples;
            RisingEdge = risingEdge;
            FallingEdge = fallingEdge;
            HighState = highState;
            LowState = lowState;
        }

        public T[] Samples { get; }

        public PulseEdgeParam<T, TNum> RisingEdge { get; }

        public PulseEdgeParam<T, TNum> FallingEdge { get; }

        public T HighState { get; }

        public T LowState { get; }
    }
}
