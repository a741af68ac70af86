using System;
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml.Old
{
    /// <summary>
    /// Old threshold condition comparing a reading against a value expressed in ValueUnit.
    /// </summary>
    public sealed class ConditionReadingComparison
    {
        [XmlElement("reading")]
        public SerializedReading Reading { get; set; }

        [XmlElement("comparison")]
        public ConditionReadingComparisonOperator Comparison { get; set; }

        [XmlElement("value")]
        public double Value { get; set; }

        [XmlElement("value-unit")]
        public string ValueUnit { get; set; }

        public LoggingCondition Upgrade()
        {
            // Any failure here, including a null Reading, an unrecognised unit or an operator
            // outside the enum, yields null rather than failing the whole load.
            try
            {
                return new LoggingConditionComparison
                {
                    ReadingID = Reading.ID,
                    Comparison = ConvertOp(Comparison),
                    UnitKind = SensorLibrary.UnitKind.FindUnitForAnyUnitKind(new SensorLibrary.UnitID(ValueUnit)).UnitKind.ID.ID,
                    Unit = ValueUnit,
                    Value = (decimal)Value,
                };
            }
            catch
            {
                // If we got here, then the value-unit was not valid. As a result, it can't
                // be parsed. However, the file storage semantics imply that we should still
                // be able to parse the file. As a result, we should return null instead of
                // a complicated condition object.
                return null;
            }
        }

        private static LoggingConditionComparisonOperation ConvertOp(ConditionReadingComparisonOperator op)
        {
            switch (op)
            {
                case ConditionReadingComparisonOperator.GreaterThan:
                    return LoggingConditionComparisonOperation.GreaterThan;

                case ConditionReadingComparisonOperator.LessThan:
                    return LoggingConditionComparisonOperation.LessThan;

                default:
                    // Thrown on purpose so Upgrade's catch turns an unmapped operator into a null
                    // condition.
                    throw new ArgumentException();
            }
        }
    }

    /// <summary>
    /// The member order here differs from LoggingConditionComparisonOperation, so values must be
    /// mapped by name and never cast.
    /// </summary>
    public enum ConditionReadingComparisonOperator
    {
        GreaterThan,
        LessThan,
    }
}
