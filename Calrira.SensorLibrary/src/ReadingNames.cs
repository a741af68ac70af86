/*
 * Localized display names for readings, one per property. Each is read from the generated
 * Resources class on every access rather than cached, so a change of resource culture shows on the
 * next read. Callers pair a name with its reading identifier themselves.
 */
using Calrira.SensorLibrary.Properties;
namespace Calrira.SensorLibrary
{
    public static class ReadingNames
    {
        /// <summary>
        /// Property names mostly mirror those in ReadingIDs; nothing in this class maps an ID to
        /// its name.
        /// </summary>
        public static string ForwardAveragePower => Resources.Reading_ForwardAveragePower;
        public static string ReflectedAveragePower => Resources.Reading_ReflectedAveragePower;
        public static string Match => Resources.Reading_Match;
        public static string Temperature => Resources.Reading_Temperature;
        public static string Frequency => Resources.Reading_Frequency;
        /// <summary>
        /// PlusPeakPower has no identifier in ReadingIDs, while four IDs there (Confidence,
        /// Duration, PowerCCDF, PowerTimeSeries) have no name here.
        /// </summary>
        public static string PlusPeakPower => Resources.Reading_PlusPeakPower;
        public static string MinusPeakPower => Resources.Reading_MinusPeakPower;
        public static string PlusPeakAveragePower => Resources.Reading_PlusPeakAveragePower;
        public static string AveragePower => Resources.Reading_AveragePower;
        public static string PeakEnvelopePower => Resources.Reading_PeakEnvelopePower;
        public static string BurstAveragePower => Resources.Reading_BurstAveragePower;
        public static string CrestFactor => Resources.Reading_CrestFactor;
        public static string DutyCycle => Resources.Reading_DutyCycle;
        public static string CCDFFactor => Resources.Reading_CCDFFactor;
        public static string PostRiseTransitionOvershoot => Resources.Reading_PostRiseTransitionOvershoot;
        public static string PulseWidth => Resources.Reading_PulseWidth;
        public static string PulseRiseTime => Resources.Reading_PulseRiseTime;
        public static string PulseFallTime => Resources.Reading_PulseFallTime;
        public static string PulseOffTime => Resources.Reading_PulseOffTime;
        public static string PulsePeriod => Resources.Reading_PulsePeriod;
        public static string PRF => Resources.Reading_PRF;
        public static string PowerAlarmStatus => Resources.Reading_PowerAlarmStatus;
        public static string UserInput => Resources.Reading_UserInput;
    }
}
