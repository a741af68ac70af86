/*
 * Opens a test sensor's screen model through a test context over temporary storage. Each test acts
 * through the model's actions with a test view whose callbacks fill in the editors and return
 * whether to accept them. Results are checked at once, and some are checked again after the sensor
 * is closed and a new model is built over the same storage. The cases are a per-reading unit
 * choice, logging options, an added bar graph, the about and share texts, a failed read and an
 * edited setting. What a reopened model shows can only come from what the storage kept.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;
using Calrira.Utilities;
using Xunit;

namespace BrilaNo.Tests.UIModel
{
    /// <summary>What a sensor screen keeps between runs, and what it shows.</summary>
    public class SensorSettingsTests
    {
        [Fact]
        public void UnitChosenForAReadingOverridesTheKindDefaultAndIsKeptInTheSession()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var sensor = storage.Sensor("A1");
                    var model = await new TestContext(storage).CreateSensorModel(sensor);
                    var store = model.Data.SessionData.ReadingUnitStore;
                    var milliwatts = new ReadingUnitSelectedUnit(UnitKind.Power.Milliwatts);

                    // Makes watts the Power kind's unit for this reading. The reset at the end of
                    // the test falls back to it.
                    await store.UpdateReadingUnitSettingForAll(UnitKind.Power, new[] { TestSensor.Power }, new ReadingUnitSetting(new ReadingUnitSelectedUnit(UnitKind.Power.Watts), false));
                    // The editor's "this reading" choice, made through the reading's own action.
                    var view = new TestView
                    {
                        UnitSelection = editor => { editor.IsDefault = false; editor.ReadingSelectionSelectedIndex = UnitKind.Power.Units.IndexOf(UnitKind.Power.Milliwatts) + 1; return UnitSelectionResult.SettingUpdatedForThisReading; },
                    };
                    // The single reading's first action opens the unit editor, which calls
                    // UnitSelection. The editor's list sits one place after UnitKind.Power.Units,
                    // hence the +1 to pick milliwatts. The returned result scopes the change to
                    // this reading only.
                    await model.Data.Readings.Single().Actions[0].Run(view);
                    // For the value 0.5 the fixed per-reading unit wins over the kind's watts.
                    Assert.Equal(UnitKind.Power.Milliwatts, store.GetReadingUnit(TestSensor.Power, 0.5));
                    // The range bar: 500 mW of 0..2000 mW.
                    var reading = model.Data.ReadingsData.Single();
                    // The range bar updates some time after the unit change. The loop polls every
                    // 10 ms, up to 500 times (about 5 s), until the range's Max text ends in mW.
                    // The ?. and ?? keep it polling while no range exists yet.
                    for (int i = 0; i < 500 && !(reading.DataRange?.ValueOrDefault().Max ?? "").EndsWith("mW"); i++)
                        await Task.Delay(10);
                    // Compared to three decimal places.
                    Assert.Equal(0.25, reading.DataRange.Value.Value, 3);
                    // The sensor is closed with its session model before reopening. The new
                    // TestContext over the same storage then sees only what was saved.
                    await sensor.Close(model.Data.SessionData.SessionModel);

                    var reopened = storage.Sensor("A1");
                    var again = (await new TestContext(storage).CreateSensorModel(reopened)).Data.SessionData;
                    var setting = again.ReadingUnitStore.GetReadingUnitSetting(TestSensor.Power);
                    // The per-reading choice survived the restart as non-default milliwatts.
                    Assert.False(setting.IsDefault);
                    Assert.Equal(milliwatts, setting.Selection);

                    // Back to the default: the reading falls back to the kind's unit, watts.
                    await again.ReadingUnitStore.UpdateReadingUnitSetting(TestSensor.Power, new ReadingUnitSetting(new ReadingUnitSelectionAutomatic(), true));
                    Assert.True(again.ReadingUnitStore.GetReadingUnitSetting(TestSensor.Power).IsDefault);
                    Assert.Equal(UnitKind.Power.Watts, again.ReadingUnitStore.GetReadingUnit(TestSensor.Power, 0.5));
                    await reopened.Close(again.SessionModel);
                });
        }

        [Fact]
        public void LoggingOptionsStartALogAndAreOfferedAgainAfterARestart()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var sensor = storage.Sensor("A1");
                    var context = new TestContext(storage);
                    var model = (await context.CreateSensorModel(sensor)).Data;
                    var view = new TestView
                    {
                        LoggingOptions = editor =>
                        {
                            // Sets an interval of 2.5 in the unit at index 1 and a condition
                            // comparing with 10 using comparison index 1. Returning IsValid lets
                            // the action start logging only if the editor accepts these values.
                            editor.LoggingIntervalSelected = true;
                            editor.LoggingIntervalValue = "2.5";
                            editor.LoggingIntervalValueUnitSelectedIndex = 1;
                            editor.LoggingConditionSelected = true;
                            editor.LoggingConditionComparisonSelectedIndex = 1;
                            editor.LoggingConditionValue = "10";
                            return editor.IsValid;
                        },
                    };
                    await model.StartLoggingAction.Run(view);
                    Assert.True(model.IsLogging);
                    // The context counts the sensors that are logging, so starting and stopping
                    // move it between 1 and 0.
                    Assert.Equal(1, context.NumSensorsLogging);

                    await model.StopLoggingAction.Run(view);
                    Assert.False(model.IsLogging);
                    Assert.Equal(0, context.NumSensorsLogging);
                    // Stopping leaves Log-A1.log in the storage folder. Its first line carries the
                    // sensor's serial in a serialNumber JSON field.
                    Assert.Contains("\"serialNumber\":\"A1\"", File.ReadLines(Path.Combine(storage.Folder, "Log-A1.log")).First());
                    await sensor.Close(model.SessionData.SessionModel);

                    ILoggingOptionsEditorModel shown = null;
                    var reopened = storage.Sensor("A1");
                    var again = (await new TestContext(storage).CreateSensorModel(reopened)).Data;
                    // This time the editor declines by returning false, so the options are only
                    // shown. The shown variable keeps the editor so its values can be checked
                    // after the call.
                    await again.StartLoggingAction.Run(new TestView { LoggingOptions = editor => { shown = editor; return false; } });
                    Assert.True(shown.LoggingIntervalSelected && shown.LoggingConditionSelected && shown.IsValid);
                    Assert.Equal(("2.5", 1), (shown.LoggingIntervalValue, shown.LoggingIntervalValueUnitSelectedIndex));
                    // The reading index was never set, so it is expected to be 0.
                    Assert.Equal(("10", 1, 0), (shown.LoggingConditionValue, shown.LoggingConditionComparisonSelectedIndex, shown.LoggingConditionReadingSelectedIndex));
                    // Declining the editor starts no log.
                    Assert.False(again.IsLogging);
                    await reopened.Close(again.SessionData.SessionModel);
                });
        }

        [Fact]
        public void GraphAddedToAModeIsSavedAndShownAgainAfterARestart()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var sensor = storage.Sensor("A1");
                    var model = (await new TestContext(storage).CreateSensorModel(sensor)).Data;
                    // Describes a bar graph named Levels over the one Power reading, with
                    // full-scale scaling and an automatic unit.
                    var settings = new BarGraphSettings(model.SessionData, "Levels", UnitKind.Power, new[] { TestSensor.Power.ID }, new Scaling.FullScale(), new ReadingUnitSelectionAutomatic());
                    await model.AddNewGraph(await BarGraphModel.Create(model, settings, false));
                    await sensor.Close(model.SessionData.SessionModel);

                    var reopened = storage.Sensor("A1");
                    var again = (await new TestContext(storage).CreateSensorModel(reopened)).Data;
                    // The reopened model rebuilds its graphs from the saved settings, and exactly
                    // one bar graph must come back.
                    var graph = Assert.IsAssignableFrom<IBarGraphModel>(Assert.Single(again.Graphs));
                    Assert.Equal("Levels", graph.Name);
                    // The rebuild on reopening keeps the graph's reading, shown and saved.
                    Assert.Single(graph.BarData.Groups.SelectMany(group => group.Readings));
                    await reopened.Close(again.SessionData.SessionModel);
                    // This is checked after Close: the settings still list the Power reading's ID.
                    Assert.Equal(new[] { TestSensor.Power.ID }, ((BarGraphSettings)((GraphModelBase)graph).GraphSettings).Readings);
                    // storage.Logged must stay empty across both sessions.
                    Assert.Empty(storage.Logged);
                });
        }

        [Fact]
        public void AboutShowsTheDeviceAndShareAddsTheReadingsShown()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var model = (await new TestContext(storage).CreateSensorModel(storage.Sensor("A1"))).Data;
                    // Polls up to 500 times, every 10 ms, until the first reading is displayed, so
                    // the snapshot has a value to share.
                    for (int i = 0; i < 500 && model.ReadingsData.Single().ResultDisplay == string.Empty; i++)
                        await Task.Delay(10);
                    var view = new TestView();
                    await model.ShowSensorInfoAction.Run(view);
                    await model.ShareReadingSnapshotAction.Run(view);

                    Assert.Contains("A1", view.Shared[0]);
                    // StartsWith takes the prefix first: the snapshot must begin with the whole
                    // about text and then add the readings.
                    Assert.StartsWith(view.Shared[0], view.Shared[1]);
                    Assert.Contains("Power", view.Shared[1]);
                    // The shared snapshot shows the Power reading as 500 mW.
                    Assert.Contains("500 mW", view.Shared[1]);
                });
        }

        [Fact]
        public void FailedReadStopsTheReadingsAndTheirLoop()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var sensor = storage.Sensor("A1");
                    var model = (await new TestContext(storage).CreateSensorModel(sensor)).Data;
                    for (int i = 0; i < 500 && model.ReadingsData.Single().ResultDisplay == string.Empty; i++)
                        await Task.Delay(10);
                    // From here on every read fails with an I/O error. The loop below waits up to
                    // 5 s for the display to change to "-".
                    sensor.ReadFailure = new Calrira.SensorLibrary.Errors.SensorIOException("unplugged");
                    for (int i = 0; i < 500 && model.ReadingsData.Single().ResultDisplay != "-"; i++)
                        await Task.Delay(10);

                    // The dash shows that the reading stopped after the failure.
                    Assert.Equal("-", model.ReadingsData.Single().ResultDisplay);
                });
        }

        [Fact]
        public void SettingEditedOnTheScreenIsSavedAndGivenBackToTheSensorWhenReopened()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var sensor = storage.Sensor("A1");
                    var model = (await new TestContext(storage).CreateSensorModel(sensor)).Data;
                    // The numeric editor is given "2.5" and is accepted only if IsValid.
                    // EditConfig on the single configuration applies the value to the sensor's
                    // offset.
                    var view = new TestView { NumericValue = editor => { editor.NumericValue = "2.5"; return editor.IsValid; } };
                    await model.Configurations.Single().EditConfig(view);
                    // The offset holds a decimal, so it is compared with 2.5m.
                    Assert.Equal(2.5m, sensor.OffsetConfig.Value);
                    Assert.Contains("2.5", model.Configurations.Single().DisplayValue);
                    await sensor.Close(model.SessionData.SessionModel);

                    var reopened = storage.Sensor("A1");
                    var again = (await new TestContext(storage).CreateSensorModel(reopened)).Data;
                    // A fresh sensor object receives 2.5 from the saved session when its model is
                    // built.
                    Assert.Equal(2.5m, reopened.OffsetConfig.Value);
                    Assert.Empty(storage.Logged);
                });
        }
    }
}
