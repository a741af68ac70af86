/*
 * Well-known reading identifiers. Each is a ReadingID built from a "Measurement."-prefixed string
 * key and created once, so every access returns the same instance. ReadingIDComparer compares them
 * with ReadingID's == operator.
 */
namespace Calrira.SensorLibrary
{
    public static class ReadingIDs
    {
        /// <summary>
        /// The "Measurement." prefix sets these keys apart from the "Function." keys used in
        /// DeviceFunctionIDs.
        /// </summary>
        public static ReadingID ForwardAveragePower { get; } = new ReadingID("Measurement.ForwardAveragePower");
        public static ReadingID ReflectedAveragePower { get; } = new ReadingID("Measurement.ReflectedAveragePower");
        public static ReadingID Match { get; } = new ReadingID("Measurement.Match");
        public static ReadingID Temperature { get; } = new ReadingID("Measurement.Temperature");
        public static ReadingID Frequency { get; } = new ReadingID("Measurement.Frequency");
        /// <summary>
        /// ReadingNames also has PlusPeakPower, which has no identifier here, while MinusPeakPower
        /// and PlusPeakAveragePower do.
        /// </summary>
        public static ReadingID MinusPeakPower { get; } = new ReadingID("Measurement.MinusPeakPower");
        public static ReadingID PlusPeakAveragePower { get; } = new ReadingID("Measurement.PlusPeakAveragePower");
        public static ReadingID AveragePower { get; } = new ReadingID("Measurement.AveragePower");
        public static ReadingID PeakEnvelopePower { get; } = new ReadingID("Measurement.PeakEnvelopePower");
        public static ReadingID BurstAveragePower { get; } = new ReadingID("Measurement.BurstAveragePower");
        public static ReadingID CrestFactor { get; } = new ReadingID("Measurement.CrestFactor");
        public static ReadingID DutyCycle { get; } = new ReadingID("Measurement.DutyCycle");
        public static ReadingID CCDFFactor { get; } = new ReadingID("Measurement.CCDFFactor");
        public static ReadingID PostRiseTransitionOvershoot { get; } = new ReadingID("Measurement.PostRiseTransitionOvershoot");
        public static ReadingID PulseWidth { get; } = new ReadingID("Measurement.PulseWidth");
        public static ReadingID PulseRiseTime { get; } = new ReadingID("Measurement.PulseRiseTime");
        public static ReadingID PulseFallTime { get; } = new ReadingID("Measurement.PulseFallTime");
        public static ReadingID PulseOffTime { get; } = new ReadingID("Measurement.PulseOffTime");
        public static ReadingID PulsePeriod { get; } = new ReadingID("Measurement.PulsePeriod");
        public static ReadingID PRF { get; } = new ReadingID("Measurement.PRF");
        /// <summary>
        /// Confidence, Duration, PowerCCDF and PowerTimeSeries have no property of the same name in
        /// ReadingNames, so callers cannot look up their display names there.
        /// </summary>
        public static ReadingID Confidence { get; } = new ReadingID("Measurement.Confidence");
        public static ReadingID Duration { get; } = new ReadingID("Measurement.Duration");
        public static ReadingID PowerCCDF { get; } = new ReadingID("Measurement.PowerCCDF");
        public static ReadingID PowerTimeSeries { get; } = new ReadingID("Measurement.PowerTimeSeries");
        public static ReadingID PowerAlarmStatus { get; } = new ReadingID("Measurement.PowerAlarmStatus");
        /// <summary>
        /// UserInput, like every identifier here, is only a key; nothing in this class ties it to a
        /// Reading variant or a unit.
        /// </summary>
        public static ReadingID UserInput { get; } = new ReadingID("Measurement.UserInput");
    }
}
