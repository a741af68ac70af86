/*
 * Implements free-text settings limited to MaxLength characters. The text is stored and serialized
 * as-is, and the unit argument is ignored.
 */
using Calrira.SensorLibrary.Properties;
using System;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Config {
    public sealed class StringConfigMetadata : ConfigMetadata {

        public StringConfigMetadata(int maxLength) {
            MaxLength = maxLength;
        }

        public int MaxLength { get; }

        public override T Visit<T>(IConfigMetadataVisitor<T> visitor) {
            return visitor.VisitStringConfigMetadata(this);
        }
    }

    public abstract class StringConfig : EditableConfig<string, StringConfigMetadata> {

        public abstract int MaxLength { get; }

        public sealed override NumUnit Unit => UnitKind.NoneUnitKind.NoneUnit;

        /// <summary>
        /// Built anew on each read, taking MaxLength at that moment.
        /// </summary>
        public sealed override StringConfigMetadata Metadata => new StringConfigMetadata(MaxLength);

        public override void ValidateValueThrow(string value) {
            // The limit is inclusive: with MaxLength 8, an 8-character string passes and a
            // 9-character one throws.
            if (value.Length > MaxLength) {
                throw new InvalidConfigValueException(Resources.ValueTooLong);
            }
        }

        public sealed override string SerializeValue(NumUnit unit) {
            return Value;
        }

        public sealed override async Task DeserializeValue(string value, NumUnit unit) {
            // Validated here explicitly because SetValue skips validation when the text equals the
            // current value.
            ValidateValueThrow(value);
            await SetValue(value);
        }

        public sealed override T Visit<T>(IEditableConfigVisitor<T> visitor) {
            return visitor.VisitStringConfig(this);
        }
    }
}
