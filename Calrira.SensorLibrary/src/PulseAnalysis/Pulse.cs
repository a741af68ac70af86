namespace Calrira.SensorLibrary.PulseAnalysis
{
    /// <summary>
    /// The measured parameters of one pulse. Times are in sample-index units and the
    /// repetition rate is per sample; the duty cycle and overshoot are fractions.
    /// </summary>
    public struct Pulse
    {
        public Pulse(double width, double riseTime, double fallTime, double offTime, double period, double dutyCycle, double postTransitionOvershoot)
        {
            Width = width;
            RiseTime = riseTime;
            FallTime = fallTime;
            OffTime = offTime;
            Period = period;
            DutyCycle = dutyCycle;
            PostTransitionOvershoot = postTransitionOvershoot;
        }

        /// <summary>
        /// From the mid-level crossing of the rising edge to that of the falling edge.
        /// </summary>
        public double Width { get; }

        /// <summary>
        /// From the start-level crossing of the rising edge to its end-level crossing.
        /// </summary>
        public double RiseTime { get; }

        /// <summary>
        /// From the start-level crossing of the falling edge to its end-level crossing.
        /// </summary>
        public double FallTime { get; }

        /// <summary>
        /// From the mid-level crossing of the falling edge to that of the next rising edge.
        /// </summary>
        public double OffTime { get; }

        /// <summary>
        /// From the mid-level crossing of the rising edge to that of the next rising edge.
        /// </summary>
        public double Period { get; }

        public double RepRate => 1d / Period;

        /// <summary>
        /// The width as a fraction of the period.
        /// </summary>
        public double DutyCycle { get; }

        /// <summary>
        /// How far the trace rises above the high state after the rising edge, as a fraction of
        /// the low-to-high span.
        /// </summary>
        public double PostTransitionOvershoot { get; }
    }
}
