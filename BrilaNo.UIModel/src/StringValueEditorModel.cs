/*
 * Edit model for one string setting: it copies the current value, exposes the setting's name and
 * description, and checks each edited value with the setting's own ValidateValue, raising
 * PropertyChanged for Value and IsValid as they change.
 */
using Calrira.SensorLibrary.Config;
using System.ComponentModel;

namespace BrilaNo.UIModel
{
    internal sealed class StringValueEditorModel : IStringValueEditorModel
    {
        private readonly EditableConfig<string, StringConfigMetadata> config;
        private readonly IConfigData data;

        public StringValueEditorModel(
            EditableConfig<string, StringConfigMetadata> config,
            IConfigData data)
        {
            this.config = config;
            this.data = data;

            // Goes through the setter so the starting value is validated at once. If the setting's
            // value is null, the setter sees no change and IsValid stays false.
            this.Value = config.Value;
        }
        
        public string Title => this.config.Name;

        public string Description => this.config.Description;

        public event PropertyChangedEventHandler PropertyChanged;

        private bool isValid;
        public bool IsValid
        {
            get
            {
                return this.isValid;
            }
            private set
            {
                if (this.isValid != value)
                {
                    this.isValid = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValid)));
                }
            }
        }

        private string value;
        public string Value
        {
            get
            {
                return this.value;
            }
            set
            {
                if (this.value != value)
                {
                    this.value = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));

                    this.UpdateIsValid();
                }
            }
        }

        private void UpdateIsValid()
        {
            // The rule comes from the config, so this model keeps no rules of its own.
            this.IsValid = this.config.ValidateValue(this.Value);
        }
    }
}
