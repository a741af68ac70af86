/*
 * XML-serializable time unit for logging intervals, with Unknown as the zero default.
 */
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml
{
    [XmlType]
    public enum LoggingIntervalUnit
    {
        Unknown,
        Seconds,
        Minutes,
        Hours
    }
}
