/*
 * Maps an XML interval element, a double time plus a unit, onto a LoggingInterval by casting the
 * time to decimal and translating the unit enum member by member.
 */
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml.Old
{
    public sealed class LoggingOptionsInterval
    {
        [XmlElement("time")]
        public double Time { get; set; }

        [XmlElement("unit")]
        public LoggingOptionsIntervalUnit Unit { get; set; }

        public LoggingInterval Upgrade()
        {
            // A time that is NaN, infinite or outside the decimal range makes the decimal cast
            // throw OverflowException.
            return new LoggingInterval
            {
                Time = (decimal) Time,
                Unit = ConvertUnit(Unit),
            };
        }

        private static LoggingIntervalUnit ConvertUnit(LoggingOptionsIntervalUnit unit)
        {
            switch (unit)
            {
                case LoggingOptionsIntervalUnit.Seconds:
                    return LoggingIntervalUnit.Seconds;
                case LoggingOptionsIntervalUnit.Minutes:
                    return LoggingIntervalUnit.Minutes;
                case LoggingOptionsIntervalUnit.Hours:
                    return LoggingIntervalUnit.Hours;
                // Any value other than the three named members, such as an integer cast into the
                // enum, becomes Unknown instead of throwing.
                default:
                    return LoggingIntervalUnit.Unknown;
            }
        }
    }
}
