/*
 * Interval units read from XML, which LoggingOptionsInterval converts one to one.
 */
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml.Old
{
    public enum LoggingOptionsIntervalUnit
    {
        Seconds,
        Minutes,
        Hours
    }
}
