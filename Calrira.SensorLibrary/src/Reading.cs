/*
 * Reading describes a kind of measurement (ID, name, unit) as a closed set of three nested
 * variants, each dispatching to its own IReadingVisitor method and comparing by value.
 * ReadingStatusHelpers merges statuses, and ReadingIDComparer lets ReadingID key hashed
 * collections.
 */
using System.Collections.Generic;
namespace Calrira.SensorLibrary
{
    public static class ReadingStatusHelpers
    {
        /**
         * Finds the more severe of the two statuses.  The ordering is
         * normal < questionable < alarm.
         */
        public static ReadingStatus WorseStatus(ReadingStatus a, ReadingStatus b){
            // Any status outside the three named ones falls to the default branch and counts as
            // Alarm; e.g. WorseStatus(Questionable, Normal) gives Questionable and
            // WorseStatus(Normal, Alarm) gives Alarm.
            switch (a) {
                case ReadingStatus.Normal:
                    return b;
                case ReadingStatus.Questionable:
                    switch (b){
                        case ReadingStatus.Normal: return ReadingStatus.Questionable;
                        default: return b;
                    }
                case ReadingStatus.Alarm:
                    return ReadingStatus.Alarm;
                default:
                    return ReadingStatus.Alarm;
            }
        }
    }

    /// <summary>
    /// Delegates to ReadingID's == and GetHashCode, so hashed collections use the same equality as
    /// code comparing IDs directly.
    /// </summary>
    public sealed class ReadingIDComparer : IEqualityComparer<ReadingID>
    {
        public static ReadingIDComparer Instance { get; } = new ReadingIDComparer();
        public bool Equals(ReadingID x, ReadingID y)
        {
            return x == y;
        }

        public int GetHashCode(ReadingID obj)
        {
            return obj.GetHashCode();
        }
    }

    public abstract class Reading
    {
        public abstract override bool Equals(object obj);
        public abstract override int GetHashCode();
        /// <summary>
        /// Double dispatch: each variant calls its matching visitor method, letting callers branch
        /// on the variant without type checks.
        /// </summary>
        public abstract TResult Visit<TResult>(IReadingVisitor<TResult> visitor);

        /// <summary>
        /// Private constructor: only the nested classes below can derive, so visitors only ever see
        /// these three variants.
        /// </summary>
        private Reading(ReadingID id, string name, NumUnit unit)
        {
            ID = id;
            Name = name;
            Unit = unit;
        }
        public ReadingID ID { get; }
        public string Name { get; }
        public NumUnit Unit { get; }

        public sealed class DoubleReading : Reading
        {
            public DoubleReading(ReadingID id, string name, NumUnit unit) : base(id, name, unit) { }
            public override TResult Visit<TResult>(IReadingVisitor<TResult> visitor)
            {
                return visitor.VisitDoubleReading(this);
            }

            public override bool Equals(object obj)
            {
                // Equal only when both are DoubleReading with the same ID, name and unit; a
                // DoubleArrayReading with equal fields is not equal.
                return obj is DoubleReading reading &&
                    ID == reading.ID &&
                    Name == reading.Name &&
                    Unit == reading.Unit;
            }
            public override int GetHashCode()
            {
                // Weighted sum of field hashes (weights 1, 3, 7) over the same fields Equals
                // compares, so equal readings hash alike.
                return ID.GetHashCode() + Name.GetHashCode() * 3 + Unit.GetHashCode() * 7;
            }
        }
        public sealed class DoubleArrayReading : Reading
        {
            public DoubleArrayReading(ReadingID id, string name, NumUnit unit, NumUnit xUnit) : base(id, name, unit)
            {
                XUnit = xUnit;
            }
            public NumUnit XUnit { get; }
            public override TResult Visit<TResult>(IReadingVisitor<TResult> visitor)
            {
                return visitor.VisitDoubleArrayReading(this);
            }

            public override bool Equals(object obj)
            {
                // Adds XUnit to the compared fields, so two array readings that differ only in
                // x-axis unit are unequal.
                return obj is DoubleArrayReading reading &&
                    ID == reading.ID &&
                    Name == reading.Name &&
                    Unit == reading.Unit &&
                    XUnit == reading.XUnit;
            }
            public override int GetHashCode()
            {
                return ID.GetHashCode() + Name.GetHashCode() * 3 + Unit.GetHashCode() * 7 + Unit.GetHashCode() * 13;
            }
        }
        public sealed class StringReading : Reading
        {
            /// <summary>
            /// String readings carry no unit of their own; the base Unit is fixed to the none unit
            /// and left out of equality.
            /// </summary>
            public StringReading(ReadingID id, string name) : base(id, name, UnitKind.NoneUnitKind.NoneUnit) { }
            public override TResult Visit<TResult>(IReadingVisitor<TResult> visitor)
            {
                return visitor.VisitStringReading(this);
            }

            public override bool Equals(object obj)
            {
                return obj is StringReading reading &&
                    ID == reading.ID &&
                    Name == reading.Name;
            }
            public override int GetHashCode()
            {
                return ID.GetHashCode() + Name.GetHashCode() * 3;
            }
        }
    }
}
