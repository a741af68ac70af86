/*
 * Presents an on/off setting as a two-entry choice config, so the shared choice logic (membership
 * validation, ID-based serialization) handles it while subclasses only read and write a bool
 * through BoolValue.
 */
using Calrira.SensorLibrary.Properties;
using Calrira.Utilities;
using System.Collections.Generic;

namespace Calrira.SensorLibrary.Config {
    public abstract class BooleanConfig : ChoiceConfig {
        private readonly Choice disabledChoice = new Choice(new ChoiceID("Configuration.Disabled"), Resources.Disabled);
        private readonly Choice enabledChoice = new Choice(new ChoiceID("Configuration.Enabled"), Resources.Enabled);

        public BooleanConfig() {
            // Field initializers run before this body, so both choices already exist here;
            // disabled sits at index 0 and enabled at index 1.
            Choices = new[] { disabledChoice, enabledChoice }.AsReadOnly();
        }

        public sealed override IReadOnlyList<Choice> Choices { get; }

        protected Choice SelectChoice(bool enabled) {
            return enabled ? enabledChoice : disabledChoice;
        }

        protected bool ChoiceValue(Choice choice) {
            return choice == enabledChoice;
        }

        protected abstract bool BoolValue { get; set; }
        protected override Choice ValueInternal {
            get => SelectChoice(BoolValue);
            set => BoolValue = ChoiceValue(value);
        }
    }
}
