/*
 * Tests sensor-screen behaviour that needs more than one mode, settings and device functions,
 * using `TestSensor` in temporary storage. Each test builds a `TempSystemData` and runs its body
 * through `Run` on one thread. It opens a screen model with `TestContext.CreateSensorModel`,
 * answers dialogs through `TestView` delegates, and closes with the `Close` extension, which waits
 * until the session is free. Readings reach the model from the sensor's reading loop, not from the
 * test's own calls, so the tests poll up to 500 times at 10 ms before asserting. A second
 * `TestContext` on the same storage sees what the first saved, which is how the tests check that
 * state survives a reopen.
 */
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.Tests.UIModel;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;
using Xunit;

namespace BrilaNo.Tests.SensorScreen
{
    /// <summary>
    /// Sensor screen jobs the network device cannot show (it has one mode, no settings and no
    /// device functions), run on the UIModel test sensor.
    /// </summary>
    public class SensorModeTests
    {
        /// <summary>
        /// A `DoubleReading`, so `TestSensor.ReadValues` reports it; that method keeps only
        /// `DoubleReading` entries of the current mode.
        /// </summary>
        private static readonly Reading.DoubleReading Peak =
            new Reading.DoubleReading(new ReadingID("Measurement.PeakPower"), "Peak", UnitKind.Power.Watts);

        /// <summary>
        /// A method rather than a field, so each sensor gets its own mode object and a restored
        /// mode cannot rest on object identity. The mode adds one `Offset` setting and no device
        /// functions.
        /// </summary>
        private static SensorMode PulseMode() =>
            new SensorMode(new ModeID("Mode.Pulse"), "Pulse", new Reading[] { Peak }, new[] { new Offset() }, new IDeviceFunction[0]);

        /// <summary>
        /// Switching shows the new mode's readings and settings after the global ones, and the
        /// mode is saved: the sensor is put back in it when the screen opens again.
        /// </summary>
        [Fact]
        public void SwitchedModeShowsItsReadingsAndSettingsAndIsRestoredOnReopen()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var sensor = new TestSensor("A1", PulseMode());
                    storage.Sensors.Add(sensor);
                    var model = (await new TestContext(storage).CreateSensorModel(sensor)).Data;
                    // `TestSensor` always lists its own "Power" mode first and the modes given
                    // after it, so index 1 is Pulse.
                    Assert.Equal(new[] { "Power", "Pulse" }, model.Modes.Select(mode => mode.Name));
                    Assert.True(model.Modes[0].IsSelected);
                    // Before switching, only the sensor's global `Offset` is shown.
                    Assert.Single(model.Configurations);

                    await model.Modes[1].SwitchTo(new TestView());
                    Assert.True(model.Modes[1].IsSelected);
                    Assert.Equal("Peak", model.Readings.Single().Name);
                    // Two settings: the global `Offset` first, then the Pulse mode's own.
                    Assert.Equal(2, model.Configurations.Count);
                    // `ResultDisplay` stays empty until the reading loop delivers a batch for the
                    // new mode; waits up to about 5 s.
                    for (int i = 0; i < 500 && model.ReadingsData.Single().ResultDisplay == string.Empty; i++)
                        await Task.Delay(10);
                    // `TestSensor` reads 0.5 W for every reading, shown here as 500 mW.
                    Assert.Contains("500 mW", model.ReadingsData.Single().ResultDisplay);
                    // Waits until the session is released, so the next context can open it for the
                    // same serial.
                    await sensor.Close(model.SessionData.SessionModel);

