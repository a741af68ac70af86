/*
 * Presents one connected sensor to the UI as observable collections of readings, reading rows,
 * configurations, device actions, modes and graphs, and keeps them in step with the session data
 * saved for that sensor. Create reloads the session into the device, compiles metadata when
 * needed, rebuilds the collections through InvalidateDevice and only then launches the nested
 * update handler. The handler turns each batch of reading results into row values, an overall
 * status, graph updates and, while logging, lines in a log stream. UI actions (sensor info,
 * sharing, logging, presets, mode switching) call back into the parent. loggingLock keeps logging
 * changes and device rebuilds apart, and deviceInvalidateLock keeps rebuilds apart from config
 * reloads.
 */
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Sensors;
using Calrira.Sessions;
using Calrira.Utilities;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.IO;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// View model for one sensor screen; instances come only from Create, because the constructor
    /// is private and the session must be loaded before the collections are first built.
    /// </summary>
    public class SensorModelData : INotifyPropertyChanged
    {
        /// <summary>
        /// The device being shown; its CurrentMode decides which readings, configs, functions and
        /// graphs are built.
        /// </summary>
        private readonly SensorBase sensor;
        private readonly IContextModelImpl contextModel;
        /// <summary>
        /// Holds the SensorReadingUpdateHandler built in the constructor; it handles incoming
        /// results and owns the log stream.
        /// </summary>
        private readonly ReadingUpdateHandler updateHandler;

        /// <summary>
        /// Worst status of the latest batch, set only by HandleResults.
        /// </summary>
        private StatusModel status;

        /// <summary>
        /// readings and readingsModel hold the same ReadingModel objects in the current mode's own
        /// reading order; the list gives the nested classes the concrete type.
        /// </summary>
        private readonly ObservableCollection<IReadingModel> readings = new ObservableCollection<IReadingModel>();
        private readonly List<ReadingModel> readingsModel = new List<ReadingModel>();

        /// <summary>
        /// Rows as displayed, in the session's saved reading order. readingsData and
        /// readingsDataModel hold the same row objects at the same indices, and every change to one
        /// is made to the other.
        /// </summary>
        private readonly ObservableCollection<IReadingDataModel> readingsData = new ObservableCollection<IReadingDataModel>();
        private readonly List<ReadingDataModel> readingsDataModel = new List<ReadingDataModel>();

        /// <summary>
        /// Global configurations first, then those of the current mode, paired index for index with
        /// configsModel.
        /// </summary>
        private readonly ObservableCollection<IConfigModel> configs = new ObservableCollection<IConfigModel>();
        private readonly List<ConfigModel> configsModel = new List<ConfigModel>();

        /// <summary>
        /// Global device functions followed by the current mode's, paired index for index with
        /// sensorActionsModel.
        /// </summary>
        private readonly ObservableCollection<ISensorActionModel> sensorActions = new ObservableCollection<ISensorActionModel>();
        private readonly List<ISensorActionModelDeviceFunction> sensorActionsModel = new List<ISensorActionModelDeviceFunction>();

        private readonly ObservableCollection<ISensorModeModel> modes = new ObservableCollection<ISensorModeModel>();

        /// <summary>
        /// graphs and graphsModel hold the same graph objects; graphsModel also receives every
        /// result batch.
        /// </summary>
        private readonly ObservableCollection<IGraphModel> graphs = new ObservableCollection<IGraphModel>();
        private readonly List<GraphModelBase> graphsModel = new List<GraphModelBase>();
        /// <summary>
        /// Mode whose saved graphs are currently built. ReloadSession sets it to null so the next
        /// invalidation rebuilds the graphs even when the mode is unchanged.
        /// </summary>
        private SensorMode graphsMode;

        public ObservableCollection<IReadingModel> Readings { get { return readings; } }
        public ObservableCollection<IReadingDataModel> ReadingsData { get { return readingsData; } }
        public ObservableCollection<IConfigModel> Configurations { get { return configs; } }
        public ObservableCollection<ISensorActionModel> SensorActions { get { return sensorActions; } }
        public ObservableCollection<ISensorModeModel> Modes { get { return modes; } }
        public ObservableCollection<IGraphModel> Graphs { get { return graphs; } }

        /// <summary>
        /// Receives the same reading lists as the graphs through ReadingsListUpdated.
        /// </summary>
        private readonly ReadingTableModel readingTable = new ReadingTableModel();

        public SessionData SessionData { get; }

        public string Title
        {
            get
            {
                // While updates are paused the name is placed into the paused message;
                // UpdatesEnabled raises a change for Title as well so a bound title follows.
                return UpdatesEnabled ? sensor.Name : string.Format(Properties.Resources.UpdatesPausedMessage, sensor.Name);
            }
        }

        private bool updatesEnabled = true;

        /// <summary>
        /// Held while the collections are rebuilt and while session config values are loaded into
        /// the device, so the two never run at once.
        /// </summary>
        private readonly AsyncLock deviceInvalidateLock = new AsyncLock();
        /// <summary>
        /// Serialises starting and stopping logging with device invalidation; InvalidateDevice
        /// takes it before deviceInvalidateLock.
        /// </summary>
        private readonly AsyncLock loggingLock = new AsyncLock();

        /// <summary>
        /// Overrides the hooks of ReadingUpdateHandler for this sensor: it fills the parent's rows
        /// from result batches, drives the graphs, and writes log lines. It also formats a result
        /// as display text through IReadingResultVisitor&lt;string&gt;.
        /// </summary>
        private class SensorReadingUpdateHandler : ReadingUpdateHandler, IReadingResultVisitor<string>
        {
            private readonly SensorModelData parent;

            public SensorReadingUpdateHandler(SensorModelData parent)
                : base(parent.SessionData.SessionModel.Manager.SystemData.LogHandler, parent.sensor)
            {
                this.parent = parent;
            }

            /// <summary>
            /// Shortcuts to the parent's lists; the handler writes into readingsDataModel and
            /// ReadingsData directly, keeping them the same length and order.
            /// </summary>
            private IReadOnlyList<ReadingModel> readingsModel { get { return parent.readingsModel; } }
            private List<ReadingDataModel> readingsDataModel { get { return parent.readingsDataModel; } }

            private ObservableCollection<IReadingDataModel> ReadingsData { get { return parent.ReadingsData; } }

            protected override async Task ReadingsAvailable(IReadOnlyList<ReadingResult> readingResults)
            {
                // While updates are paused the shown values, graphs and table stay as they are;
                // logging goes on.
                if (!parent.UpdatesEnabled)
                {
                    return;
                }

                // Each result is paired with the ReadingModel whose Reading equals the result's
                // reading, and results with no model are dropped. Pairs are sorted by the row that
                // shows that reading, so row i receives the reading displayed at i; readings with
                // no row sort last. Example: rows [B, A] and results [A, C, B] with C not in any
                // row give B(0), A(1), C(int.MaxValue).
                bool updatedReadings = HandleResults(readingResults.Select(result => new ResultReadingModelPair(result, readingsModel.FirstOrDefault(reading => reading.Reading.Equals(result.Reading)))).Where(pair => pair.ReadingModel != null).OrderBy(pair => FindReadingOrder(pair.ReadingModel)).ToReadOnlyList());

                // A changed list of rows is passed on before the values, so graphs and the table
                // know every reading a batch can hold.
                if (updatedReadings)
                {
                    await parent.ReadingsListUpdated();
                }

                // Graphs receive the whole batch, including results that matched no reading model.
                foreach (var graph in parent.graphsModel)
                {
                    graph.ReadingDataUpdated(readingResults);
                }
            }

            /// <summary>
            /// Linear search by reading ID over the rows; returns the row index, or int.MaxValue so
            /// readings without a row go to the end of the OrderBy.
            /// </summary>
            private int FindReadingOrder(ReadingModel reading)
            {
                for (int i = 0; i < readingsDataModel.Count; i++)
                {
                    if (readingsDataModel[i].Reading.Reading.ID == reading.Reading.ID)
                    {
                        return i;
                    }
                }
                return int.MaxValue;
            }

            /// <summary>
            /// Couples a result with the ReadingModel it belongs to, for the sort in
            /// ReadingsAvailable.
            /// </summary>
            private struct ResultReadingModelPair
            {
                public ResultReadingModelPair(ReadingResult result, ReadingModel readingModel) : this()
                {
                    this.Result = result;
                    this.ReadingModel = readingModel;
                }

                public ReadingResult Result { get; }
                public ReadingModel ReadingModel { get; }
            }

            /// <summary>
            /// Writes result i into row i, reusing existing row objects, appending rows when there
            /// are more results and trimming rows when there are fewer. Returns true if the set or
            /// order of readings in the rows changed, so the caller can tell graphs and the table.
            /// Finally sets the parent status to the worst status seen.
            /// </summary>
            private bool HandleResults(IReadOnlyList<ResultReadingModelPair> results)
            {
                bool updatedReadings = false;
                ReadingStatus worstStatus = ReadingStatus.Normal;

                // Session data of the current mode, used for each reading's scaling setting.
                ModeSessionData modeData = parent.SessionData.ModeData(parent.sensor.CurrentMode);

                int i = 0;
                for (; i < results.Count; i++)
                {
                    var result = results[i].Result;
                    var readingModel = results[i].ReadingModel;

                    // Returns the existing row at i, or appends a new one to both row lists and
                    // flags the change.
                    var data = GetReadingDataModel(i, ref updatedReadings);
                    var status = result.Status;

                    // A row that now shows a different reading means the order or membership
                    // changed, even though the row object is reused. A row just appended has no
                    // reading yet.
                    if (data.Reading?.Reading.ID != result.Reading.ID)
                    {
                        updatedReadings = true;
                    }

                    // Built per result because each reading has its own scaling in the mode's
                    // session data.
                    var rangeVisitor = new ResultRangeVisitor(parent, modeData.ReadingData(readingModel.Reading).Scaling);

                    data.Reading = readingModel;
                    // Dispatches to the IReadingResultVisitor<string> members below: text for
                    // numbers and strings, empty text for arrays.
                    data.ResultDisplay = result.Visit(this);
                    data.ReadingStatus = ConvertStatus(status);
                    data.DataRange = result.Visit(rangeVisitor);

                    // worstStatus starts at Normal and only gets worse, so an empty result set
                    // reports Normal.
                    worstStatus = ReadingStatusHelpers.WorseStatus(worstStatus, status);
                }

                // Fewer results than rows: the rows past the last result are removed. Example: 5
                // rows and 3 results remove rows 3 and 4.
                if (i < readingsDataModel.Count)
                {
                    updatedReadings = true;

                    readingsDataModel.RemoveRange(i, readingsDataModel.Count - i);
                }

                // RemoveAt(i) shifts the later items down, so the loop removes at the same index
                // until the observable list is as short as the model list.
                while (i < ReadingsData.Count)
                {
                    ReadingsData.RemoveAt(i);
                }

                parent.Status = ConvertStatus(worstStatus);

                return updatedReadings;
            }

            /// <summary>
            /// Rows are created only here and in ReloadReadingsList; a new row has no reading until
            /// HandleResults sets it.
            /// </summary>
            private ReadingDataModel GetReadingDataModel(int i, ref bool updatedReadings)
            {
                if (i < readingsDataModel.Count)
                {
                    return readingsDataModel[i];
                }
                updatedReadings = true;
                var data = new ReadingDataModel();
                readingsDataModel.Add(data);
                ReadingsData.Add(data);
                return data;
            }

            /// <summary>
            /// Blanks the shown values, closes any log, then unhooks the parent from the session
            /// events it subscribed to in its constructor, so it no longer reloads on session
            /// changes.
            /// </summary>
            protected override async Task ReadingsStopped()
            {
                ClearReadingValues();

                await StopLogging();

                parent.SessionData.SessionModel.SessionUpdated -= parent.SessionModel_SessionUpdated;
                parent.SessionData.SessionModel.CheckSessionInUse -= parent.SessionModel_CheckSessionInUse;
            }

            /// <summary>
            /// Runs under logStreamLock so LogResults never sees half-set state. lastTimestamp is
            /// cleared so the first batch after starting is not held back by the interval, and
            /// startTime is the zero point for the millisecond timestamps.
            /// </summary>
            public override async Task StartLogging(LoggingOptions loggingOptions)
            {
                using (await logStreamLock.LockAsync())
                {
                    this.loggingOptions = loggingOptions;

                    lastTimestamp = null;
                    startTime = DateTime.Now;

                    parent.IsLogging = true;
                    parent.contextModel.AddLoggedSensor(parent);

                    // The stream is opened last. Until then LogResults skips writing because
                    // logStream is null, even though IsLogging is already true.
                    // The log starts with a header line describing the sensor and its mode.
                    logStream = await parent.SessionData.SessionModel.Manager.SystemData.OpenSensorLog(parent.sensor, startTime);
                    await logStream.WriteLineAsync(LogFormat.CreateLogHeader(parent.sensor, startTime));
                }
            }

            /// <summary>
            /// Public entry that takes logStreamLock; StopLoggingImpl itself assumes the lock is
            /// held.
            /// </summary>
            public override async Task StopLogging()
            {
                using (await logStreamLock.LockAsync())
                {
                    await StopLoggingImpl();
                }
            }

            /// <summary>
            /// Flushes before disposing so buffered lines reach the log, and clears logStream so
            /// LogResults stops writing. IsLogging is cleared and the sensor removed from the
            /// context's logged list even when no stream was open.
            /// </summary>
            private async Task StopLoggingImpl()
            {
                if (logStream != null)
                {
                    await logStream.FlushAsync();
                    logStream.Dispose();
                    logStream = null;
                }
                parent.IsLogging = false;
                parent.contextModel.RemoveLoggedSensor(parent);
            }

            /// <summary>
            /// Options passed to the last StartLogging; ShouldLogResults reads its interval and
            /// condition.
            /// </summary>
            LoggingOptions loggingOptions;

            /// <summary>
            /// Milliseconds since startTime at which the last line was written; null before the
            /// first line.
            /// </summary>
            int? lastTimestamp;

            /// <summary>
            /// Moment logging started; both the header and every entry's timestamp refer to it.
            /// </summary>
            DateTime startTime;

            /// <summary>
            /// Open log writer, or null when not logging or not yet opened.
            /// </summary>
            TextWriter logStream;

            /// <summary>
            /// Guards loggingOptions, lastTimestamp, startTime and logStream across StartLogging,
            /// StopLogging and LogResults.
            /// </summary>
            private readonly AsyncLock logStreamLock = new AsyncLock();

            protected override async Task LogResults(IReadOnlyList<ReadingResult> results)
            {
                using (await logStreamLock.LockAsync())
                {
                    if (parent.IsLogging)
                    {
                        // Whole milliseconds since logging started, the value written on each line
                        // and compared with the interval.
                        var timestamp = (int)(DateTime.Now - startTime).TotalMilliseconds;

                        if (ShouldLogResults(results, timestamp))
                        {
                            if (logStream != null)
                            {
                                await logStream.WriteLineAsync(LogFormat.CreateLogEntry(results, timestamp));

                                // The interval is measured from the previous line written.
                                lastTimestamp = timestamp;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// A batch is logged only if the interval has elapsed since the last written line and
            /// the condition, if any, holds. Example: interval 2 seconds, last line at 1000 ms: a
            /// batch at 2500 ms (1500 ms elapsed) is skipped, one at 3100 ms (2100 ms elapsed) goes
            /// on to the condition check.
            /// </summary>
            private bool ShouldLogResults(IReadOnlyList<ReadingResult> results, int timestamp)
            {
                if (loggingOptions.Interval != null)
                {
                    LoggingInterval interval = loggingOptions.Interval.Value;
                    if (lastTimestamp != null)
                    {
                        // The interval is stored as a decimal count of its unit, which the unit
                        // turns into a TimeSpan for the comparison.
                        if (TimeSpan.FromMilliseconds((uint)(timestamp - lastTimestamp.Value)) < interval.Unit.ToTimeSpan((double)interval.Time))
                        {
                            return false;
                        }
                    }
                }
                if (loggingOptions.Condition != null)
                {
                    LoggingCondition condition = loggingOptions.Condition.Value;
                    return condition.Visit(new LogConditionChecker(results));
                }

                return true;
            }

            /// <summary>
            /// Checks one logging condition against a single batch of results.
            /// </summary>
            private sealed class LogConditionChecker : ILoggingConditionVisitor<bool>
            {
                private readonly IReadOnlyList<ReadingResult> results;

                public LogConditionChecker(IReadOnlyList<ReadingResult> results)
                {
                    this.results = results;
                }

                public bool VisitComparison(LoggingConditionComparison condition)
                {
                    // Takes the first numeric result for the condition's reading; array and string
                    // results never satisfy a comparison.
                    var result = results.OfType<ReadingResult.DoubleResult>().FirstOrDefault(res => res.Reading.ID == condition.ReadingID);

                    // A missing reading, or a condition unit of another kind than the reading's,
                    // fails the condition so nothing is logged.
                    if (result == null || result.Reading.Unit.UnitKind != condition.ValueUnit.UnitKind)
                    {
                        return false;
                    }

                    // The threshold is converted into the reading's own unit and the reading's
                    // value is passed first, so a greater-than test is true when the reading
                    // exceeds the threshold.
                    return condition.Comparison.Compare(result.Value, condition.ValueUnit.ConvertTo((double)condition.Value, result.Reading.Unit));
                }
            }

            string IReadingResultVisitor<string>.VisitDoubleArrayResult(ReadingResult.DoubleArrayResult result)
            {
                // Array results have no text form in a row; they reach the graphs through
                // ReadingDataUpdated.
                return string.Empty;
            }

            string IReadingResultVisitor<string>.VisitDoubleResult(ReadingResult.DoubleResult result)
            {
                // The session's unit store picks the display unit from the reading and its current
                // value; value and maximum are both converted into it before formatting.
                var displayUnit = parent.SessionData.ReadingUnitStore.GetReadingUnit(result.Reading, result.Value);

                var displayValue = result.Reading.Unit.ConvertTo(result.Value, displayUnit);

                var maxDisplayValue = result.Reading.Unit.ConvertTo(result.MaxValue, displayUnit);

                return ReadingFormatter.Format(" ", displayUnit, displayValue, maxDisplayValue);
            }

            string IReadingResultVisitor<string>.VisitStringResult(ReadingResult.StringResult result)
            {
                return result.Value;
            }
            /// <summary>
            /// Produces the bar range for a row: only numeric results get one, array and string
            /// results get none.
            /// </summary>
            private struct ResultRangeVisitor : IReadingResultVisitor<Option<ReadingDataRange>>
            {
                private readonly SensorModelData parent;
                private readonly Scaling scaling;

                public ResultRangeVisitor(SensorModelData parent, Scaling scaling)
                    : this()
                {
                    this.parent = parent;
                    this.scaling = scaling;
                }

                public Option<ReadingDataRange> VisitDoubleArrayResult(ReadingResult.DoubleArrayResult result)
                {
                    return Option.None<ReadingDataRange>();
                }

                public Option<ReadingDataRange> VisitDoubleResult(ReadingResult.DoubleResult result)
                {
                    return scaling.Visit(new ScalingVisitor(parent, result));
                }

                public Option<ReadingDataRange> VisitStringResult(ReadingResult.StringResult result)
                {
                    return Option.None<ReadingDataRange>();
                }

                /// <summary>
                /// Chooses the range bounds from the reading's scaling. Automatic and full-scale
                /// scaling both use the reading's maximum and the unit's inferred minimum; custom
                /// scaling uses the session's minimum and maximum, converted from their own unit
                /// into the display unit.
                /// </summary>
                private struct ScalingVisitor : IScalingVisitor<Option<ReadingDataRange>>
                {
                    private readonly SensorModelData parent;
                    private readonly ReadingResult.DoubleResult result;

                    public ScalingVisitor(SensorModelData parent, ReadingResult.DoubleResult result) : this()
                    {
                        this.parent = parent;
                        this.result = result;
                    }

                    public Option<ReadingDataRange> VisitAutomatic(Scaling.Automatic scaling)
                    {
                        return FullScaleScaling();
                    }

                    public Option<ReadingDataRange> VisitCustom(Scaling.Custom scaling)
                    {
                        var unit = ReadingUnit();

                        double maxValue = scaling.Unit.ConvertTo((double)scaling.Max, unit);
                        double minValue = scaling.Unit.ConvertTo((double)scaling.Min, unit);

                        return Option.Some(CalculateRange(maxValue, minValue, unit));
                    }

                    public Option<ReadingDataRange> VisitFullScale(Scaling.FullScale scaling)
                    {
                        return FullScaleScaling();
                    }

                    /// <summary>
                    /// Same display unit choice as the row text, so the range labels match the
                    /// shown value.
                    /// </summary>
                    NumUnit ReadingUnit()
                    {
                        return parent.SessionData.ReadingUnitStore.GetReadingUnit(result.Reading, result.Value);
                    }

                    Option<ReadingDataRange> FullScaleScaling()
                    {
                        var unit = ReadingUnit();

                        double maxValue = result.Reading.Unit.ConvertTo(result.MaxValue, unit);
                        // The display unit derives the lower bound from the upper one.
                        double minValue = unit.InferMinimumFromMaximum(maxValue);

                        // Fix for min/max values if the min-max calculation swaps them.
                        if (maxValue < minValue)
                        {
                            var tmp = maxValue;
                            maxValue = minValue;
                            minValue = tmp;
                        }

                        return Option.Some(CalculateRange(maxValue, minValue, unit));
                    }

                    /// <summary>
                    /// Formats the bound labels, both with maxValue as the reference maximum, and
                    /// turns the value into a fraction of the range clamped to 0..1. Example: min
                    /// 0, max 200, value 50 gives 0.25; value 250 gives 1.
                    /// </summary>
                    ReadingDataRange CalculateRange(double maxValue, double minValue, NumUnit unit)
                    {
                        double value = result.Reading.Unit.ConvertTo(result.Value, unit);
                        var min = ReadingFormatter.Format(" ", unit, minValue, maxValue);
                        var max = ReadingFormatter.Format(" ", unit, maxValue, maxValue);

                        // When min equals max and the value equals them too, the division gives
                        // NaN, which Math.Min and Math.Max pass through, so the check below sets
                        // it to 0.
                        value = Math.Max(0, Math.Min(1, (value - minValue) / (maxValue - minValue)));
                        if (double.IsNaN(value))
                        {
                            value = 0;
                        }

                        return new ReadingDataRange(min, max, value);
                    }
                }
            }

            /// <summary>
            /// Maps sensor statuses to the UI enum. Values that are not recognised are treated as
            /// Critical.
            /// </summary>
            private static StatusModel ConvertStatus(ReadingStatus status)
            {
                switch (status)
                {
                    case ReadingStatus.Normal:
                        return StatusModel.Normal;
                    // Questionable readings show as a warning, between Normal and Critical.
                    case ReadingStatus.Questionable:
                        return StatusModel.Warning;
                    case ReadingStatus.Alarm:
                        return StatusModel.Critical;
                    default:
                        // shouldn't get here.
                        return StatusModel.Critical;
                }
            }

            /// <summary>
            /// Rows and their readings stay in place; only the value text and range are blanked,
            /// and the status is left as it was.
            /// </summary>
            private void ClearReadingValues()
            {
                foreach (var reading in readingsDataModel)
                {
                    reading.ResultDisplay = "-";
                    reading.DataRange = Option.None<ReadingDataRange>();
                }
            }
        }

        #region Graphs

        /// <summary>
        /// Builds the graph model that matches a saved setting's type. Bar and time graphs are
        /// created asynchronously; data-set graphs are created at once and wrapped in a completed
        /// task. The external-modification flag is passed through to every graph.
        /// </summary>
        private sealed class GraphCreator : IGraphSettingVisitor<Task<GraphModelBase>>
        {
            private readonly SensorModelData parent;
            private readonly bool isExternalModification;

            public GraphCreator(SensorModelData parent, bool isExternalModification)
            {
                this.parent = parent;
                this.isExternalModification = isExternalModification;
            }

            public async Task<GraphModelBase> VisitBarGraph(BarGraphSettings barGraph)
            {
                return await BarGraphModel.Create(parent, barGraph, isExternalModification);
            }

            public async Task<GraphModelBase> VisitTimeGraph(TimeGraphSettings timeGraph)
            {
                return await TimeGraphModel.Create(parent, timeGraph, isExternalModification);
            }

            public Task<GraphModelBase> VisitDataSetGraph(DataSetGraphSettings dataSetGraph)
            {
                return Task.FromResult((GraphModelBase)DataSetGraphModel.Create(parent, dataSetGraph, isExternalModification));
            }
        }

        /// <summary>
        /// Removes the graphs from both lists first so the screen updates at once, then removes
        /// their settings from the current mode's session data. Items that are not GraphModelBase
        /// are ignored.
        /// </summary>
        public async Task DeleteGraphs(IEnumerable<IGraphModel> models, ISensorView view)
        {
            foreach (var model in models.OfType<GraphModelBase>())
            {
                graphsModel.Remove(model);
                Graphs.Remove(model);
            }

            // Wait for the graph settings to be removed.  It's okay if removing the graph setting fails, so we don't need exception handling here.
            await SessionData.ModeData(sensor.CurrentMode).GraphSettingManager.RemoveGraphs(models.OfType<GraphModelBase>());
        }



        /// <summary>
        /// Appends the graph to both lists and stores its settings under the current mode, so
        /// InvalidateDeviceUnsafe rebuilds it when that mode is loaded again.
        /// </summary>
        public async Task AddNewGraph(GraphModelBase graph)
        {
            graphsModel.Add(graph);
            this.Graphs.Add(graph);

            // Wait for the graph settings to be added.  It's okay if adding the graph setting fails, so we don't need exception handling here.
            await SessionData.ModeData(sensor.CurrentMode).GraphSettingManager.AddGraph(graph.GraphSettings);
        }

        #endregion Graphs

        /// <summary>
        /// Raises a change only when the value differs; set by HandleResults.
        /// </summary>
        public StatusModel Status
        {
            get { return status; }
            private set
            {
                if (status != value)
                {
                    status = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Status"));
                    }
                }
            }
        }

        public IReadingTableModel ReadingTable { get { return readingTable; } }

        /// <summary>
        /// Turning updates off makes ReadingsAvailable return early, freezing rows, status and
        /// graphs; logging goes on. A change raises events for both UpdatesEnabled and Title.
        /// </summary>
        public bool UpdatesEnabled
        {
            get
            {
                return updatesEnabled;
            }
            set
            {
                if (updatesEnabled != value)
                {
                    updatesEnabled = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("UpdatesEnabled"));
                    }
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Title"));
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Keeps the existing model when slot index already holds the same config object and
        /// replaces it otherwise, so bindings to unchanged configs survive a rebuild.
        /// InvalidateDeviceUnsafe passes indices 0, 1, 2 … in order, so an index past the end is
        /// always the next free slot.
        /// </summary>
        private void UpdateConfigurationAt(IEditableConfig config, SensorMode mode, int index)
        {
            if (index < Configurations.Count)
            {
                if (configsModel[index].Config != config)
                {
                    var model = ConfigModel.Create(this, config, GetConfigData(mode, config));
                    configsModel[index] = model;
                    Configurations[index] = model;
                }
            }
            else
            {
                var model = ConfigModel.Create(this, config, GetConfigData(mode, config));
                configsModel.Add(model);
                Configurations.Add(model);
            }
        }

        /// <summary>
        /// A null mode marks a global config, whose value lives in the session's global data;
        /// per-mode configs use the given mode's data.
        /// </summary>
        private IConfigData GetConfigData(SensorMode mode, IEditableConfig config)
        {
            if (config.IsPersistentConfig)
            {
                return new DummyConfigData(config.Unit); // persistent configs don't save their values in the session.
            }
            else if (mode != null)
            {
                return SessionData.ModeData(mode).ConfigData(config);
            }
            else
            {
                return SessionData.GlobalConfigData(config);
            }
        }

        /// <summary>
        /// Same slot-reuse rule as UpdateConfigurationAt, applied to device functions and their
        /// action models.
        /// </summary>
        private void UpdateDeviceFunctionAt(IDeviceFunction function, int index)
        {
            if (index < SensorActions.Count)
            {
                if (sensorActionsModel[index].DeviceFunction != function)
                {
                    var model = SensorActionModel.Create(function);
                    sensorActionsModel[index] = model;
                    SensorActions[index] = model;
                }
            }
            else
            {
                var model = SensorActionModel.Create(function);
                sensorActionsModel.Add(model);
                SensorActions.Add(model);
            }
        }

        private string CreateDeviceInfoString()
        {
            // Fills the resource format with the sensor's model, serial number and firmware
            // version, in that order.
            return string.Format(Properties.Resources.DeviceInfoData, sensor.Model, sensor.Serial, sensor.FirmwareVersion);
        }

        #region ShowSensorInfoAction

        /// <summary>
        /// Shows the device info text in a modal message titled with the action name.
        /// </summary>
        private sealed class ShowSensorInfoActionClass : IUIAction<ISensorView>
        {
            private readonly SensorModelData parent;

            public ShowSensorInfoActionClass(SensorModelData parent)
            {
                this.parent = parent;
            }

            public string Name
            {
                get
                {
                    return Properties.Resources.AboutSensor;
                }
            }

            public string ShortName
            {
                get
                {
                    return Properties.Resources.AboutSensor;
                }
            }

            public async Task Run(ISensorView view)
            {
                await view.ShowModalMessage(Name, parent.CreateDeviceInfoString());
            }
        }

        public IUIAction<ISensorView> ShowSensorInfoAction { get; }

        #endregion ShowSensorInfoAction

        #region LoggingActions

        /// <summary>
        /// Set only by the update handler when logging starts or stops; raises a change only when
        /// the value differs.
        /// </summary>
        public bool IsLogging
        {
            get
            {
                return isLogging;
            }
            private set
            {
                if (isLogging != value)
                {
                    isLogging = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("IsLogging"));
                    }
                }
            }
        }

        private bool isLogging;

        #region StartLoggingAction

        /// <summary>
        /// Opens the logging options dialog and, on OK, saves the options to the mode's session
        /// data and restarts logging with them. For a DummySensor it is labelled as logging
        /// options.
        /// </summary>
        private sealed class StartLoggingActionClass : IUIAction<ISensorView>
        {
            private readonly SensorModelData parent;
            public StartLoggingActionClass(SensorModelData parent)
            {
                this.parent = parent;
            }

            public string Name
            {
                get
                {
                    return parent.sensor is DummySensor ? Properties.Resources.LoggingOptions : Properties.Resources.StartLogging;
                }
            }

            public string ShortName
            {
                get
                {
                    return Name;
                }
            }

            /// <summary>
            /// Dialog model for the logging options. Text fields are parsed into decimals, and each
            /// list selection is an index into a pair of lists, one of objects and one of display
            /// names. Every edit recomputes IsValid, and LoggingOptions reads the parsed values and
            /// indexes directly, so it must only be read while IsValid is true.
            /// </summary>
            private sealed class LoggingOptionsEditorModel : ILoggingOptionsEditorModel
            {
                public string Title
                {
                    get { return Properties.Resources.LoggingOptions; }
                }

                private bool isValid;
                public bool IsValid
                {
                    get { return isValid; }
                    set
                    {
                        if (isValid != value)
                        {
                            isValid = value;
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("IsValid"));
                            }
                        }
                    }
                }

                private bool loggingIntervalSelected;
                public bool LoggingIntervalSelected
                {
                    get { return loggingIntervalSelected; }
                    set
                    {
                        if (loggingIntervalSelected != value)
                        {
                            loggingIntervalSelected = value;
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("LoggingIntervalSelected"));
                            }
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("LoggingIntervalGroupEnabled"));
                            }
                            UpdateIsValid();
                        }
                    }
                }

                /// <summary>
                /// Mirrors the checkbox so the interval controls enable with it; the selection
                /// setter raises this property's change too.
                /// </summary>
                public bool LoggingIntervalGroupEnabled
                {
                    get { return loggingIntervalSelected; }
                }

                private decimal? loggingIntervalValueDecimal;
                private string loggingIntervalValue;

                public string LoggingIntervalValue
                {
                    get
                    {
                        return loggingIntervalValue;
                    }
                    set
                    {
                        if (loggingIntervalValue != value)
                        {
                            loggingIntervalValue = value;
                            decimal parsedValue;
                            // Parsing uses the current culture; text that does not parse leaves
                            // the decimal null, which makes the interval group invalid.
                            if (decimal.TryParse(value, out parsedValue))
                            {
                                loggingIntervalValueDecimal = parsedValue;
                            }
                            else
                            {
                                loggingIntervalValueDecimal = null;
                            }
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("LoggingIntervalValue"));
                            }
                            UpdateIsValid();
                        }
                    }
                }

                /// <summary>
                /// Seconds, minutes and hours objects, at the same indices as their names in
                /// LoggingIntervalValueUnits.
                /// </summary>
                private readonly IReadOnlyList<LoggingIntervalUnit> loggingIntervalValueUnitObjects;

                public IReadOnlyList<string> LoggingIntervalValueUnits { get; }

                private int loggingIntervalValueUnitSelectedIndex;

                public int LoggingIntervalValueUnitSelectedIndex
                {
                    get
                    {
                        return loggingIntervalValueUnitSelectedIndex;
                    }
                    set
                    {
                        if (loggingIntervalValueUnitSelectedIndex != value)
                        {
                            loggingIntervalValueUnitSelectedIndex = value;
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("LoggingIntervalValueUnitSelectedIndex"));
                            }
                            UpdateIsValid();
                        }
                    }
                }

                private bool loggingConditionSelected;
                public bool LoggingConditionSelected
                {
                    get { return loggingConditionSelected; }
                    set
                    {
                        if (loggingConditionSelected != value)
                        {
                            loggingConditionSelected = value;
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("LoggingConditionSelected"));
                            }
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("LoggingConditionGroupEnabled"));
                            }
                            UpdateIsValid();
                        }
                    }
                }

                public bool LoggingConditionGroupEnabled
                {
                    get { return loggingConditionSelected; }
                }

                /// <summary>
                /// Readings of the sensor's current mode when the dialog opened, at the same
                /// indices as their names.
                /// </summary>
                private readonly IReadOnlyList<Reading> loggingConditionReadingObjects;

                public IReadOnlyList<string> LoggingConditionReadings { get; }

                private int loggingConditionReadingSelectedIndex;

                public int LoggingConditionReadingSelectedIndex
                {
                    get
                    {
                        return loggingConditionReadingSelectedIndex;
                    }
                    set
                    {
                        if (loggingConditionReadingSelectedIndex != value)
                        {
                            loggingConditionReadingSelectedIndex = value;
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("LoggingConditionReadingSelectedIndex"));
                            }
                            // Picking a reading swaps the value unit list for the units of that
                            // reading's kind. The selected unit index is kept as it is and
                            // re-checked against the new list by UpdateIsValid.
                            if (value >= 0 && value < loggingConditionReadingObjects.Count)
                            {
                                loggingConditionValueUnitObjects = loggingConditionReadingObjects[value].Unit.UnitKind.Units;
                                LoggingConditionValueUnits =
                                    loggingConditionValueUnitObjects.Select(unit => unit.LongName).ToList().AsReadOnly();
                                if (PropertyChanged != null)
                                {
                                    PropertyChanged(this, new PropertyChangedEventArgs("LoggingConditionValueUnits"));
                                }
                            }
                            UpdateIsValid();
                        }
                    }
                }

                /// <summary>
                /// Less-than and greater-than, at the same indices as their names.
                /// </summary>
                private readonly IReadOnlyList<LoggingConditionComparisonOperation> loggingConditionComparisonObjects;

                public IReadOnlyList<string> LoggingConditionComparisons { get; }

                private int loggingConditionComparisonSelectedIndex;

                public int LoggingConditionComparisonSelectedIndex
                {
                    get
                    {
                        return loggingConditionComparisonSelectedIndex;
                    }
                    set
                    {
                        if (loggingConditionComparisonSelectedIndex != value)
                        {
                            loggingConditionComparisonSelectedIndex = value;
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("LoggingConditionComparisonSelectedIndex"));
                            }
                            UpdateIsValid();
                        }
                    }
                }

                private decimal? loggingConditionValueDecimal;
                private string loggingConditionValue;

                public string LoggingConditionValue
                {
                    get
                    {
                        return loggingConditionValue;
                    }
                    set
                    {
                        if (loggingConditionValue != value)
                        {
                            loggingConditionValue = value;
                            decimal parsedValue;
                            // Same culture-dependent parsing as the interval value; a null decimal
                            // makes the condition group invalid.
                            if (decimal.TryParse(value, out parsedValue))
                            {
                                loggingConditionValueDecimal = parsedValue;
                            }
                            else
                            {
                                loggingConditionValueDecimal = null;
                            }
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("LoggingConditionValue"));
                            }
                            UpdateIsValid();
                        }
                    }
                }

                private IReadOnlyList<NumUnit> loggingConditionValueUnitObjects;

                // This is "Units", so that the the identifier corresponds to the UI element that it is binding to it. No method-level refactorings should be run on this property.
                public IReadOnlyList<string> LoggingConditionValueUnits { get; private set; }

                private int loggingConditionValueUnitSelectedIndex;

                public int LoggingConditionValueUnitSelectedIndex
                {
                    get
                    {
                        return loggingConditionValueUnitSelectedIndex;
                    }
                    set
                    {
                        if (loggingConditionValueUnitSelectedIndex != value)
                        {
                            loggingConditionValueUnitSelectedIndex = value;
                            if (PropertyChanged != null)
                            {
                                PropertyChanged(this, new PropertyChangedEventArgs("LoggingConditionValueUnitSelectedIndex"));
                            }
                            UpdateIsValid();
                        }
                    }
                }

                private void UpdateIsValid()
                {
                    // Each ticked group must be complete: a parsed value and in-range indices for
                    // every list it uses. Example: interval ticked with text "abc" gives false
                    // even if the condition group is not ticked; with neither group ticked it is
                    // true.
                    IsValid = (!LoggingIntervalSelected ||
                               (loggingIntervalValueDecimal != null &&
                                LoggingIntervalValueUnitSelectedIndex >= 0 && LoggingIntervalValueUnitSelectedIndex < loggingIntervalValueUnitObjects.Count)) &&
                              (!LoggingConditionSelected ||
                               (LoggingConditionReadingSelectedIndex >= 0 && LoggingConditionReadingSelectedIndex < loggingConditionReadingObjects.Count &&
                                LoggingConditionComparisonSelectedIndex >= 0 && LoggingConditionComparisonSelectedIndex < loggingConditionComparisonObjects.Count &&
                                loggingConditionValueDecimal != null &&
                                LoggingConditionValueUnitSelectedIndex >= 0 && LoggingConditionValueUnitSelectedIndex < loggingConditionValueUnitObjects.Count));
                }

                public LoggingOptions LoggingOptions
                {
                    get
                    {
                        // Builds options only for the ticked groups; an unticked group becomes
                        // None and imposes no limit.
                        return new LoggingOptions(
                            LoggingIntervalSelected
                                ? Option.Some(new LoggingInterval(loggingIntervalValueDecimal.Value, loggingIntervalValueUnitObjects[
                                    loggingIntervalValueUnitSelectedIndex]))
                                : Option.None<LoggingInterval>(),
                            LoggingConditionSelected
                                ? Option.Some((LoggingCondition)new LoggingConditionComparison(
                                    loggingConditionReadingObjects[loggingConditionReadingSelectedIndex].ID,
                                    loggingConditionComparisonObjects[loggingConditionComparisonSelectedIndex],
                                    loggingConditionValueDecimal.Value,
                                    loggingConditionValueUnitObjects[loggingConditionValueUnitSelectedIndex]))
                                : Option.None<LoggingCondition>());
                    }
                }

                public event PropertyChangedEventHandler PropertyChanged;

                /// <summary>
                /// Fills the lists, then restores any saved interval and condition. Backing fields
                /// are set directly, so no change events fire while the model is built; indices of
                /// groups without saved values start at 0.
                /// </summary>
                public LoggingOptionsEditorModel(SensorBase sensor, LoggingOptions loggingOptions)
                {
                    loggingIntervalValueUnitObjects = new LoggingIntervalUnit[] {
                        new LoggingIntervalUnitSeconds(),
                        new LoggingIntervalUnitMinutes(),
                        new LoggingIntervalUnitHours()
                    };

                    LoggingIntervalValueUnits = loggingIntervalValueUnitObjects.Select(unit => unit.Name).ToList().AsReadOnly();

                    loggingConditionReadingObjects = sensor.CurrentMode.Readings.ToList();
                    LoggingConditionReadings = loggingConditionReadingObjects.Select(reading => reading.Name).ToList().AsReadOnly();

                    loggingConditionComparisonObjects = new LoggingConditionComparisonOperation[]
                    {
                        new LoggingConditionComparisonOperationLessThan(),
                        new LoggingConditionComparisonOperationGreaterThan()
                    };

                    LoggingConditionComparisons =
                        loggingConditionComparisonObjects.Select(op => op.Name).ToList().AsReadOnly();

                    if (loggingOptions.Interval != null)
                    {
                        var interval = loggingOptions.Interval.Value;

                        loggingIntervalSelected = true;
                        loggingIntervalValueDecimal = interval.Time;
                        loggingIntervalValue = interval.Time.ToString();
                        // If the saved unit equals none of the three new unit objects the index is
                        // -1, and the interval group stays invalid until a unit is picked.
                        loggingIntervalValueUnitSelectedIndex =
                            loggingIntervalValueUnitObjects.IndexOf(interval.Unit);
                    }
                    if (loggingOptions.Condition != null)
                    {
                        var condition = loggingOptions.Condition.Value;

                        loggingConditionSelected = true;

                        condition.Visit(new LoggingConditionValueVisitor(this));
                    }
                    else if (loggingConditionReadingObjects.Any())
                    {
                        loggingConditionValueUnitObjects = loggingConditionReadingObjects[0].Unit.UnitKind.Units;
                        LoggingConditionValueUnits =
                            loggingConditionValueUnitObjects.Select(unit => unit.LongName).ToList().AsReadOnly();
                    }
                    else
                    {
                        loggingConditionValueUnitObjects = new NumUnit[0];
                        LoggingConditionValueUnits = new string[0];
                    }

                    UpdateIsValid();
                }


                /// <summary>
                /// Restores a saved comparison into the editor: reading, operator, unit list, unit
                /// and value.
                /// </summary>
                private sealed class LoggingConditionValueVisitor : ILoggingConditionVisitor<object>
                {
                    private readonly LoggingOptionsEditorModel parent;
                    public LoggingConditionValueVisitor(LoggingOptionsEditorModel parent)
                    {
                        this.parent = parent;
                    }

                    public object VisitComparison(LoggingConditionComparison condition)
                    {
                        // -1 when the saved reading is not part of the current mode; the unit list
                        // is then left unset and the reading index check in UpdateIsValid fails.
                        parent.loggingConditionReadingSelectedIndex = parent.loggingConditionReadingObjects.IndexWhere(reading => reading.ID == condition.ReadingID);
                        parent.LoggingConditionComparisonSelectedIndex = parent.loggingConditionComparisonObjects.IndexOf(condition.Comparison);

                        if (parent.loggingConditionReadingSelectedIndex >= 0)
                        {
                            parent.loggingConditionValueUnitObjects = parent.loggingConditionReadingObjects[parent.loggingConditionReadingSelectedIndex].Unit.UnitKind.Units;
                            parent.LoggingConditionValueUnits =
                                parent.loggingConditionValueUnitObjects.Select(unit => unit.LongName).ToList().AsReadOnly();

                            parent.LoggingConditionValueUnitSelectedIndex = parent.loggingConditionValueUnitObjects.IndexOf(condition.ValueUnit);
                        }

                        // The value is restored last, so the full validity check at the end of the
                        // constructor sees all restored fields.
                        parent.loggingConditionValueDecimal = condition.Value;
                        parent.loggingConditionValue = condition.Value.ToString();
                        return null;
                    }
                }
            }

            public async Task Run(ISensorView view)
            {

                var mode = parent.SessionData.ModeData(parent.sensor.CurrentMode);

                // Seeded with the options saved for the current mode.
                var model = new LoggingOptionsEditorModel(parent.sensor, mode.LoggingOptions);

                if (await view.ShowModalDialog(model, CommonResources.Properties.Resources.Ok, CommonResources.Properties.Resources.Cancel))
                {
                    var opts = model.LoggingOptions;

                    // Under loggingLock so a device rebuild cannot run between stopping and
                    // restarting; logging is restarted even if it was already on.
                    using (await parent.loggingLock.LockAsync())
                    {
                        await mode.UpdateLoggingOptions(opts);

                        await parent.updateHandler.StopLogging();
                        
                        await parent.updateHandler.StartLogging(opts);
                    }
                }
            }
        }

        public IUIAction<ISensorView> StartLoggingAction { get; }

        #endregion StartLoggingAction

        #region StopLoggingAction

        private sealed class StopLoggingActionClass : IUIAction<ISensorView>
        {
            private readonly SensorModelData parent;

            public StopLoggingActionClass(SensorModelData parent)
            {
                this.parent = parent;
            }

            public string Name
            {
                get
                {
                    return Properties.Resources.StopLogging;
                }
            }

            public string ShortName
            {
                get
                {
                    return Properties.Resources.StopLogging;
                }
            }

            /// <summary>
            /// Takes loggingLock like StartLogging, so stopping waits for any restart or device
            /// rebuild in progress.
            /// </summary>
            public async Task Run(ISensorView view)
            {
                using (await parent.loggingLock.LockAsync())
                {
                    await parent.StopLogging();
                }
            }
        }

        /// <summary>
        /// Stops logging without taking loggingLock; callers that need it hold it themselves.
        /// </summary>
        internal Task StopLogging()
        {
            return updateHandler.StopLogging();
        }

        public IUIAction<ISensorView> StopLoggingAction { get; }

        #endregion StopLoggingAction

        #endregion LoggingActions

        /// <summary>
        /// Moves one row in both row lists and then stores the new order of reading IDs in the
        /// current mode's session data. A row that is not found changes nothing. Example: rows [A,
        /// B, C], moving C to position 0 gives [C, A, B] in both lists and the stored order [C, A,
        /// B].
        /// </summary>
        public async Task MoveReadingDataTo(IReadingDataModel readingData, int newPosition)
        {
            int index = readingsDataModel.IndexOf(readingData);

            if (index >= 0)
            {
                var reading = readingsDataModel[index];

                readingsDataModel.RemoveAt(index);
                readingsDataModel.Insert(newPosition, reading);

                ReadingsData.Move(index, newPosition);

                // important for this part to run and complete after updating the UI
                await SessionData.ModeData(sensor.CurrentMode).ReadingOrder.UpdateReadingOrder(readingsDataModel.Select(readingDataModel => readingDataModel.Reading.Reading.ID).ToList());
            }
        }

        #region GetReadingSnapshotData

        /// <summary>
        /// Device info, a blank line, then each row's reading name and shown value followed by a
        /// blank line, in display order.
        /// </summary>
        private string CreateReadingSnapshot()
        {
            var builder = new StringBuilder();

            builder.Append(CreateDeviceInfoString());
            builder.AppendLine();
            builder.AppendLine();

            foreach (var readingData in ReadingsData)
            {
                builder.AppendLine(readingData.Reading.Name);
                builder.AppendLine(readingData.ResultDisplay);
                builder.AppendLine();
            }

            return builder.ToString();
        }

        #endregion GetReadingSnapshotData

        #region ShareReadingSnapshotAction

        private sealed class ShareReadingSnapshotActionClass : IUIAction<ISensorView>
        {
            private readonly SensorModelData parent;

            public ShareReadingSnapshotActionClass(SensorModelData parent)
            {
                this.parent = parent;
            }

            public string Name
            {
                get
                {
                    return Properties.Resources.ShareReadings;
                }
            }

            public string ShortName
            {
                get
                {
                    return Properties.Resources.ShareReadings;
                }
            }

            /// <summary>
            /// ShareText is called synchronously; a completed task is returned to satisfy
            /// IUIAction.
            /// </summary>
            public Task Run(ISensorView view)
            {
                view.ShareText(Name, parent.CreateReadingSnapshot());

                return Task.FromResult(0);
            }
        }

        public IUIAction<ISensorView> ShareReadingSnapshotAction { get; }

        #endregion ShareReadingSnapshotAction

        #region LoadPresentAction

        /// <summary>
        /// Lets the user pick another saved session of the same model family and copies it into
        /// this sensor's session.
        /// </summary>
        private sealed class LoadPresetActionClass : IUIAction<ISensorView>
        {
            private readonly SensorModelData parent;

            public LoadPresetActionClass(SensorModelData parent)
            {
                this.parent = parent;
            }

            public string Name
            {
                get
                {
                    return Properties.Resources.LoadPreset;
                }
            }

            public string ShortName
            {
                get
                {
                    return Properties.Resources.LoadPreset;
                }
            }

            private sealed class SessionNameSelector : INameSelector<SessionModelBase>
            {
                public string GetName(SessionModelBase session)
                {
                    // Sessions are listed by the description of their lookup.
                    return session.CreateLookup().Description;
                }
            }

            public async Task Run(ISensorView view)
            {
                var sessionOpt = await view.ShowChoiceDialog(Name, parent.SessionData.SessionModel.Manager.FindAllModelFamilySessions(parent.sensor.ModelFamily).ToList(), new SessionNameSelector());

                if (sessionOpt.HasValue)
                {
                    await view.ShowTaskMessage(async () =>
                    {
                        // Passing parent.SessionData as the requestor matches the check in
                        // SessionModel_SessionUpdated, which ignores updates whose requestor is
                        // this SessionData; the reload and rebuild are done here instead.
                        await parent.SessionData.SessionModel.UpdateSession(sessionOpt.Value.GetSession(), parent.SessionData);

                        // false marks the change as made here, so configs the device rejects get
                        // their session value overwritten with the device's value.
                        await parent.ReloadSession(false);
                        await parent.InvalidateDevice();
                    }, Properties.Resources.LoadingPreset);
                }
            }
        }

        public IUIAction<ISensorView> LoadPresetAction { get; }

        #endregion LoadPresentAction

        /// <summary>
        /// Rebuilds both reading pairs for the current mode. Rows are ordered by the session's
        /// saved reading order; OrderBy is stable, so readings with equal order keep the mode's
        /// order. Each row starts with empty text until the first batch arrives.
        /// </summary>
        private void ReloadReadingsList()
        {
            readingsModel.Clear();
            while (readings.Count > 0)
            {
                readings.RemoveAt(readings.Count - 1);
            }
            readingsDataModel.Clear();
            while (readingsData.Count > 0)
            {
                readingsData.RemoveAt(readingsData.Count - 1);
            }

            var mode = sensor.CurrentMode;

            foreach (var reading in mode.Readings)
            {
                var model = new ReadingModel(this, mode, reading);

                readingsModel.Add(model);
                readings.Add(model);
            }

            readingsDataModel.AddRange(readingsModel.OrderBy(readingModel => SessionData.ModeData(mode).ReadingOrder.FindReadingOrder(readingModel.Reading.ID)).Select(readingModel => new ReadingDataModel { Reading = readingModel, ResultDisplay = string.Empty }));

            foreach (var model in readingsDataModel)
            {
                readingsData.Add(model);
            }
        }
        
        /// <summary>
        /// Returns the mode that was current before the call. When the mode differs, logging is
        /// stopped, the device mode is set and the reading lists reloaded inside the handler's
        /// queue-invalidating action, and the new mode ID is handed to the session. Then
        /// InvalidateDevice rebuilds configs, actions and graphs for the new mode. When it is the
        /// same mode nothing changes.
        /// </summary>
        internal async Task<SensorMode> SwitchToMode(ISensorView view, SensorMode mode)
        {
            return await view.ShowTaskMessage(async () =>
            {
                {
                    var currentMode = sensor.CurrentMode;

                    if (currentMode != mode)
                    {
                        await SessionData.CurrentMode.UpdateCurrentMode(async () =>
                        {
                            await updateHandler.StopLogging();

                            await updateHandler.RunQueueInvalidatingAction(async () => 
                            {
                                await sensor.SetCurrentMode(mode);

                                ReloadReadingsList();
                            });

                            return mode.ID;
                        });

                        await InvalidateDevice();
                    }

                    return currentMode;
                }
            }, Properties.Resources.SwitchingMode);
        }

        #region SessionModel

        /// <summary>
        /// Reacts only to changes requested by someone other than this SessionData, and reloads
        /// them as external modifications, so configs the device rejects are logged but their
        /// session values are left as they are.
        /// </summary>
        private async void SessionModel_SessionUpdated(object sender, SessionUpdateEventArgs e)
        {
            if (e.UpdatedRequestor != SessionData)
            {
                await ReloadSession(true);
                await InvalidateDevice();
            }
        }

        /// <summary>
        /// Marks the session as in use for as long as this model is subscribed.
        /// </summary>
        private void SessionModel_CheckSessionInUse(object sender, CheckSensorInUseEventArgs e)
        {
            e.InUse = true;
        }

        #endregion SessionModel

        /// <summary>
        /// Only dummy sensors are disposed when the screen closes.
        /// </summary>
        public void ScreenClosed() => (sensor as DummySensor)?.Dispose();

        internal bool IsCurrentMode(SensorMode mode)
        {
            return mode == sensor.CurrentMode;
        }

        /// <summary>
        /// Lock order is loggingLock, then deviceInvalidateLock inside InvalidateDeviceUnsafe.
        /// </summary>
        internal async Task InvalidateDevice()
        {
            using (await loggingLock.LockAsync())
            {
                // prevent logging from viewing (sharing logging lock for this)
                await InvalidateDeviceUnsafe(false);
            }
        }

        /// <summary>
        /// Rebuilds the readings, configurations and actions from the sensor's global ones and
        /// those of its current mode, and the mode list from its modes. Existing slots are kept
        /// where they still hold the same object; surplus slots are dropped.
        /// </summary>
        private async Task InvalidateDeviceUnsafe(bool isExternalModification)
        {
            using (await deviceInvalidateLock.LockAsync())
            {
                // prevent config setting being changed
                var mode = sensor.CurrentMode;

                // Reading rows are rebuilt on every invalidation, even when the mode is unchanged.
                ReloadReadingsList();

                // The graphs are the ones saved for the mode; they are rebuilt when the mode
                // changes. One that cannot be built is logged and left out.
                if (graphsMode != mode)
                {
                    graphsMode = mode;
                    graphsModel.Clear();
                    while (graphs.Count > 0)
                    {
                        graphs.RemoveAt(graphs.Count - 1);
                    }
                    foreach (var graphSettings in SessionData.ModeData(mode).GraphSettingManager.Graphs)
                    {
                        try
                        {
                            var graph = await graphSettings.Visit(new GraphCreator(this, isExternalModification));
                            graphsModel.Add(graph);
                            graphs.Add(graph);
                        }
                        catch (Exception ex)
                        {
                            contextModel.SystemData.LogHandler.LogException(ex);
                        }
                    }
                }

                // Sent after the graphs are rebuilt, so new graphs and the table get the fresh
                // reading lists.
                await ReadingsListUpdated();

                // One running index covers global configs then mode configs. Example: 2 global and
                // 3 mode configs fill slots 0 to 4; if 7 slots existed before, slots 5 and 6 are
                // removed.
                int i = 0;
                foreach (var config in sensor.GlobalConfigs)
                {
                    UpdateConfigurationAt(config, null, i++);
                }
                foreach (var config in mode.Configs)
                {
                    UpdateConfigurationAt(config, mode, i++);
                }
                while (Configurations.Count > i)
                {
                    configsModel.RemoveAt(i);
                    Configurations.RemoveAt(i);
                }

                // Refreshes the data of every config model, including those kept from the previous
                // build.
                InvalidateConfigData();

                i = 0;
                foreach (var function in sensor.GlobalDeviceFunctions.Concat(mode.DeviceFunctions))
                {
                    UpdateDeviceFunctionAt(function, i++);
                }
                while (SensorActions.Count > i)
                {
                    sensorActionsModel.RemoveAt(i);
                    SensorActions.RemoveAt(i);
                }

                // A sensor's modes do not change, so the list is built once; afterwards only the
                // selection is refreshed.
                if (Modes.Count == 0)
                {
                    foreach (var sensorMode in sensor.Modes)
                    {
                        Modes.Add(new SensorModeModel(this, sensorMode));
                    }
                }
                foreach (var modeModel in Modes.OfType<SensorModeModel>())
                {
                    modeModel.UpdateIsSelected();
                }
            }
        }

        /// <summary>
        /// Tells the graphs and the reading table that the list of readings or its order changed.
        /// </summary>
        private async Task ReadingsListUpdated()
        {
            // Graphs are updated one at a time, then the reading table.
            foreach (var graph in graphsModel)
            {
                await graph.ReadingsListUpdated(readingsModel, readingsDataModel);
            }

            await readingTable.ReadingsListUpdated(readingsModel, readingsDataModel);
        }

        /// <summary>
        /// Asks every config model to refresh its shown data.
        /// </summary>
        internal void InvalidateConfigData()
        {
            foreach (var config in configsModel)
            {
                config.UpdateData();
            }
        }

        /// <summary>
        /// Brings the device back to the session's mode, then reloads every global and per-mode
        /// config under deviceInvalidateLock. The session data is first reloaded from its session
        /// model, which may have been changed from outside.
        /// </summary>
        private async Task ReloadSession(bool isExternalModification)
        {
            // The config and graph collections are cleared, but rows and actions stay until the
            // next InvalidateDevice.
            SessionData.Reload();

            // The config and graph models hold parts of the former session; the next invalidation
            // builds them again on the reloaded ones.
            configsModel.Clear();
            Configurations.Clear();
            graphsMode = null;

            // Silently change device to original mode, if necessary
            {
                var mode = SessionData.CurrentMode.CurrentModeID;

                // Check we're not on a COM-FTU (they've just closed their dialog, but don't turn off the device)
                if (sensor.Modes.Any(sensorMode => sensorMode.ID == mode) && sensor.CurrentMode.ID != mode)
                {
                    // This may fail if the device has somehow gone weird, so ignore this error.
                    try
                    {
                        await sensor.SetCurrentMode(sensor.Modes.First(sensorMode => sensorMode.ID == SessionData.CurrentMode.CurrentModeID));
                    }
                    catch (Exception e)
                    {
                        contextModel.SystemData.LogHandler.LogException(e);
                    }
                }
            }

            // Values are loaded for the configs of every mode, not only the current one, under the
            // same lock as a rebuild.
            using (await deviceInvalidateLock.LockAsync())
            {
                #region Load Configuration Data
                foreach (var config in sensor.GlobalConfigs)
                {
                    await LoadConfigData(contextModel, config, SessionData.GlobalConfigData(config), isExternalModification);
                }

                foreach (var mode in sensor.Modes)
                {
                    ModeSessionData modeData = SessionData.ModeData(mode);

                    foreach (var config in mode.Configs)
                    {
                        await LoadConfigData(contextModel, config, modeData.ConfigData(config), isExternalModification);
                    }
                }
                #endregion Load Configuration Data
            }
        }

        /// <summary>
        /// Loads a saved value into the device config. If the device rejects it, the error is
        /// logged and, unless the change came from elsewhere, the config's current value and unit
        /// are written back to the session so it matches the device.
        /// </summary>
        private static async Task LoadConfigData(IContextModelImpl context, IEditableConfig config, ConfigData configData, bool isExternalModification)
        {
            try
            {
                await config.DeserializeValue(configData.SerializedValue, configData.Unit);
            }
            catch (Exception ex)
            {
                context.SystemData.LogHandler.LogException(ex);
                if (!isExternalModification)
                {
                    await configData.UpdateConfigValue(() => Task.FromResult(Tuple.Create(config.SerializeValue(config.Unit), config.Unit)));
                }
            }
        }

        /// <summary>
        /// Lets other parts of the UI model run an action through the handler's queue-invalidating
        /// path, as SwitchToMode does.
        /// </summary>
        internal Task RunQueueInvalidatingAction(Func<Task> func)
        {
            return updateHandler.RunQueueInvalidatingAction(func);
        }

        /// <summary>
        /// Setup order: find the session, reload its values into the device, compile metadata only
        /// for new sessions or those without full metadata, build the collections, and only then
        /// launch the update handler.
        /// </summary>
        public static async Task<SensorModelData> Create<TSensorModel>(ContextModelBase<TSensorModel> context, SensorBase sensor) where TSensorModel : ISensorModel
        {
            // A DummySensor edits the session it was built from.
            SessionModelBase sessionModel = (sensor as DummySensor)?.SessionModel ?? (await context.SessionManagerTask).FindSession(sensor);
            var sessionData = new SessionData(sensor, sessionModel);
            var sensorModelData = new SensorModelData(sensor, sessionData, context);

            // false: this is a local load, so rejected values are written back to the session.
            await sensorModelData.ReloadSession(false);

            // If the session is new, i.e. not previously opened, then new metadata needs to be compiled.
            if (sessionModel.IsNewSession || !sessionModel.HasFullMetadata())
            {
                await sessionData.UpdateSessionData();
            }

            await sensorModelData.InvalidateDevice();

            sensorModelData.updateHandler.Launch();

            return sensorModelData;
        }

        /// <summary>
        /// Builds the update handler and the UI actions, then subscribes to the session events;
        /// ReadingsStopped unsubscribes from both.
        /// </summary>
        private SensorModelData(SensorBase sensor, SessionData sessionData, IContextModelImpl contextModel)
        {
            this.SessionData = sessionData;
            this.sensor = sensor;
            this.contextModel = contextModel;

            this.updateHandler = new SensorReadingUpdateHandler(this);

            this.ShowSensorInfoAction = new ShowSensorInfoActionClass(this);
            this.ShareReadingSnapshotAction = new ShareReadingSnapshotActionClass(this);
            this.StartLoggingAction = new StartLoggingActionClass(this);
            this.StopLoggingAction = new StopLoggingActionClass(this);
            this.LoadPresetAction = new LoadPresetActionClass(this);

            sessionData.SessionModel.SessionUpdated += SessionModel_SessionUpdated;
            sessionData.SessionModel.CheckSessionInUse += SessionModel_CheckSessionInUse;
        }
    }
}
