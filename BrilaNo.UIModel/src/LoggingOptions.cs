/*
 * Models a session's logging settings, made of a logging interval and a logging condition that are
 * each optional, and converts them to and from their Sessions.Xml counterparts. Units, comparison
 * operators and conditions are closed class hierarchies. Each base class has an internal
 * constructor, each static FromXml maps an XML value to the matching subclass, and each subclass's
 * ToXml maps it back. Unit and operator subclasses have no fields and define Equals by type, so
 * two instances of the same subclass are always equal, and fresh instances from FromXml compare
 * equal to ones held elsewhere.
 */
using System;
using Calrira.SensorLibrary;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// Both parts are optional and independent, so options may carry an interval, a condition, both
    /// or neither.
    /// </summary>
    public sealed class LoggingOptions
    {
        public LoggingOptions(Option<LoggingInterval> interval,
                              Option<LoggingCondition> condition)
        {
            Interval = interval;
            Condition = condition;
        }

        public Option<LoggingInterval> Interval { get; }

        public Option<LoggingCondition> Condition { get; }

        /// <summary>
        /// Each XML member is wrapped with Option.Create and mapped through the matching FromXml
        /// with Select.
        /// </summary>
        public static LoggingOptions FromXml(Sessions.Xml.LoggingOptions loggingOptions)
        {
            return new LoggingOptions
                (Option.Create(loggingOptions.Interval).Select(LoggingInterval.FromXml),
                 Option.Create(loggingOptions.Condition).Select(LoggingCondition.FromXml));
        }

        /// <summary>
        /// GetOrElse(null) writes null for whichever part is empty, leaving that XML member unset.
        /// </summary>
        public Sessions.Xml.LoggingOptions ToXml()
        {
            return new Sessions.Xml.LoggingOptions
                { Interval = Interval.Select(interval => interval.ToXml()).GetOrElse(null),
                  Condition = Condition.Select(condition => condition.ToXml()).GetOrElse(null) };
        }
    }

    /// <summary>
    /// Time is a decimal count of Unit. To get a duration it must be passed as a double to
    /// Unit.ToTimeSpan; for example, Time 1.5 with minutes gives 90 seconds.
    /// </summary>
    public sealed class LoggingInterval
    {
        public LoggingInterval(decimal time, LoggingIntervalUnit unit)
        {
            Time = time;
            Unit = unit;
        }

        public decimal Time { get; }

        public LoggingIntervalUnit Unit { get; }

        public static LoggingInterval FromXml(Sessions.Xml.LoggingInterval interval)
        {
            return new LoggingInterval(interval.Time, LoggingIntervalUnit.FromXml(interval.Unit));
        }

        public Sessions.Xml.LoggingInterval ToXml()
        {
            return new Sessions.Xml.LoggingInterval { Time = Time, Unit = Unit.ToXml() };
        }
    }

    /// <summary>
    /// The constructor is internal, so subclasses can only be declared in this assembly; the three
    /// shown cover seconds, minutes and hours.
    /// </summary>
    public abstract class LoggingIntervalUnit
    {
        public abstract string Name { get; }

        public abstract TimeSpan ToTimeSpan(double value);

        public abstract Sessions.Xml.LoggingIntervalUnit ToXml();

        internal LoggingIntervalUnit()
        {
        }

        /// <summary>
        /// Creates a new instance on every call, and any value other than the three known units
        /// throws a plain Exception.
        /// </summary>
        public static LoggingIntervalUnit FromXml(Sessions.Xml.LoggingIntervalUnit unit)
        {
            switch (unit)
            {
            case Sessions.Xml.LoggingIntervalUnit.Seconds:
                return new LoggingIntervalUnitSeconds();
            case Sessions.Xml.LoggingIntervalUnit.Minutes:
                return new LoggingIntervalUnitMinutes();
            case Sessions.Xml.LoggingIntervalUnit.Hours:
                return new LoggingIntervalUnitHours();
            default:
                throw new Exception("Invalid logging interval unit.");
            }
        }
    }

    public sealed class LoggingIntervalUnitSeconds
        : LoggingIntervalUnit
    {
        public override string Name => BrilaNo.UIModel.Properties.Resources.Seconds;

        public override TimeSpan ToTimeSpan(double value)
        {
            return TimeSpan.FromSeconds(value);
        }

        public override Sessions.Xml.LoggingIntervalUnit ToXml()
        {
            return Sessions.Xml.LoggingIntervalUnit.Seconds;
        }

        /// <summary>
        /// Equality is by type alone because instances hold no data. GetHashCode returns a constant
        /// distinct from the other units' 2 and 3, so equal objects hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is LoggingIntervalUnitSeconds;
        }

        public override int GetHashCode()
        {
            return 1;
        }
    }

    public sealed class LoggingIntervalUnitMinutes
        : LoggingIntervalUnit
    {
        public override string Name => BrilaNo.UIModel.Properties.Resources.Minutes;

        public override TimeSpan ToTimeSpan(double value)
        {
            return TimeSpan.FromMinutes(value);
        }

        public override Sessions.Xml.LoggingIntervalUnit ToXml()
        {
            return Sessions.Xml.LoggingIntervalUnit.Minutes;
        }

        public override bool Equals(object obj)
        {
            return obj is LoggingIntervalUnitMinutes;
        }

        public override int GetHashCode()
        {
            return 2;
        }
    }

    public sealed class LoggingIntervalUnitHours
        : LoggingIntervalUnit
    {
        public override string Name => BrilaNo.UIModel.Properties.Resources.Hours;

        /// <summary>
        /// TimeSpan.FromHours turns a double count of hours into a duration; for example, 0.25
        /// gives 15 minutes.
        /// </summary>
        public override TimeSpan ToTimeSpan(double value)
        {
            return TimeSpan.FromHours(value);
        }

        public override Sessions.Xml.LoggingIntervalUnit ToXml()
        {
            return Sessions.Xml.LoggingIntervalUnit.Hours;
        }

        public override bool Equals(object obj)
        {
            return obj is LoggingIntervalUnitHours;
        }

        public override int GetHashCode()
        {
            return 3;
        }
    }

    /// <summary>
    /// Visit lets callers branch on the concrete condition type, and the internal constructor keeps
    /// the set of condition kinds within this assembly.
    /// </summary>
    public abstract class LoggingCondition
    {
        public abstract Sessions.Xml.LoggingCondition ToXml();

        public abstract TResult Visit<TResult>(ILoggingConditionVisitor<TResult> visitor);

        internal LoggingCondition()
        {
        }

        /// <summary>
        /// Converts by visiting the XML condition with a new SessionConditionVisitor, so each XML
        /// condition kind maps to its own model class.
        /// </summary>
        public static LoggingCondition FromXml(Sessions.Xml.LoggingCondition condition)
        {
            return condition.Visit(new SessionConditionVisitor());
        }

        public sealed class SessionConditionVisitor
            : Calrira.Sessions.Xml.ILoggingConditionVisitor<LoggingCondition>
        {
            /// <summary>
            /// The unit is found in two steps: first the unit kind by its id, then the unit within
            /// that kind.
            /// </summary>
            public LoggingCondition VisitComparison(Sessions.Xml.LoggingConditionComparison condition)
            {
                return new LoggingConditionComparison
                    (new ReadingID(condition.ReadingID),
                     LoggingConditionComparisonOperation.FromXml(condition.Comparison),
                     condition.Value,
                     UnitKind.FindUnitKind(new UnitKindID(condition.UnitKind))
                        .FindUnit(new UnitID(condition.Unit)));
            }
        }
    }

    /// <summary>
    /// Identifies a reading by ReadingID and pairs it with an operator, a decimal threshold, and
    /// the unit that threshold is stated in.
    /// </summary>
    public sealed class LoggingConditionComparison : LoggingCondition
    {
        public LoggingConditionComparison(ReadingID readingID,
                                          LoggingConditionComparisonOperation comparison,
                                          decimal value,
                                          NumUnit valueUnit)
        {
            ReadingID = readingID;
            Comparison = comparison;
            Value = value;
            ValueUnit = valueUnit;
        }

        public ReadingID ReadingID { get; }

        /// <summary>
        /// Comparison is the only property here with a setter, so the operator can change after
        /// construction while the reading, value and unit cannot.
        /// </summary>
        public LoggingConditionComparisonOperation Comparison { get; set; }

        public decimal Value { get; }

        public NumUnit ValueUnit { get; }

        /// <summary>
        /// Both the unit kind id and the unit id are written, so FromXml can look the unit up again
        /// in two steps.
        /// </summary>
        public override Sessions.Xml.LoggingCondition ToXml()
        {
            return new Sessions.Xml.LoggingConditionComparison
                { ReadingID = ReadingID.ID,
                  Comparison = Comparison.ToXml(),
                  Value = Value,
                  UnitKind = ValueUnit.UnitKind.ID.ID,
                  Unit = ValueUnit.ID.ID };
        }

        public override TResult Visit<TResult>(ILoggingConditionVisitor<TResult> visitor)
        {
            return visitor.VisitComparison(this);
        }
    }

    /// <summary>
    /// Compare takes doubles, so decimal values such as a condition's Value must be converted
    /// before comparing.
    /// </summary>
    public abstract class LoggingConditionComparisonOperation
    {
        public abstract string Name { get; }

        public abstract bool Compare(double a, double b);

        public abstract Sessions.Xml.LoggingConditionComparisonOperation ToXml();

        internal LoggingConditionComparisonOperation()
        {
        }

        /// <summary>
        /// Only less-than and greater-than are mapped, and any other XML value throws a plain
        /// Exception.
        /// </summary>
        public static LoggingConditionComparisonOperation FromXml
            (Sessions.Xml.LoggingConditionComparisonOperation operation)
        {
            switch (operation)
            {
            case Sessions.Xml.LoggingConditionComparisonOperation.LessThan:
                return new LoggingConditionComparisonOperationLessThan();
            case Sessions.Xml.LoggingConditionComparisonOperation.GreaterThan:
                return new LoggingConditionComparisonOperationGreaterThan();
            default:
                throw new Exception("Invalid comparison operator.");
            }
        }
    }

    /// <summary>
    /// Declared without public, so code outside this assembly gets instances only through FromXml.
    /// </summary>
    sealed class LoggingConditionComparisonOperationLessThan
        : LoggingConditionComparisonOperation
    {
        public override string Name => BrilaNo.UIModel.Properties.Resources.LessThan;

        /// <summary>
        /// The comparison is strict, so equal values give false; for example, Compare(5, 5) is
        /// false for both operators.
        /// </summary>
        public override bool Compare(double a, double b)
        {
            return a < b;
        }

        public override Sessions.Xml.LoggingConditionComparisonOperation ToXml()
        {
            return Sessions.Xml.LoggingConditionComparisonOperation.LessThan;
        }

        /// <summary>
        /// Equality is by type only, with hash 1, while the greater-than operator uses 2.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is LoggingConditionComparisonOperationLessThan;
        }

        public override int GetHashCode()
        {
            return 1;
        }
    }

    sealed class LoggingConditionComparisonOperationGreaterThan
        : LoggingConditionComparisonOperation
    {
        public override string Name => BrilaNo.UIModel.Properties.Resources.GreaterThan;

        public override bool Compare(double a, double b)
        {
            return a > b;
        }

        public override Sessions.Xml.LoggingConditionComparisonOperation ToXml()
        {
            return Sessions.Xml.LoggingConditionComparisonOperation.GreaterThan;
        }

        public override bool Equals(object obj)
        {
            return obj is LoggingConditionComparisonOperationGreaterThan;
        }

        public override int GetHashCode()
        {
            return 2;
        }
    }
}
