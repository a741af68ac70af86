/*
 * XML-serializable operator for a logging comparison condition: less than or greater than.
 */
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml
{
    [XmlType]
    public enum LoggingConditionComparisonOperation
    {
        LessThan,
        GreaterThan
    }
}
