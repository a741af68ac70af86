/*
 * Wraps one sensor reading in a given mode and offers two editing actions on it, one for its
 * display unit and one for its meter scale. Each action builds an editor model from the stored
 * setting, awaits the view's editor, and writes back only when the editor model is valid. The unit
 * action reads and writes the session's ReadingUnitStore, either for this reading alone or for
 * every sibling reading with the same unit kind. The scale action turns the per-mode reading's
 * Scaling into an editor model through a visitor, then turns the edited model back into a Custom
 * or FullScale scaling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Sensors;
using Calrira.Utilities;
using Newtonsoft.Json;

namespace BrilaNo.UIModel
{
    public class ReadingModel : IReadingModel
    {
        private readonly SensorModelData sensor;
        private readonly SensorMode mode;

        internal ReadingModel(SensorModelData sensor, SensorMode mode, Reading reading)
        {
            this.sensor = sensor;
            this.mode = mode;
            Reading = reading;

            // The action list is fixed at construction; each action keeps a back reference to
            // reach the sensor, mode and reading.
            Actions = new IReadingActionModel[]
            {
                new EditUnitAction(this),
                new EditMeterScaleAction(this),
            }.AsReadOnly();
        }

        public Reading Reading { get; }

        public string Name => Reading.Name;

        public IReadOnlyList<IReadingActionModel> Actions { get; }

        private class EditUnitAction : IReadingActionModel
        {
            private readonly ReadingModel parent;

            public EditUnitAction(ReadingModel parent)
            {
                this.parent = parent;
            }

            public string Name => Properties.Resources.EditUnit;

            public async Task Run(ISensorView view)
            {
                var unitKind = parent.Reading.Unit.UnitKind;
                var units = unitKind.Units;
                var unitSelections = new List<ReadingUnitSelection>();
                // The automatic choice comes first, so the selection list holds one more entry
                // than the unit kind has units, in the kind's own unit order.
                unitSelections.Add(new ReadingUnitSelectionAutomatic());
                foreach (var unit in units)
                    unitSelections.Add(new ReadingUnitSelectedUnit(unit));

                var readingUnitStore = parent.sensor.SessionData.ReadingUnitStore;
                var currentSetting = readingUnitStore.GetReadingUnitSetting(parent.Reading);
                var unitSelectionEditorModel = new UnitSelectionEditorModel(unitSelections, currentSetting);

                var result = await view.ShowUnitSelectionEditor(unitSelectionEditorModel);

                // Validity is checked before the result, so an invalid editor state discards any
                // result the view returned.
                if (!unitSelectionEditorModel.IsValid)
                    return;

                // Only these two results write a setting; any other result value falls through and
                // nothing is stored.
                if (result == UnitSelectionResult.SettingUpdatedForThisReading)
                {
                    await readingUnitStore.UpdateReadingUnitSetting(parent.Reading,
                        unitSelectionEditorModel.Setting);
                }
                else if (result == UnitSelectionResult.SettingUpdatedForAll)
                {
                    // Only entries of the sensor's Readings that are ReadingModel instances are
                    // seen, then narrowed to the same unit kind; with three readings of which two
                    // share this kind, those two are passed along.
                    await readingUnitStore.UpdateReadingUnitSettingForAll(unitKind,
                        parent.sensor.Readings.OfType<ReadingModel>().Select(readingModel => readingModel.Reading).Where(
                            IsMemberOfAffectedReadings), unitSelectionEditorModel.Setting);
                }
            }

            private bool IsMemberOfAffectedReadings(Reading reading)
            {
                return reading.Unit.UnitKind == parent.Reading.Unit.UnitKind;
            }
        }

        private class EditMeterScaleAction : IReadingActionModel
        {
            private readonly ReadingModel parent;

            public EditMeterScaleAction(ReadingModel parent)
            {
                this.parent = parent;
            }

            public string Name => Properties.Resources.EditMeterScale;

            public async Task Run(ISensorView view)
            {
                // Scale settings are looked up per mode and per reading, so the same reading can
                // keep a different scale in another mode.
                var currentSetting = parent.sensor.SessionData.ModeData(parent.mode).ReadingData(parent.Reading);
                var meterScaleEditorModel =
                    currentSetting.Scaling.Visit(new MeterScalingModelCreator(parent.Reading));

                var result = await view.ShowScaleEditor(meterScaleEditorModel);

                // A false result from the editor, or an invalid model, leaves the stored scale
                // untouched.
                if (result && meterScaleEditorModel.IsValid)
                {
                    Scaling scaling;
                    // The Value reads on the decimals rely on UpdateIsValid having required both
                    // to be present in custom mode.
                    if (meterScaleEditorModel.SelectedScaleModeIndex == MeterScaleEditorModel.CustomModeIndex)
                        scaling = new Scaling.Custom(meterScaleEditorModel.CustomValueMaxDecimal.Value,
                            meterScaleEditorModel.CustomValueMinDecimal.Value,
                            meterScaleEditorModel.SelectedCustomValueUnit);
                    else
                        scaling = new Scaling.FullScale();

                    await currentSetting.UpdateMeterScale(scaling);
                }
            }

            public sealed class MeterScaleEditorModel : ScaleEditorModelBase
            {
                /// <summary>
                /// These indices match the order of ScaleModeNames below.
                /// </summary>
                public const int FullScaleModeIndex = 0;
                public const int CustomModeIndex = 1;

                public MeterScaleEditorModel(int selectedScaleModeIndex, string customValueMaxNumber,
                    string customValueMinNumber, IReadOnlyList<NumUnit> customValueUnits,
                    int selectedCustomValueUnitIndex) : base(selectedScaleModeIndex,
                    selectedCustomValueUnitIndex)
                {
                    CustomValueUnits = customValueUnits;

                    CustomValueMaxNumber = customValueMaxNumber;
                    CustomValueMinNumber = customValueMinNumber;

                    Initialize();
                }

                public override IReadOnlyList<string> ScaleModeNames { get; } = new[]
                {
                    Properties.Resources.FullScaleMode,
                    Properties.Resources.CustomScaleMode,
                }.AsReadOnly();

                public override string Title => Properties.Resources.EditMeterScale;

                protected override IReadOnlyList<NumUnit> CustomValueUnits { get; }

                protected override void SelectedScaleModeIndexUpdated()
                {
                    // The custom max, min and unit fields are enabled only while custom mode is
                    // selected.
                    CustomValueEnabled = SelectedScaleModeIndex == CustomModeIndex;
                }

                protected override void UpdateIsValid()
                {
                    if (SelectedScaleModeIndex == CustomModeIndex)
                    {
                        // For example, max 10 and min 0 with unit index 1 of three units is valid;
                        // max 5 and min 5 fails because max must be strictly greater.
                        IsValid =
                            CustomValueMaxDecimal.HasValue && CustomValueMinDecimal.HasValue &&
                            CustomValueMaxDecimal > CustomValueMinDecimal &&
                            SelectedCustomValueUnitIndex >= 0 &&
                            SelectedCustomValueUnitIndex < CustomValueUnitNames.Count;
                    }
                    else
                    {
                        // Full scale needs no custom values, only a mode index within the names
                        // list.
                        IsValid = SelectedScaleModeIndex >= 0 && SelectedScaleModeIndex < ScaleModeNames.Count;
                    }
                }
            }

            public sealed class MeterScalingModelCreator : IScalingVisitor<MeterScaleEditorModel>
            {
                private readonly Reading reading;

                public MeterScalingModelCreator(Reading reading)
                {
                    this.reading = reading;
                }

                /// <summary>
                /// Automatic has no mode of its own in this editor, so it opens as full scale and
                /// saving writes FullScale rather than Automatic.
                /// </summary>
                public MeterScaleEditorModel VisitAutomatic(Scaling.Automatic scaling)
                {
                    return CreateFullScaleModel();
                }

                public MeterScaleEditorModel VisitFullScale(Scaling.FullScale scaling)
                {
                    return CreateFullScaleModel();
                }

                public MeterScaleEditorModel VisitCustom(Scaling.Custom scaling)
                {
                    // The bounds are shown as text via ToString; if the stored unit is not among
                    // the kind's units, IndexOf gives -1, which keeps the model invalid in custom
                    // mode until a unit is picked.
                    return new MeterScaleEditorModel(MeterScaleEditorModel.CustomModeIndex,
                        scaling.Max.ToString(),
                        scaling.Min.ToString(), reading.Unit.UnitKind.Units,
                        reading.Unit.UnitKind.Units.IndexOf(scaling.Unit));
                }

                private MeterScaleEditorModel CreateFullScaleModel()
                {
                    // Full scale starts with empty custom values and the first unit preselected,
                    // ready if the user switches to custom mode.
                    return new MeterScaleEditorModel(MeterScaleEditorModel.FullScaleModeIndex, string.Empty,
                        string.Empty, reading.Unit.UnitKind.Units, 0);
                }
            }
        }
    }
}
