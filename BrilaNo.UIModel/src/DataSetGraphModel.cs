/*
 * Presents one array-valued sensor reading as a single-trace XY graph with markers, unit selection
 * and scaling. When results arrive, ReadingDataUpdated copies the matching samples into the nested
 * DataSetData view. It then dispatches the current Scaling and ReadingUnitSelection through nested
 * visitors that set the parent's shared Y bounds and display unit, and finally raises DataUpdated.
 * DataSetData derives each point's X from a start and a fixed interval and converts its stored Y
 * into the display unit on demand. The two UI actions only write a new unit selection or scaling
 * into the settings object, while the nested marker handler reads samples back out of DataSetData
 * to fill marker values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Calrira.SensorLibrary;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    public sealed class DataSetGraphModel : GraphModelBase, IXYDataGraphModel
    {
        private readonly SensorModelData sensor;
        private readonly DataSetGraphSettings settings;
        private readonly DataSetMarkerHandler markers;
        /// <summary>
        /// The array reading this graph plots; null when no matching reading is found at
        /// construction.
        /// </summary>
        private readonly Reading.DoubleArrayReading reading;
        /// <summary>
        /// The Y bounds and display unit are written only by the scaling visitors and read by
        /// DataSetData.
        /// </summary>
        private double maxValueY;
        private double minValueY;
        private readonly DataSetData dataSetData;
        /// <summary>
        /// Stays null until the first non-null result has been scaled, so Y labels are empty until
        /// then.
        /// </summary>
        private NumUnit currentUnit;

        private DataSetGraphModel(SensorModelData sensor, DataSetGraphSettings settings)
        {
            this.sensor = sensor;
            this.settings = settings;

            // Takes the first DoubleArrayReading among the sensor's reading models whose ID equals
            // the one stored in the settings.
            this.reading = sensor.Readings
                .OfType<ReadingModel>()
                .Select(reading => reading.Reading)
                .OfType<Reading.DoubleArrayReading>()
                .FirstOrDefault(reading => reading.ID == settings.Reading);

            // The marker handler's overrides reach into dataSetData, so the data view is built
            // before the handler is created and initialised.
            this.dataSetData = new DataSetData(this);
            this.markers = new DataSetMarkerHandler(this);
            this.markers.Init();
            // Passes the reading as a one-element sequence, or as an empty one when it was not
            // found, so the handler is never handed a null reading.
            this.markers.UpdateSelectedReadings(new[] { this.reading }.Where(reading => reading != null));

            // The actions are exposed in this order: unit choice, scaling, then the two marker
            // actions built by the handler.
            this.GraphActions = new IUIAction<ISensorView>[]
            {
                new SelectUnitActionClass(this),
                new SelectScalingActionClass(this),
                this.markers.CreateAddMarkerAction(),
                this.markers.CreateToggleMarkerAction(),
            };
        }

        public static DataSetGraphModel Create(SensorModelData sensor, DataSetGraphSettings settings, bool isExternalModification)
        {
            return new DataSetGraphModel(sensor, settings);
        }

        public override string Name
        {
            get { return this.settings.Name; }
        }

        public override IGraphSettings GraphSettings
        {
            get { return this.settings; }
        }

        public override IEnumerable<IUIAction<ISensorView>> GraphActions
        {
            get;
        }

        public IGraphXYData XYData
        {
            get { return this.dataSetData; }
        }

        /// <summary>
        /// The graph has a single trace fixed at construction, so subscriptions are discarded and
        /// the event is never raised.
        /// </summary>
        public event EventHandler TracesChanged
        {
            add { }
            remove { }
        }

        public event EventHandler DataUpdated;

        /// <summary>
        /// Marker events are forwarded to the handler, so subscribers attach to the handler's own
        /// events.
        /// </summary>
        public event EventHandler MarkersUpdated
        {
            add { this.markers.MarkersUpdated += value; }
            remove { this.markers.MarkersUpdated -= value; }
        }

        public event EventHandler MarkerValuesUpdated
        {
            add { this.markers.MarkerValuesUpdated += value; }
            remove { this.markers.MarkerValuesUpdated -= value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Read from the settings on every access rather than cached, so the next
        /// ReadingDataUpdated uses whatever the settings hold at that moment.
        /// </summary>
        private UnitKind UnitKind => this.settings.UnitKind;

        private ReadingUnitSelection UnitSelection => this.settings.UnitSelection;

        private Scaling Scaling => this.settings.Scale;

        public ObservableCollection<IListEntry<ISensorView>> MarkerDataEntries => this.markers.MarkerDataEntries;

        public bool ShowMarkerList => this.markers.ShowMarkerList;

        /// <summary>
        /// Runs in a fixed order: replace samples, rescale Y, then notify listeners.
        /// </summary>
        public override void ReadingDataUpdated(IEnumerable<ReadingResult> readingResults)
        {
            // Picks the first array result belonging to this graph's reading; null when the batch
            // has none for it.
            var result = readingResults
                .OfType<ReadingResult.DoubleArrayResult>()
                .FirstOrDefault(res => res.Reading == this.reading);
            // Samples are replaced before scaling because automatic scaling reads them back from
            // dataSetData. A null result clears the samples but skips scaling, which leaves the
            // previous Y bounds and unit in place.
            this.dataSetData.UpdateData(result);
            if (result != null)
                this.Scaling.Visit(new MaxMinUnitScalingVisitorBase(this, result));
            // Raised even when no matching result was found, so views redraw the cleared data.
            this.DataUpdated?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// The plotted reading is fixed at construction, so a changed readings list is ignored and
        /// an already completed task is returned.
        /// </summary>
        public override Task ReadingsListUpdated(IEnumerable<ReadingModel> readings, IEnumerable<ReadingDataModel> readingsData)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Double dispatch: the visitor receives this model through its XY-data overload.
        /// </summary>
        public override TResult Visit<TResult>(IGraphModelVisitor<TResult> visitor)
        {
            return visitor.VisitXYDataGraph(this);
        }

        /// <summary>
        /// Returns the handler's task so callers can await the marker update.
        /// </summary>
        public Task CommitMarkerChanges()
        {
            return this.markers.UpdateMarkerSettings();
        }

        /// <summary>
        /// Serves at once as the graph data, its only trace, that trace's only segment and the
        /// segment's point list. Points are not stored; each one is built from a raw sample when it
        /// is read.
        /// </summary>
        private sealed class DataSetData : IGraphXYData, IGraphXYDataTrace, IGraphXYDataTraceSegment, IReadOnlyList<GraphXYDataPoint>
        {
            private readonly DataSetGraphModel parent;
            /// <summary>
            /// Raw samples in the reading's own unit, never converted in place.
            /// </summary>
            private readonly List<double> rawDataPoints = new List<double>();
            private double xAxisStart;
            private double xAxisInterval;

            public DataSetData(DataSetGraphModel parent)
            {
                this.parent = parent;
                // One-element lists holding this object, giving the single trace and single
                // segment.
                this.Traces = new[] { this }.AsReadOnly();
                this.Segments = new[] { this }.AsReadOnly();

                this.Markers = new List<IGraphXYMarker>();
            }

            public double XAxisStart
            {
                get { return this.xAxisStart; }
            }

            public double XAxisInterval
            {
                get { return this.xAxisInterval; }
            }

            public double MinValueX { get; private set; }

            /// <summary>
            /// The Y bounds live on the parent because the scaling visitors write them there.
            /// </summary>
            public double MinValueY
            {
                get { return this.parent.minValueY; }
            }

            public double MaxValueX { get; private set; }

            public double MaxValueY
            {
                get { return this.parent.maxValueY; }
            }

            public IReadOnlyList<IGraphXYDataTrace> Traces { get; }

            /// <summary>
            /// Returns an empty string while no display unit has been chosen; otherwise formats in
            /// the current unit with MaxValueY passed as the reference value.
            /// </summary>
            public string FormatYValueLabel(double value)
            {
                return this.parent.currentUnit == null 
                    ? string.Empty 
                    : ReadingFormatter.Format(" ", this.parent.currentUnit, value, this.MaxValueY);
            }

            public string FormatXValueLabel(double value)
            {
                // X labels use the reading's X unit, with MaxValueX as the reference value.
                return ReadingFormatter.Format(" ", this.parent.reading.XUnit, value, this.MaxValueX);
            }

            IReadOnlyList<IGraphXYMarker> IGraphXYData.Markers => this.Markers;

            public List<IGraphXYMarker> Markers { get; }

            public string Name
            {
                get { return this.parent.reading.Name; }
            }

            public IReadOnlyList<IGraphXYDataTraceSegment> Segments { get; }

            IReadOnlyList<GraphXYDataPoint> IGraphXYDataTraceSegment.DataPoints
            {
                get { return this; }
            }

            public int Count
            {
                get { return this.rawDataPoints.Count; }
            }

            /// <summary>
            /// X comes from the axis start plus the index times the interval, and Y is converted
            /// from the reading's unit to the current display unit. With start 10 and interval 0.5,
            /// index 3 gives X = 11.5.
            /// </summary>
            public GraphXYDataPoint this[int index]
            {
                get
                {
                    return new GraphXYDataPoint(
                        this.xAxisStart + this.xAxisInterval * index,
                        this.parent.reading.Unit.ConvertTo(rawDataPoints[index], this.parent.currentUnit));
                }
            }

            /// <summary>
            /// Goes through the indexer, so every enumeration converts each sample again.
            /// </summary>
            public IEnumerator<GraphXYDataPoint> GetEnumerator()
            {
                for (int i = 0; i < this.Count; ++i)
                    yield return this[i];
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            /// <summary>
            /// Returns the stored sample unconverted, in the reading's unit; used by the scaling
            /// visitors and the marker lookup.
            /// </summary>
            public double RawYValueAt(int pointIndex)
            {
                return this.rawDataPoints[pointIndex];
            }

            /// <summary>
            /// A null result only clears the samples. The axis start, interval, MinValueX,
            /// MaxValueX and marker values keep their previous values.
            /// </summary>
            public void UpdateData(ReadingResult.DoubleArrayResult result)
            {
                if (result == null)
                {
                    this.rawDataPoints.Clear();
                    return;
                }

                this.xAxisStart = result.XAxisStart;
                this.xAxisInterval = result.XAxisInterval;

                this.rawDataPoints.Clear();
                // Samples are copied into the existing list, so the view does not keep a reference
                // to the result's array.
                this.rawDataPoints.AddRange(result.Value);

                this.MinValueX = this.xAxisStart;
                // With start 10, interval 0.5 and 5 samples, MaxValueX = 10 + 0.5 * 4 = 12. The
                // branch keeps 0 or 1 samples at the start value, where the formula would give
                // start minus interval for an empty list.
                this.MaxValueX = this.rawDataPoints.Count > 1
                    ? this.xAxisStart + this.xAxisInterval * (this.rawDataPoints.Count - 1)
                    : this.xAxisStart;

                // Marker values are refreshed last, after the new samples, start and interval are
                // in place, because the lookup uses all three.
                this.parent.markers.UpdateReadingValue();
            }
        }

        /// <summary>
        /// Two-stage dispatch: the scaling kind selects one of three unit-selection visitors, which
        /// then handle automatic or fixed unit choice. Each path sets maxValueY, minValueY and
        /// currentUnit on the parent. The object results are always null and carry nothing.
        /// </summary>
        private sealed class MaxMinUnitScalingVisitorBase : IScalingVisitor<object>
        {
            private readonly DataSetGraphModel parent;
            private readonly ReadingResult.DoubleArrayResult result;

            public MaxMinUnitScalingVisitorBase(DataSetGraphModel parent, ReadingResult.DoubleArrayResult result)
            {
                this.parent = parent;
                this.result = result;
            }

            public object VisitAutomatic(Scaling.Automatic scaling)
            {
                // Automatic scaling fits the Y range to the current samples, so it needs the
                // result for the reading's overall maximum.
                return this.parent.UnitSelection.Visit(new AutomaticScaleUnitSelectionVisitor(this.parent, this.result));
            }

            public object VisitFullScale(Scaling.FullScale scaling)
            {
                // Full scale uses only the result's maximum, not the samples.
                return this.parent.UnitSelection.Visit(new FullScaleUnitSelectionVisitor(this.parent, this.result));
            }

            public object VisitCustom(Scaling.Custom scaling)
            {
                // Custom scaling needs neither samples nor result, only the user's bounds.
                return this.parent.UnitSelection.Visit(new CustomScalingUnitSelectionVisitor(this.parent, scaling));
            }

            private sealed class AutomaticScaleUnitSelectionVisitor : IReadingUnitSelectionVisitor<object>
            {
                private readonly DataSetGraphModel parent;
                private readonly ReadingResult.DoubleArrayResult result;

                public AutomaticScaleUnitSelectionVisitor(DataSetGraphModel parent, ReadingResult.DoubleArrayResult result)
                {
                    this.parent = parent;
                    this.result = result;
                }

                /// <summary>
                /// Infers a display unit from the largest raw sample, then reuses the fixed-unit
                /// path with that unit.
                /// </summary>
                public object VisitAutomaticUnitSelection(ReadingUnitSelectionAutomatic selection)
                {
                    // DefaultIfEmpty makes an empty sample list yield NaN instead of throwing.
                    var rawMaxValue = Enumerable.Range(0, this.parent.dataSetData.Count)
                        .Select(this.parent.dataSetData.RawYValueAt)
                        .DefaultIfEmpty(double.NaN)
                        .Max();

                    // When a unit is already in use it is passed to InferUnit as well; before the
                    // first scaling only the value and the reading's unit are given.
                    NumUnit newUnit
                        = this.parent.currentUnit != null
                            ? this.parent.UnitKind.InferUnit(rawMaxValue, this.parent.reading.Unit, this.parent.currentUnit)
                            : this.parent.UnitKind.InferUnit(rawMaxValue, this.parent.reading.Unit);

                    return this.VisitSelectedUnit(new ReadingUnitSelectedUnit(newUnit));
                }

                public object VisitSelectedUnit(ReadingUnitSelectedUnit selection)
                {
                    NumUnit unit = selection.Unit;
                    // Every sample is converted to the chosen unit before taking extremes; Item1
                    // is used as the maximum and Item2 as the minimum. An empty list yields NaN
                    // for both.
                    var minMaxValues = Enumerable.Range(0, this.parent.dataSetData.Count)
                        .Select(i => this.parent.reading.Unit.ConvertTo(this.parent.dataSetData.RawYValueAt(i), unit))
                        .DefaultIfEmpty(double.NaN)
                        .MaxMin();
                    double maxValue = minMaxValues.Item1;
                    double minValue = minMaxValues.Item2;

                    // The reading's full range in the chosen unit, derived from the result's
                    // maximum; it caps how far the padding may reach.
                    double maxReadingValue = this.parent.reading.Unit.ConvertTo(this.result.MaxValue, unit);
                    double minReadingValue = unit.InferMinimumFromMaximum(maxReadingValue);

                    // In some cases (like dBm and dBm10) the maximum value is lower than the minimum value, so we swap them.
                    if (maxReadingValue < minReadingValue)
                    {
                        double tmp = maxReadingValue;
                        maxReadingValue = minReadingValue;
                        minReadingValue = tmp;
                    }

                    double diffValue = maxValue - minValue;
                    // Padding is 5% of the data span. With samples from 2 to 10 the span is 8 and
                    // the padding 0.4. When all samples are equal, the span is 0, so 5% of the
                    // reading's full range is used instead; a 0 to 100 range gives 5.
                    double padding = diffValue == 0 ? (maxReadingValue - minReadingValue) * 0.05 : diffValue * 0.05;

                    double desiredMaxValue = maxValue + padding;
                    double desiredMinValue = minValue - padding;

                    // The padded bound is clamped to the reading's range but never pulled inside
                    // the data. With max 10, padded 10.4 and a reading maximum of 10.2, maxValueY
                    // is 10.2. Because Math.Max and Math.Min return NaN when either argument is
                    // NaN, empty data gives NaN bounds.
                    this.parent.maxValueY = Math.Max(maxValue, Math.Min(desiredMaxValue, maxReadingValue));
                    this.parent.minValueY = Math.Min(minValue, Math.Max(desiredMinValue, minReadingValue));
                    this.parent.currentUnit = unit;
                    return null;
                }
            }

            private sealed class FullScaleUnitSelectionVisitor : IReadingUnitSelectionVisitor<object>
            {
                private readonly DataSetGraphModel parent;
                private readonly ReadingResult.DoubleArrayResult result;

                public FullScaleUnitSelectionVisitor(DataSetGraphModel parent, ReadingResult.DoubleArrayResult result)
                {
                    this.parent = parent;
                    this.result = result;
                }

                /// <summary>
                /// The unit is inferred from the result's maximum, converted from the reading's
                /// unit and passing the current unit when one exists.
                /// </summary>
                public object VisitAutomaticUnitSelection(ReadingUnitSelectionAutomatic selection)
                {
                    NumUnit newUnit 
                        = this.parent.currentUnit != null 
                            ? this.parent.UnitKind.InferUnit(this.result.MaxValue, this.parent.reading.Unit, this.parent.currentUnit)
                            : this.parent.UnitKind.InferUnit(this.result.MaxValue, this.parent.reading.Unit);

                    // The maximum is converted from the reading's unit, as in the
                    // automatic-scaling path. The full-scale
                    // range does not depend on the data samples at all.
                    double maxValue = this.parent.reading.Unit.ConvertTo(this.result.MaxValue, newUnit);
                    // The lower bound is derived from the upper one by the unit, not taken from
                    // any sample.
                    double minValue = newUnit.InferMinimumFromMaximum(maxValue);
                    
                    // In some cases (like dBm and dBm10) the maximum value is lower than the minimum value, so we swap them.
                    if (maxValue < minValue)
                    {
                        double tmp = maxValue;
                        maxValue = minValue;
                        minValue = tmp;
                    }

                    this.parent.maxValueY = maxValue;
                    this.parent.minValueY = minValue;
                    this.parent.currentUnit = newUnit;
                    return null;
                }

                public object VisitSelectedUnit(ReadingUnitSelectedUnit selection)
                {
                    NumUnit unit = selection.Unit;
                    // This is the same full-scale derivation as above, but the unit comes from the
                    // user's choice instead of inference.
                    double maxValue = this.parent.reading.Unit.ConvertTo(this.result.MaxValue, unit);
                    double minValue = unit.InferMinimumFromMaximum(maxValue);

                    // In some cases (like dBm and dBm10) the maximum value is lower than the minimum value, so we swap them.
                    if (maxValue < minValue)
                    {
                        double tmp = maxValue;
                        maxValue = minValue;
                        minValue = tmp;
                    }

                    this.parent.maxValueY = maxValue;
                    this.parent.minValueY = minValue;
                    this.parent.currentUnit = unit;
                    return null;
                }
            }

            private sealed class CustomScalingUnitSelectionVisitor : IReadingUnitSelectionVisitor<object>
            {
                private readonly DataSetGraphModel parent;
                private readonly Scaling.Custom scaling;

                public CustomScalingUnitSelectionVisitor(DataSetGraphModel parent, Scaling.Custom scaling)
                {
                    this.parent = parent;
                    this.scaling = scaling;
                }

                /// <summary>
                /// With custom scaling, unit inference uses the user's maximum expressed in the
                /// unit the user entered, not any reading value.
                /// </summary>
                public object VisitAutomaticUnitSelection(ReadingUnitSelectionAutomatic selection)
                {
                    double maxValue = (double)this.scaling.Max;
                    NumUnit newUnit 
                        = this.parent.currentUnit != null 
                            ? this.parent.UnitKind.InferUnit(maxValue, this.scaling.Unit, this.parent.currentUnit)
                            : this.parent.UnitKind.InferUnit(maxValue, this.scaling.Unit);

                    // Both bounds are converted from the entered unit into the inferred unit after
                    // inference, so the range stays the same in physical terms.
                    maxValue = this.scaling.Unit.ConvertTo(maxValue, newUnit);
                    double minValue = this.scaling.Unit.ConvertTo((double)this.scaling.Min, newUnit);

                    // In some cases (like dBm and dBm10) the maximum value is lower than the minimum value, so we swap them.
                    if (maxValue < minValue)
                    {
                        double tmp = maxValue;
                        maxValue = minValue;
                        minValue = tmp;
                    }

                    this.parent.maxValueY = maxValue;
                    this.parent.minValueY = minValue;
                    this.parent.currentUnit = newUnit;
                    return null;
                }

                public object VisitSelectedUnit(ReadingUnitSelectedUnit selection)
                {
                    NumUnit unit = selection.Unit;
                    // The decimal bounds are cast to double and converted from the entered unit
                    // into the chosen one.
                    double maxValue = this.scaling.Unit.ConvertTo((double)this.scaling.Max, unit);
                    double minValue = this.scaling.Unit.ConvertTo((double)this.scaling.Min, unit);

                    // In some cases (like dBm and dBm10) the maximum value is lower than the minimum value, so we swap them.
                    if (maxValue < minValue)
                    {
                        double tmp = maxValue;
                        maxValue = minValue;
                        minValue = tmp;
                    }

                    this.parent.maxValueY = maxValue;
                    this.parent.minValueY = minValue;
                    this.parent.currentUnit = unit;
                    return null;
                }
            }
        }

        /// <summary>
        /// A UI action that lets the user pick automatic unit choice or one fixed unit from the
        /// unit kind.
        /// </summary>
        private sealed class SelectUnitActionClass : IUIAction<ISensorView>
        {
            private readonly DataSetGraphModel parent;

            public SelectUnitActionClass(DataSetGraphModel parent)
            {
                this.parent = parent;
            }

            public string Name
            {
                get { return Properties.Resources.GraphUnit; }
            }

            public string ShortName
            {
                get { return Properties.Resources.GraphUnitShort; }
            }

            public async Task Run(ISensorView view)
            {
                var units = this.parent.UnitKind.Units;

                // Automatic comes first, followed by one entry for each unit of the kind, in the
                // kind's order.
                var selections = new List<ReadingUnitSelection>();
                selections.Add(new ReadingUnitSelectionAutomatic());
                foreach (NumUnit unit in units)
                    selections.Add(new ReadingUnitSelectedUnit(unit));

                // Preselection relies on how ReadingUnitSelection compares for equality; IndexOf
                // returns -1 when nothing matches.
                int selectionIndex = selections.IndexOf(this.parent.UnitSelection);

                var result = await view.ShowChoiceSelectionDialog(
                    this.Name,
                    selections,
                    selectionIndex,
                    new ReadingUnitSelectionNameSelector());
                // No value means the dialog was cancelled, and then the settings are left
                // untouched.
                if (result.HasValue)
                {
                    ReadingUnitSelection selectedSelection = result.Value;
                    // Only the settings are updated here; the displayed unit is applied by the
                    // scaling visitors in ReadingDataUpdated.
                    await this.parent.settings.UpdateUnitSelection(selectedSelection);
                }
            }
        }

        /// <summary>
        /// Also acts as a scaling visitor that builds a prefilled scale editor from the current
        /// scaling.
        /// </summary>
        private sealed class SelectScalingActionClass : IUIAction<ISensorView>, IScalingVisitor<ScaleEditorModelWithAutoScale>
        {
            private readonly DataSetGraphModel parent;

            public SelectScalingActionClass(DataSetGraphModel parent)
            {
                this.parent = parent;
            }

            public string Name
            {
                get { return Properties.Resources.GraphScale; }
            }

            public string ShortName
            {
                get { return Properties.Resources.GraphScaleShort; }
            }

            public async Task Run(ISensorView view)
            {
                // The editor opens on the current mode, and for custom scaling it is prefilled
                // with the current bounds and unit.
                var editorModel = this.parent.Scaling.Visit(this);
                // Returns without saving if the editor is dismissed or its input is invalid;
                // IsValid is only checked after the editor has been confirmed.
                if (!await view.ShowScaleEditor(editorModel) || !editorModel.IsValid)
                    return;

                Scaling scaling;
                // Maps the editor's mode index back to a Scaling; the custom bounds and unit are
                // read from the editor's decimal values and selected unit.
                switch (editorModel.SelectedScaleModeIndex)
                {
                    case ScaleEditorModelWithAutoScale.AutomaticScaleModeIndex:
                        scaling = new Scaling.Automatic();
                        break;
                    case ScaleEditorModelWithAutoScale.FullScaleModeIndex:
                        scaling = new Scaling.FullScale();
                        break;
                    case ScaleEditorModelWithAutoScale.CustomModeIndex:
                        scaling = new Scaling.Custom(
                            editorModel.CustomValueMaxDecimal.Value,
                            editorModel.CustomValueMinDecimal.Value,
                            editorModel.SelectedCustomValueUnit);
                        break;
                    // An unrecognised mode index ends the action without saving.
                    default:
                        return;
                }

                await this.parent.settings.UpdateScale(scaling);
            }

            /// <summary>
            /// Automatic and full scale have no bounds of their own, so the custom fields start
            /// empty and unit index 0 is preselected.
            /// </summary>
            public ScaleEditorModelWithAutoScale VisitAutomatic(Scaling.Automatic scaling)
            {
                return new ScaleEditorModelWithAutoScale(ScaleEditorModelWithAutoScale.AutomaticScaleModeIndex, string.Empty, string.Empty, this.parent.UnitKind.Units, 0);
            }

            public ScaleEditorModelWithAutoScale VisitFullScale(Scaling.FullScale scaling)
            {
                return new ScaleEditorModelWithAutoScale(ScaleEditorModelWithAutoScale.FullScaleModeIndex, string.Empty, string.Empty, this.parent.UnitKind.Units, 0);
            }

            /// <summary>
            /// Bounds are shown as their decimal strings, and the unit is preselected by its
            /// position in the kind's unit list.
            /// </summary>
            public ScaleEditorModelWithAutoScale VisitCustom(Scaling.Custom scaling)
            {
                return new ScaleEditorModelWithAutoScale(
                    ScaleEditorModelWithAutoScale.CustomModeIndex,
                    scaling.Max.ToString(),
                    scaling.Min.ToString(),
                    this.parent.UnitKind.Units,
                    this.parent.UnitKind.Units.IndexOf(scaling.Unit));
            }
        }

        /// <summary>
        /// Binds the shared marker logic to this graph's single reading and its evenly spaced
        /// samples.
        /// </summary>
        private sealed class DataSetMarkerHandler : GraphMarkerHandler
        {
            private readonly DataSetGraphModel parent;

            public DataSetMarkerHandler(DataSetGraphModel parent)
            {
                this.parent = parent;
            }

            /// <summary>
            /// New markers are placed midway along the X range; with a range of 10 to 12, a new
            /// marker lands at 11.
            /// </summary>
            protected override double NewMarkerPosition
                => (this.parent.dataSetData.MinValueX + this.parent.dataSetData.MaxValueX) / 2.0;

            protected override IGraphSettingsWithMarkers Settings
            {
                get { return this.parent.settings; }
            }

            protected override void ShowMarkerListChanged()
            {
                // nameof yields "ShowMarkerList", which matches the parent's property, so bindings
                // on the parent are notified.
                this.parent.PropertyChanged?.Invoke(this.parent, new PropertyChangedEventArgs(nameof(this.ShowMarkerList)));
            }

            /// <summary>
            /// Mirrors the handler's markers into the list that DataSetData exposes as
            /// IGraphXYData.Markers.
            /// </summary>
            protected override void UpdateMarkerList()
            {
                this.parent.dataSetData.Markers.Clear();
                this.parent.dataSetData.Markers.AddRange(this.Markers);
            }

            /// <summary>
            /// Each reading entry of each marker gets the sample at that marker's X position;
            /// UpdateData calls this after new samples arrive.
            /// </summary>
            public void UpdateReadingValue()
            {
                foreach (var markerListEntry in this.Markers)
                {
                    foreach (var markerValuesListEntry in markerListEntry.ReadingEntries)
                    {
                        markerValuesListEntry.Value =
                            this.GetYValueForReadingXValue(this.parent.reading, markerListEntry.Value);
                    }
                }
            }

            /// <summary>
            /// The reading argument is not used; lookups always go to the parent's single reading.
            /// The result is the raw sample in the reading's unit.
            /// </summary>
            protected override double GetYValueForReadingXValue(Calrira.SensorLibrary.Reading reading, double xValue)
            {
                if (xValue < this.parent.dataSetData.XAxisStart)
                    return double.NaN;

                // Snaps to the nearest sample. With start 10 and interval 0.5, X = 11.2 gives 2.4
                // and index 2. Math.Round rounds an exact half to even, so 2.5 also gives 2.
                int pointIndex = (int)Math.Round(
                    (xValue - this.parent.dataSetData.XAxisStart)
                    / this.parent.dataSetData.XAxisInterval);
                // Positions past the last sample, or any position when there is no data, give NaN
                // instead of an index error.
                if (pointIndex < 0 || pointIndex >= this.parent.dataSetData.Count)
                    return double.NaN;

                return this.parent.dataSetData.RawYValueAt(pointIndex);
            }

            protected override string FormatXValueLabel(double value)
            {
                return this.parent.dataSetData.FormatXValueLabel(value);
            }

            protected override string FormatYValueLabel(double value, NumUnit unit)
            {
                // Converts the value from the given unit into the current display unit before
                // formatting, so marker labels match the axis labels.
                double newValue = unit.ConvertTo(value, this.parent.currentUnit);
                return this.parent.dataSetData.FormatYValueLabel(newValue);
            }
        }
    }
}
