/*
 * Defines settings whose value is one entry from a fixed list of Choice objects. Validation checks
 * membership with Choice.ChoiceComparer, and serialization writes the chosen entry's ID string.
 * Deserialization looks that string up in Choices and then goes through SetValue, so the lock, the
 * equality check and the update notification apply just as they do for direct edits.
 */
using Calrira.SensorLibrary.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Config {

    public sealed class ChoiceConfigMetadata : ConfigMetadata {

        public ChoiceConfigMetadata(IReadOnlyList<Choice> choices) {
            Choices = choices;
        }

        public IReadOnlyList<Choice> Choices { get; }

        public override T Visit<T>(IConfigMetadataVisitor<T> visitor) {
            return visitor.VisitChoiceConfigMetadata(this);
        }
    }

    public abstract class ChoiceConfig : EditableConfig<Choice, ChoiceConfigMetadata> {

        public abstract IReadOnlyList<Choice> Choices { get; }

        public sealed override NumUnit Unit => UnitKind.NoneUnitKind.NoneUnit;

        public override ChoiceConfigMetadata Metadata {
            get {
                // Built anew on every read, so it reflects whatever Choices returns at that
                // moment.
                return new ChoiceConfigMetadata(Choices);
            }
        }

        public override void ValidateValueThrow(Choice value) {
            if (!Choices.Contains(value, Choice.ChoiceComparer.Instance)) {
                throw new InvalidConfigValueException(string.Format(Resources.InvalidChoice, value.Name));
            }
        }

        public sealed override string SerializeValue(NumUnit unit) {
            // The unit argument is ignored, since choices carry no unit.
            return Value.ID.ID;
        }

        public override async Task DeserializeValue(string value, NumUnit unit) {
            foreach (Choice choice in Choices) {
                // This is an exact, case-sensitive ID match: the first match wins, and an unknown
                // ID falls through to the throw.
                if (choice.ID.ID == value) {
                    await SetValue(choice);
                    return;
                }
            }

            throw new InvalidConfigValueException(string.Format(Resources.InvalidChoice, value));
        }

        public override T Visit<T>(IEditableConfigVisitor<T> visitor) {
            return visitor.VisitChoiceConfig(this);
        }
    }
}
