/*
 * Wraps one editable sensor config for the UI. It keeps a formatted display string and raises
 * PropertyChanged when that string changes. Editing goes through a visitor that picks a dialog by
 * config type and returns either a deferred save function or null when nothing is to be saved.
 * EditConfig runs that function under a task message. It then invalidates the sensor's config
 * data, and for configs that invalidate the device it does this inside the sensor's
 * queue-invalidating action. Instances come from Create, so DisplayValue is filled before anyone
 * binds to it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.UIModel.Properties;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    internal class ConfigModel : IConfigModel, INotifyPropertyChanged
    {
        private readonly SensorModelData sensor;
        private readonly IEditableConfig config;
        private readonly IConfigData configData;
        /// <summary>
        /// Cached text shown for the config, written only through the DisplayValue setter so every
        /// change raises the event; it stays null until UpdateData runs.
        /// </summary>
        private string displayValue;

        /// <summary>
        /// One formatter is shared by all instances because it keeps no state between visits.
        /// </summary>
        private static readonly DisplayValueFormatter displayValueFormatter = new DisplayValueFormatter();

        /// <summary>
        /// Private so callers must go through Create, which fills DisplayValue right after
        /// construction.
        /// </summary>
        private ConfigModel(SensorModelData sensor, IEditableConfig config, IConfigData configData)
        {
            this.sensor = sensor;
            this.config = config;
            this.configData = configData;
        }

        #region properties
        public string Name
        {
            get
            {
                return this.config.Name;
            }
        }

        // The displayValue needs to be updated on the UI thread, outside this class we have configs of different
        // threads, so the display values too.
        public string DisplayValue
        {
            get
            {
                return this.displayValue;
            }
            private set
            {
                // String value equality means writing the same text again raises no event, so
                // calling UpdateData with an unchanged config stays silent.
                if (this.displayValue != value)
                {
                    this.displayValue = value;
                    if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("DisplayValue"));
                }
            }
        }

        internal IEditableConfig Config
        {
            get
            {
                return this.config;
            }
        }
        #endregion

        /// <summary>
        /// Runs UpdateData before returning, so the model never reaches a caller with a null
        /// DisplayValue unless the formatter itself yields null.
        /// </summary>
        public static ConfigModel Create(SensorModelData sensor, IEditableConfig config, IConfigData configData)
        {
            var model = new ConfigModel(sensor, config, configData);
            model.UpdateData();
            return model;
        }
        #region public methods
        public void UpdateData()
        {
            // Visit dispatches back to the DisplayValueFormatter method that matches the config's
            // concrete type and returns its string.
            this.DisplayValue = this.config.Visit(displayValueFormatter);
        }

        public async Task EditConfig(ISensorView view)
        {
            // Only the dialog step is awaited here; the visitor hands back the save work as a
            // function, or null if the user cancelled or entered an invalid value.
            var saveConfigFunc = await this.config.Visit(new ConfigEditVisitor(this, view));
            if (saveConfigFunc != null)
            {
                await view.ShowTaskMessage(
                    async () =>
                    {
                        // The save always runs before InvalidateConfigData, and before
                        // InvalidateDevice in the device branch, so invalidation happens only
                        // after the new value has been written.
                        if (this.config.InvalidatesDevice)
                            await this.sensor.RunQueueInvalidatingAction(async () =>
                            {
                                await saveConfigFunc();
                                this.sensor.InvalidateConfigData();
                                await this.sensor.InvalidateDevice();
                            });
                        else
                        {
                            await saveConfigFunc();
                            this.sensor.InvalidateConfigData();
                        }
                    },
                    Resources.SavingConfiguration);
            }
        }
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// That's the visitor for formatting the configs display value. It needs to be instantiated only once and the result
        /// will be passed to the config.
        /// </summary>
        private class DisplayValueFormatter : IEditableConfigVisitor<string>
        {

            public DisplayValueFormatter()
            {
            }

            public string VisitChoiceConfig(EditableConfig<Choice, ChoiceConfigMetadata> config)
            {
                // Choice configs show the selected choice's name, the same text
                // ConfigChoiceNameSelector gives the selection dialog.
                return config.Value.Name;
            }

            public string VisitRangedConfig(EditableConfig<decimal, RangedConfigMetadata> config)
            {
                // The parameterless decimal ToString uses the current culture, so 1.5 shows as
                // "1,5" under a culture with a comma decimal separator.
                return config.Value.ToString();
            }

            public string VisitStringConfig(EditableConfig<string, StringConfigMetadata> config)
            {
                return config.Value;
            }
        }

        /// <summary>
        /// The visitor for editing the configs. Each time a config is edited and saved a new visitor is generated.
        /// This class manages the required save operation derived from the controls selected by the user in the config GUI.        
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "This is a visitor and one dispatch method per config type is required")]
        private class ConfigEditVisitor : IEditableConfigVisitor<Task<Func<Task>>>
        {
            private readonly ISensorView view;
            /// <summary>
            /// Gives the visitor access to the enclosing model's private sensor and configData
            /// fields.
            /// </summary>
            private readonly ConfigModel parent;

            public ConfigEditVisitor(ConfigModel parent, ISensorView view)
            {
                this.parent = parent;
                this.view = view;
            }
            #region IDataVisitor<ConfigModel> members
            public async Task<Func<Task>> VisitChoiceConfig(EditableConfig<Choice, ChoiceConfigMetadata> config)
            {
                var oldChoice = config.Value;
                // The dialog preselects the current value, found by comparing with ChoiceComparer
                // rather than by reference.
                var selectedChoiceOpt = await this.view.ShowChoiceSelectionDialog(
                    string.Format(CultureInfo.CurrentCulture, Resources.EditConfig, config.Name),
                    config.Metadata.Choices,
                    config.Metadata.Choices.IndexOf(oldChoice, Choice.ChoiceComparer.Instance),
                    new ConfigChoiceNameSelector());
                // No value means the dialog was dismissed, so null is returned and EditConfig
                // saves nothing.
                if (selectedChoiceOpt.HasValue)
                {
                    // because a save method can run on the sensors message queue we can not wait for it
                    // instead we return a function that needs now be run in a dispatcher
                    return async () =>
                    {
                        // The chosen value is read from the captured option only when the returned
                        // function runs.
                        var selectedChoice = selectedChoiceOpt.Value;
                        // Each save function calls StopLogging before UpdateConfigValue.
                        await this.parent.sensor.StopLogging();
                        await this.parent.configData.UpdateConfigValue(async () =>
                        {
                            await config.SetValue(selectedChoice);
                            // Choice and string values carry no unit, so both the serialization
                            // and the returned unit use NoneUnit.
                            return Tuple.Create(config.SerializeValue(UnitKind.NoneUnitKind.NoneUnit), UnitKind.NoneUnitKind.NoneUnit);
                        });
                    };
                }
                else return null;
            }
            
            public async Task<Func<Task>> VisitRangedConfig(EditableConfig<decimal, RangedConfigMetadata> config)
            {
                // The editor model is built from the config and the shared config data, so it has
                // what it needs to offer units and check input.
                var editorModel = new NumericValueEditorModel(config, this.parent.configData);

                // because a save method can run on the sensors message queue we can not wait for it
                // instead we return a function that needs now be run in a dispatcher
                if (await this.view.ShowNumericValueEditor(editorModel) && editorModel.IsValid)
                {
                    return async () =>
                    {
                        var selectedUnit = editorModel.SelectedUnit;
                        // The entered number is converted from the user's selected unit into the
                        // config's metadata unit before SetValue. For example, a value typed in
                        // another unit is stored in the metadata unit, while the serialized form
                        // and the returned unit below keep the selected unit.
                        var convertedValue = selectedUnit.ConvertTo(editorModel.NumericValueDecimal.Value, config.Metadata.Unit);
                        await this.parent.sensor.StopLogging();
                        await this.parent.configData.UpdateConfigValue(async () =>
                        {
                            await config.SetValue(convertedValue);
                            return Tuple.Create(config.SerializeValue(selectedUnit), selectedUnit);
                        });
                    };
                }
                else return null;
            }

            public async Task<Func<Task>> VisitStringConfig(EditableConfig<string, StringConfigMetadata> config)
            {
                var editor = new StringValueEditorModel(config, this.parent.configData);

                if (await this.view.ShowStringValueEditor(editor) && editor.IsValid)
                    return async () =>
                    {
                        // The text is taken from the editor when the save function runs, not when
                        // the dialog closes.
                        var resultValue = editor.Value;
                        await this.parent.sensor.StopLogging();
                        await this.parent.configData.UpdateConfigValue(async () =>
                        {
                            await config.SetValue(resultValue);
                            return Tuple.Create(config.SerializeValue(UnitKind.NoneUnitKind.NoneUnit), UnitKind.NoneUnitKind.NoneUnit);
                        });
                    };
                else return null;
            }
            #endregion
        }

        /// <summary>
        /// A little helper class for selecting a name from an enumerable.
        /// </summary>
        private class ConfigChoiceNameSelector : INameSelector<Choice>
        {
            public ConfigChoiceNameSelector()
            {
            }
            /// <summary>
            /// Used by the choice dialog to label each entry.
            /// </summary>
            public string GetName(Choice choice)
            {
                return choice.Name;
            }
        }
    }



}