                    // Same serial "A1", so the new model looks up the session the first one saved.
                    var reopened = new TestSensor("A1", PulseMode());
                    storage.Sensors.Add(reopened);
                    var again = (await new TestContext(storage).CreateSensorModel(reopened)).Data;
                    // A fresh `TestSensor` falls back to `Modes[0]` (Power), so only the stored
                    // session can have put it in Pulse.
                    Assert.Equal("Pulse", reopened.CurrentMode.Name);
                    Assert.Equal("Peak", again.Readings.Single().Name);
                    await reopened.Close(again.SessionData.SessionModel);
                });
        }

        /// <summary>
        /// A batch without one of the mode's readings drops its row; the row is shown again with
        /// its value when a later batch holds the reading once more.
        /// </summary>
        [Fact]
        public void ReadingMissingFromABatchLeavesTheListAndComesBack()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    // Pulse holds Power then Peak, so a limit of one result per batch keeps Power
                    // and drops Peak.
                    var sensor = new TestSensor("A1", new SensorMode(new ModeID("Mode.Pulse"), "Pulse", new Reading[] { TestSensor.Power, Peak }));
                    storage.Sensors.Add(sensor);
                    var model = (await new TestContext(storage).CreateSensorModel(sensor)).Data;
                    await model.Modes[1].SwitchTo(new TestView());
                    // `ReadValues` applies `Take(1)`, so the next batches lack Peak.
                    sensor.ResultCount = 1;
                    for (int i = 0; i < 500 && model.ReadingsData.Count > 1; i++)
                        await Task.Delay(10);
                    Assert.Single(model.ReadingsData);

                    // `int.MaxValue` lifts the limit, and every reading of the mode is returned
                    // again.
                    sensor.ResultCount = int.MaxValue;
                    // The row can come back before its value is shown, so the loop waits for both.
                    for (int i = 0; i < 500 && (model.ReadingsData.Count < 2 || model.ReadingsData[1].ResultDisplay == string.Empty); i++)
                        await Task.Delay(10);
                    Assert.Equal(2, model.ReadingsData.Count);
                    // Index 1 is Peak, the second reading of the mode, at 0.5 W.
                    Assert.Contains("500 mW", model.ReadingsData[1].ResultDisplay);
                    await sensor.Close(model.SessionData.SessionModel);
                });
        }

        /// <summary>
        /// Zero calibration runs only once the user confirms; other device functions run at once.
        /// </summary>
        [Fact]
        public void ZeroCalibrationAsksFirstAndOtherActionsRunAtOnce()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var sensor = storage.Sensor("A1");
                    // `Function` counts its runs, so the test sees whether the model actually ran
                    // it.
                    var zero = new Function(DeviceFunctionIDs.ZeroCalibration);
                    var reset = new Function(DeviceFunctionIDs.ResetPowerAlarm);
                    sensor.Functions = new IDeviceFunction[] { zero, reset };
                    var model = (await new TestContext(storage).CreateSensorModel(sensor)).Data;
                    // One action for each device function, in the order the sensor gives them.
                    Assert.Equal(2, model.SensorActions.Count);

                    // A declined question leaves `Runs` at 0; the accepted one below brings it to
                    // 1.
                    await model.SensorActions[0].Run(new TestView { Confirm = question => false });
                    Assert.Equal(0, zero.Runs);
                    await model.SensorActions[0].Run(new TestView { Confirm = question => true });
                    Assert.Equal(1, zero.Runs);
                    // `Confirm` is null on this view, so any question would throw; passing shows
                    // the reset runs without asking.
                    await model.SensorActions[1].Run(new TestView());
                    Assert.Equal(1, reset.Runs);
                    await sensor.Close(model.SessionData.SessionModel);
                });
        }

        /// <summary>
        /// Loading a preset gives its settings to the sensor and the screen; a setting edited
        /// afterwards is the one kept in the sensor's session.
        /// </summary>
        [Fact]
        public void LoadedPresetSetsTheSensorAndLaterEditsAreKept()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var context = new TestContext(storage);
                    var sensor = storage.Sensor("A1");
                    var model = (await context.CreateSensorModel(sensor)).Data;
                    // The editor delegate types 2.5 into the offset editor and accepts only if the
                    // editor finds the text valid.
                    var view = new TestView { NumericValue = editor => { editor.NumericValue = "2.5"; return editor.IsValid; } };
                    await model.Configurations.Single().EditConfig(view);
                    // Saves the current session, with offset 2.5, as a preset named "Bench" that
                    // is not the family default.
                    view.SavePreset = preset => { preset.IsDefaultPreset = false; preset.PresetName = "Bench"; return true; };
                    // At this point the list holds only the sensor's own session, so `Single`
                    // finds it.
                    await context.SessionEntries().Single().Action("SaveAsPresetAction").Run(view);
                    view.NumericValue = editor => { editor.NumericValue = "5"; return editor.IsValid; };
                    // The offset becomes 5 after the save, so the session and the preset now
                    // differ.
                    await model.Configurations.Single().EditConfig(view);

                    // The choice dialog takes the first entry whose name contains "Bench".
                    view.Choose = name => name.Contains("Bench");
                    await model.LoadPresetAction.Run(view);
                    // 2.5 rather than 5 shows the preset's value reached the sensor itself.
                    Assert.Equal(2.5m, sensor.OffsetConfig.Value);
                    Assert.Contains("2.5", model.Configurations.Single().DisplayValue);

                    // An edit after loading; the reopen below checks that this 3 is what the
                    // session keeps.
                    view.NumericValue = editor => { editor.NumericValue = "3"; return editor.IsValid; };
                    await model.Configurations.Single().EditConfig(view);
                    await sensor.Close(model.SessionData.SessionModel);
                    var reopened = storage.Sensor("A1");
                    var again = (await new TestContext(storage).CreateSensorModel(reopened)).Data;
                    // 3, not the preset's 2.5 or the earlier 5, came from the sensor's saved
                    // session.
                    Assert.Equal(3m, reopened.OffsetConfig.Value);
                    await reopened.Close(again.SessionData.SessionModel);
                });
        }

        /// <summary>
        /// A device function that only counts how often `Run` is called; its name is the ID's text.
        /// </summary>
        private sealed class Function : IDeviceFunction
        {
            public Function(DeviceFunctionID id) { ID = id; }
            public DeviceFunctionID ID { get; }
            public string Name => ID.ToString();
            /// <summary>
            /// Incremented without locking; the tests run on the single thread of
            /// `TempSystemData.Run`.
            /// </summary>
            public int Runs;
            public Task Run() { Runs++; return Task.CompletedTask; }
        }
    }
}
