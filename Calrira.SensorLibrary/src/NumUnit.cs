/*
 * Converts numbers between units through a shared source unit: each concrete unit maps values to
 * and from it, in double or decimal, and ConvertTo chains both steps.
 */
namespace Calrira.SensorLibrary
{
    public abstract class NumUnit
    {
        /// <summary>
        /// The internal constructor keeps subclasses inside this assembly.
        /// </summary>
        internal NumUnit()
        {
        }

        public abstract UnitID ID { get; }

        public abstract string ShortName { get; }

        public abstract string LongName { get; }

        public abstract UnitKind UnitKind { get; }

        internal abstract double ConvertFromSourceUnit(double value);

        internal abstract double ConvertToSourceUnit(double value);

        internal abstract decimal ConvertFromSourceUnit(decimal value);

        internal abstract decimal ConvertToSourceUnit(decimal value);

        public double ConvertTo(double value, NumUnit toUnit)
        {
            // The same instance returns the value unchanged, skipping any rounding from the
            // two-step conversion.
            if (this == toUnit)
            {
                return value;
            }

            // Goes to the source unit by this unit's rule, then out of it by the target's rule.
            return toUnit.ConvertFromSourceUnit(this.ConvertToSourceUnit(value));
        }

        public decimal ConvertTo(decimal value, NumUnit toUnit)
        {
            if (this == toUnit)
            {
                return value;
            }

            return toUnit.ConvertFromSourceUnit(this.ConvertToSourceUnit(value));
        }

        public abstract double InferMinimumFromMaximum(double max);
    }
}
