/*
 * Hosts the UI-model tests without hardware or platform storage. `TempSystemData` implements
 * `ISystemData` over a temporary folder, one XML file per session named by session ID, and
 * collects errors and exceptions from its log in `Logged`. `TestSensor` and `Offset` supply
 * readings and a setting; `TestContext` wires the context model with the HTTP stream factory and
 * no scanners. `TestView` answers every dialog through delegates a test sets, and records errors,
 * opened screens and shared text. A test creates `TempSystemData` in a `using`, registers sensors
 * with it, and runs its body through `Run`, so sensors are disposed before `Dispose` deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Network;
using Calrira.Utilities;
using Nito.AsyncEx;

namespace BrilaNo.Tests.UIModel
{
    /// <summary>Platform storage in a temporary folder, laid out as the desktop one: one file per session.</summary>
    internal sealed class TempSystemData : ISystemData, IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "uimodel-tests-" + Guid.NewGuid());
        /// <summary>
        /// Holds errors and exceptions sent to the log; debug and warning messages are dropped.
        /// </summary>
        public readonly List<Exception> Logged = new List<Exception>();

        /// <summary>
        /// Every sensor listed here is disposed when `Run` ends, including ones the test never
        /// closes.
        /// </summary>
        public readonly List<SensorBase> Sensors = new List<SensorBase>();

        /// <summary>
        /// The session folder must exist before the first `FindSessions`, since
        /// `Directory.GetFiles` throws on a missing folder.
        /// </summary>
        public TempSystemData() { Directory.CreateDirectory(SessionFolder); LogHandler = new Log(this); }

        /// <summary>
        /// Registers the sensor so that `Run` disposes it.
        /// </summary>
        public TestSensor Sensor(string serial) { var sensor = new TestSensor(serial); Sensors.Add(sensor); return sensor; }

        /// <summary>
        /// Runs a test on one thread, as the UI thread runs the model. The sensors are closed at the
        /// end, also when the test fails, so that their reading loops end and the run returns.
        /// </summary>
        public void Run(Func<Task> test) =>
            AsyncContext.Run(async () => { try { await test(); } finally { Sensors.ForEach(sensor => sensor.Dispose()); } });

        public string SessionFolder => Path.Combine(Folder, "sessions");
        /// <summary>
        /// The session ID is the file name without ".xml", the part `FindSessions` reads back, so
        /// an ID round-trips through the folder.
        /// </summary>
        private string SessionPath(SessionID id) => Path.Combine(SessionFolder, id.ID + ".xml");
        private string RememberedPath => Path.Combine(Folder, "remembered_devices");

        /// <summary>
        /// Every file in the folder counts as a session, including ones written directly by a test.
        /// </summary>
        public Task<IEnumerable<SessionID>> FindSessions() =>
            Task.FromResult<IEnumerable<SessionID>>(Directory.GetFiles(SessionFolder).Select(file => new SessionID(Path.GetFileNameWithoutExtension(file))).ToList());
        public Task<Stream> ReadSession(SessionID id) => Task.FromResult<Stream>(File.OpenRead(SessionPath(id)));
        /// <summary>
        /// `File.Create` overwrites, so writing a session replaces its previous file.
        /// </summary>
        public Task<Stream> WriteSession(SessionID id) => Task.FromResult<Stream>(File.Create(SessionPath(id)));
        /// <summary>
        /// The file is created empty before the caller writes, under a new GUID as its ID.
        /// </summary>
        public Task<Tuple<Stream, SessionID>> WriteNewSession()
        {
            var id = new SessionID(Guid.NewGuid().ToString());
            return Task.FromResult(Tuple.Create<Stream, SessionID>(File.Create(SessionPath(id)), id));
        }
        public Task RemoveSession(SessionID id) { File.Delete(SessionPath(id)); return Task.CompletedTask; }
        /// <summary>
        /// Throws `FileNotFoundException` until the remembered devices have been written once.
        /// </summary>
        public Task<Stream> ReadRememberedDevices() => Task.FromResult<Stream>(File.OpenRead(RememberedPath));
        public Task<Stream> WriteRememberedDevices() => Task.FromResult<Stream>(File.Create(RememberedPath));
        public Task<TextWriter> OpenSensorLog(SensorBase sensor, DateTime timestamp) =>
            Task.FromResult<TextWriter>(File.CreateText(Path.Combine(Folder, "Log-" + sensor.Serial + ".log")));
        public ILogHandler LogHandler { get; }

        public void Dispose() => Directory.Delete(Folder, true);

        private sealed class Log : ILogHandler
        {
            private readonly TempSystemData parent;
            public Log(TempSystemData parent) { this.parent = parent; }
            public void LogDebug(string message) { }
            public void LogWarning(string message) { }
            /// <summary>
            /// Error messages are wrapped as exceptions, so `Logged` holds a single type.
            /// </summary>
            public void LogError(string message) => parent.Logged.Add(new Exception(message));
            public void LogException(Exception ex) => parent.Logged.Add(ex);
        }
    }

    /// <summary>
    /// A power meter without hardware: a mode with one power reading in watts, any further modes
    /// given, an offset setting and the device functions a test sets. Each reading of the current
    /// mode reads 0.5 of a full scale of 2.
    /// </summary>
    internal sealed class TestSensor : SensorBase
    {
        public static readonly Reading.DoubleReading Power =
            new Reading.DoubleReading(new ReadingID("Measurement.Power"), "Power", UnitKind.Power.Watts);

        /// <summary>
        /// Modes are Power first, then the given modes in order; for example, `TestSensor("A1",
        /// PulseMode())` gives Power, Pulse.
        /// </summary>
        public TestSensor(string serial, params SensorMode[] moreModes)
        {
            Serial = serial;
            Modes = new[] { new SensorMode(new ModeID("Mode.Power"), "Power", new Reading[] { Power }) }.Concat(moreModes).ToList();
        }

        public override string Model => "5015";
        /// <summary>
        /// All test sensors share family 5010, so a family default preset applies to any serial.
        /// </summary>
        public override ModelFamily ModelFamily { get; } = new ModelFamily("5010");
        public override string Serial { get; }
        public override string FirmwareVersion => "1.0";
        public override double OffsetSettingValue => 0;
        public override int SmoothingSettingValue => 0;
        public override bool DataReady { get; set; }
        public override IReadOnlyList<SensorMode> Modes { get; }
        /// <summary>
        /// Public so tests can read the value the model set; `GlobalConfigs` returns this same
        /// instance on each call.
        /// </summary>
        public readonly Offset OffsetConfig = new Offset();
        public override IReadOnlyList<IEditableConfig> GlobalConfigs => new IEditableConfig[] { OffsetConfig };
        public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; } = new IEditableConfig[0];
        /// <summary>
        /// Set by a test before the model is created; `GlobalDeviceFunctions` reads it on each
        /// call.
        /// </summary>
        public IReadOnlyList<IDeviceFunction> Functions = new IDeviceFunction[0];
        public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions => Functions;
        private SensorMode currentMode;
        /// <summary>
        /// Null until `SetCurrentMode` is called, so a new sensor reports its first mode, Power.
        /// </summary>
        public override SensorMode CurrentMode => currentMode ?? Modes[0];
        public override Task SetCurrentMode(SensorMode mode) { currentMode = mode; return Task.CompletedTask; }

        /// <summary>
        /// When set, every later `ReadValues` throws it.
        /// </summary>
        public Exception ReadFailure;
        /// <summary>
        /// Caps the results in each batch; `int.MaxValue` means no cap.
        /// </summary>
        public int ResultCount = int.MaxValue;

        public override async Task<IReadOnlyList<ReadingResult>> ReadValues()
        {
            // Paces the reading loop at about 10 ms per batch and always yields before returning.
            await Task.Delay(10);
            if (ReadFailure != null) throw ReadFailure;
            // Each `DoubleReading` gives 0.5 with 2 as the full scale. `Take(ResultCount)` keeps
            // the first ones in mode order; for example, 1 on [Power, Peak] returns only Power.
            return CurrentMode.Readings.OfType<Reading.DoubleReading>().Select(reading => new ReadingResult.DoubleResult(reading, 0.5, 2, DateTime.Now)).Take(ResultCount).ToList();
        }
    }

    /// <summary>A setting kept by the sensor itself, from -10 to 10 dB.</summary>
    internal sealed class Offset : RangedConfig
    {
        public override ConfigID ID { get; } = new ConfigID("Configuration.InputOffset");
        public override string Name => "Offset";
        public override string Description => "Offset";
        /// <summary>
        /// The range is -10 to 10 with fractions allowed, so the 2.5 typed by the tests is in
        /// range.
        /// </summary>
        public override decimal Max => 10;
        public override decimal Min => -10;
        public override bool AllowFraction => true;
        public override NumUnit Unit => UnitKind.DecibelKind.Decibels;
        public override bool InvalidatesDevice => false;
        public override bool IsPersistentConfig => false;
        /// <summary>
        /// Each `Offset` has its own lock.
        /// </summary>
        protected override AsyncLock SensorLock { get; } = new AsyncLock();
        /// <summary>
        /// Held in memory only; a new `TestSensor` starts at 0 until a session or preset sets it.
        /// </summary>
        protected override decimal ValueInternal { get; set; }
        protected override Task OnUpdated() => Task.CompletedTask;
    }

    /// <summary>
    /// Thin wrapper that hands the screen data to the context; `Readings` and `Configurations` read
    /// through to it.
    /// </summary>
    internal sealed class TestSensorModel : ISensorModel
    {
        public TestSensorModel(SensorModelData data) { Data = data; }
        public SensorModelData Data { get; }
        public IReadOnlyList<IReadingDataModel> Readings => Data.ReadingsData;
        public IReadOnlyList<IConfigModel> Configurations => Data.Configurations;
        /// <summary>
        /// Forwarding to the data is what lets the session be released once an edit screen closes.
        /// </summary>
        public void ScreenClosed() => Data.ScreenClosed();
    }

    /// <summary>The front end's context model, with the HTTP connection types and no scanners.</summary>
    internal sealed class TestContext : ContextModel<TestSensorModel>
    {
        public TestContext(ISystemData systemData)
            : base(new SensorManager(systemData.LogHandler, new ISensorStreamFactory[] { new HTTPSensorStreamFactory() }, new ISensorFactory[0]),
                   systemData, new IDeviceScanner[0])
        { }

        public override async Task<TestSensorModel> CreateSensorModel(SensorBase sensor) =>
            new TestSensorModel(await SensorModelData.Create(this, sensor));
    }

    /// <summary>One view for every screen. Dialogs answer through the delegates a test sets.</summary>
    internal sealed class TestView : ISessionListView<TestSensorModel>, ISensorView
    {
        public readonly List<string> Errors = new List<string>();
        public readonly List<TestSensorModel> Opened = new List<TestSensorModel>();
        public readonly List<string> Shared = new List<string>();
        public Func<ISavePresetHandlerModel, bool> SavePreset;
        public Func<IUnitSelectionEditorModel, UnitSelectionResult> UnitSelection;
        public Func<ILoggingOptionsEditorModel, bool> LoggingOptions;
        public Func<INumericValueEditorModel, bool> NumericValue;
        public Func<IGraphCreatorModel, bool> GraphCreator;
        public Func<string, bool> Confirm;
        /// <summary>
        /// By default the first choice offered is taken.
        /// </summary>
        public Func<string, bool> Choose = name => true;
        /// <summary>
        /// Null by default; a test must set it before any multiple-choice dialog.
        /// </summary>
        public Func<string, bool> Check;

        public Task ShowErrorMessage(string message) { Errors.Add(message); return Task.CompletedTask; }
        /// <summary>
        /// Runs the task directly, with no message and no delay.
        /// </summary>
        public Task ShowTaskMessage(Func<Task> task, string message) => task();
        public Task<T> ShowTaskMessage<T>(Func<Task<T>> task, string message) => task();
        public Task<Option<T>> ShowChoiceDialog<T>(string title, IReadOnlyList<T> choices, INameSelector<T> nameSelector) =>
            Task.FromResult(Option.Some(choices.First(choice => Choose(nameSelector.GetName(choice)))));
        public void OpenSensorView(TestSensorModel sensor) => Opened.Add(sensor);
        public Task ExportSession(ISessionModel session) => Task.CompletedTask;
        public Task ImportSessions(ISessionListModel<TestSensorModel> sessionList) => Task.CompletedTask;
        public Task<bool> ShowSavePresetHandler(ISavePresetHandlerModel model) => Task.FromResult(SavePreset(model));
        public Task<UnitSelectionResult> ShowUnitSelectionEditor(IUnitSelectionEditorModel model) => Task.FromResult(UnitSelection(model));
        public Task<bool> ShowModalDialog(ILoggingOptionsEditorModel model, string okText, string cancelText) => Task.FromResult(LoggingOptions(model));
        /// <summary>
        /// Dialogs the tests do not use throw, so an unexpected call fails the test.
        /// </summary>
        public Task<Option<T>> ShowChoiceSelectionDialog<T>(string title, IReadOnlyList<T> choices, int defaultIndex, INameSelector<T> nameSelector) => throw new NotSupportedException();
        public Task<Option<IReadOnlyList<T>>> ShowMultipleChoiceSelector<T>(string title, IReadOnlyList<Tuple<T, bool>> choices, INameSelector<T> nameSelector) =>
            Task.FromResult(Option.Some<IReadOnlyList<T>>(choices.Select(choice => choice.Item1).Where(choice => Check(nameSelector.GetName(choice))).ToList()));
        public Task<bool> ShowNumericValueEditor(INumericValueEditorModel model) => Task.FromResult(NumericValue(model));
        public Task<bool> ShowStringValueEditor(IStringValueEditorModel model) => throw new NotSupportedException();
        public Task<bool> ShowScaleEditor(IScaleEditorModel model) => throw new NotSupportedException();
        public Task<bool> ShowGraphCreatorDialog(IGraphCreatorModel model) => Task.FromResult(GraphCreator(model));
        public Task ShowModalMessage(string title, string message) { Shared.Add(message); return Task.CompletedTask; }
        /// <summary>
        /// The answer depends only on the message text passed to `Confirm`.
        /// </summary>
        public Task<bool> ShowConfirmationDialog(string title, string message) => Task.FromResult(Confirm(message));
        public void ShareText(string title, string text) => Shared.Add(text);
    }

    internal static class UIModelTestExtensions
    {
        /// <summary>The entries of the session list, in the order shown.</summary>
        public static List<IListEntry<ISessionListView<TestSensorModel>>> SessionEntries(this TestContext context) =>
            context.SessionList.Entries.SelectMany(group => group.Items).ToList();

        /// <summary>An entry's action, found by its class (the shown names are resources).</summary>
        public static IListEntryActionModel<TView> Action<TView>(this IListEntry<TView> entry, string className) =>
            entry.Actions.Single(action => action.GetType().Name == className);

        /// <summary>Closes the sensor and waits until its screen has let go of the session.</summary>
        public static async Task Close(this SensorBase sensor, SessionModelBase session)
        {
            // Disposing ends the reading loop, and the screen releases the session after that. The
            // loop waits up to about 5 s and returns even if the session is still held, so a later
            // assertion can catch it.
            sensor.Dispose();
            for (int i = 0; i < 500 && session.SessionInUse(); i++)
                await Task.Delay(10);
        }
    }
}
