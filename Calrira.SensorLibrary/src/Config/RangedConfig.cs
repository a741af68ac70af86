/*
 * Implements numeric settings bounded by Min and Max, optionally restricted to whole numbers, in
 * the config's own Unit. Text is read and written in invariant culture, and the passed unit is
 * converted to or from Unit. Stored values and validation therefore always use the config's unit.
 */
using Calrira.SensorLibrary.Properties;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Config {
    public sealed class RangedConfigMetadata : ConfigMetadata {

        public RangedConfigMetadata(decimal min, decimal max, bool allowFraction, NumUnit unit) {
            Min = min;
            Max = max;
            AllowFraction = allowFraction;
            Unit = unit;
        }

        public decimal Min { get; }
        public decimal Max { get; }
        public bool AllowFraction { get; }
        public NumUnit Unit { get; }

        public override T Visit<T>(IConfigMetadataVisitor<T> visitor) {
            return visitor.VisitRangedConfigMetadata(this);
        }
    }

    public abstract class RangedConfig : EditableConfig<decimal, RangedConfigMetadata> {

        public abstract decimal Max { get; }
        public abstract decimal Min { get; }

        public abstract bool AllowFraction { get; }

        public sealed override RangedConfigMetadata Metadata => new RangedConfigMetadata(Min, Max, AllowFraction, Unit);

        public sealed override void ValidateValueThrow(decimal value) {
            // Both bounds are inclusive: with Min 0 and Max 10, both 0 and 10 pass, while 10.5
            // throws.
            if (!(value >= Min && value <= Max)) {
                throw new InvalidConfigValueException(string.Format(Resources.ValueNotInRange, value.ToString()));
            }

            // Truncate drops the fraction, so 2.5 becomes 2 and fails, while 2.0 equals itself and
            // passes.
            if (!AllowFraction && decimal.Truncate(value) != value) {
                throw new InvalidConfigValueException(string.Format(Resources.ValueCannotBeFractional, value.ToString()));
            }
        }

        public sealed override string SerializeValue(NumUnit unit) {
            // Invariant culture always writes a dot as the decimal separator, whatever the
            // machine's locale.
            return Unit.ConvertTo(Value, unit).ToString(CultureInfo.InvariantCulture);
        }

        public sealed override async Task DeserializeValue(string value, NumUnit unit) {
            if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal dec)) {
                throw new InvalidConfigValueException(Resources.ValueNotNumber);
            }

            // Conversion happens before SetValue, so the range checks compare the converted number
            // against Min and Max.
            await SetValue(unit.ConvertTo(dec, Unit));
        }

        public sealed override T Visit<T>(IEditableConfigVisitor<T> visitor) {
            return visitor.VisitRangedConfig(this);
        }
    }
}
