/*
 * Plots numeric sensor readings against elapsed time, with markers and scaling for the chart. A
 * static factory builds the model and restores its saved readings. After that, the base class
 * calls back when the selected readings change or new results arrive. Each selected reading gets a
 * trace made of segments of time/value pairs, and X is the number of seconds since the model was
 * created. New results are appended, trimmed to a point cap and pushed into markers that lie
 * between the two newest points. The Y range and display unit are then recomputed through scaling
 * and unit-selection visitors, and the chart is notified through events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
  public sealed class TimeGraphModel : GraphModelMultipleReadings, IXYDataGraphModel, INotifyPropertyChanged
  {
    private readonly SensorModelData sensor;
    private readonly TimeGraphSettings settings;
    /// <summary>
    /// Origin of the X axis: every X value is the number of seconds elapsed since this local time,
    /// taken when the model was constructed.
    /// </summary>
    private readonly DateTime startTime = DateTime.Now;
    private readonly GraphMarkerHandler markers;

    /// <summary>
    /// Holds the traces, the axis ranges and the marker list that the chart reads through
    /// IXYDataGraphModel.XYData.
    /// </summary>
    private readonly TimeData timeData;

    private TimeGraphModel(SensorModelData sensor, TimeGraphSettings settings)
    {
      this.sensor = sensor;
      this.settings = settings;
      // timeData is assigned before the marker handler is created because the handler's overrides
      // read parent.timeData for positions, values and labels.
      this.timeData = new TimeData(this);
      this.markers = new TimeMarkerHandler(this);

      this.markers.Init();

      // Toolbar actions in display order: readings, unit, scaling, add marker, toggle marker. The
      // list is built once and never changes afterwards.
      this.GraphActions = new SelectReadingsActionClass(this).Yield<IUIAction<ISensorView>>()
        .Concat(new SelectUnitActionClass(this).Yield())
        .Concat(new SelectScalingActionClass(this).Yield())
        .Concat(this.markers.CreateAddMarkerAction().Yield())
        .Concat(this.markers.CreateToggleMarkerAction().Yield())
        .ToList().AsReadOnly();
    }

    public static async Task<GraphModelBase> Create(SensorModelData sensor, TimeGraphSettings settings, bool isExternalModification)
    {
      var result = new TimeGraphModel(sensor, settings);

      // Maps reading ID to numeric reading, so saved IDs can be resolved. ToDictionary throws if
      // two readings share an ID.
      var idToReadingMap = sensor.Readings.OfType<ReadingModel>().Select(reading => reading.Reading).OfType<Reading.DoubleReading>().ToDictionary(reading => reading.ID);

      // Saved IDs that no longer match a numeric reading are dropped, and the rest keep their
      // saved order. When the call comes from an external modification, no readings are applied
      // here.
      if (!isExternalModification) await result.SetReadings(settings.Readings.Select(readingID => idToReadingMap.TryGetValue(readingID, out var reading) ? reading : null).Where(reading => reading != null));

      return result;
    }

    #region Overrides
    protected override SensorModelData Sensor => this.sensor;

    public override string Name => this.settings.Name;

    protected override Calrira.SensorLibrary.UnitKind UnitKind => this.settings.UnitKind;

    protected override ReadingUnitSelection UnitSelection => this.settings.UnitSelection;

    public override IGraphSettings GraphSettings => this.settings;

    public event EventHandler TracesChanged;

    public event EventHandler DataUpdated;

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

    public override IEnumerable<IUIAction<ISensorView>> GraphActions { get; }
    #endregion

    #region Properties
    public System.Collections.ObjectModel.ObservableCollection<IListEntry<ISensorView>> MarkerDataEntries => this.markers.MarkerDataEntries;

    public bool ShowMarkerList => this.markers.ShowMarkerList;

    public Scaling Scaling => this.settings.Scale;

    IGraphXYData IXYDataGraphModel.XYData => this.timeData;
    #endregion

    protected override Task SaveReadings(IEnumerable<Reading.DoubleReading> readings)
    {
      // Only the reading IDs are persisted; Create resolves them back to readings against the
      // sensor.
      return this.settings.UpdateReadings(readings.Select(reading => reading.ID));
    }
    protected override Task SetUnitSelection(ReadingUnitSelection selection)
    {
      return this.settings.UpdateUnitSelection(selection);
    }

    protected override void GraphReadingsChanged()
    {
      // Traces are rebuilt first so that the marker handler and the TracesChanged listeners see
      // the new reading set.
      this.timeData.GraphReadingsChanged();
      this.markers.UpdateSelectedReadings(this.Readings);

      this.TracesChanged?.Invoke(this, new EventArgs());
    }
    public override void ReadingDataUpdated(IEnumerable<ReadingResult> readingResults)
    {
      // New points are appended before scaling so that the visitor's max/min scans include them.
      this.timeData.UpdateData(readingResults);

      var visitor = new MaxMinUnitScalingVisitor(this, readingResults.OfType<ReadingResult.DoubleResult>());
      this.Scaling.Visit(visitor);

      // For each trace, takes the X of its first point across all segments, using NaN for an empty
      // trace, then the smallest of these. For example, traces starting at 3.0 s and 5.5 s give
      // 3.0. If no trace has points, the result is NaN.
      this.timeData.MinValueX = this.timeData.Traces.Select(trace => trace.Segments.SelectMany(seg => Enumerable.Range(0, seg.Count), (seg, pointIndex) => seg.TimeValueAt(pointIndex)).DefaultIfEmpty(double.NaN).First()).Where(pointX => !double.IsNaN(pointX)).DefaultIfEmpty(double.NaN).Min();
      // Mirror of the line above: takes the last point of each trace, then the largest. For
      // example, traces ending at 40 s and 42.5 s give 42.5.
      this.timeData.MaxValueX = this.timeData.Traces.Select(trace => trace.Segments.SelectMany(seg => Enumerable.Range(0, seg.Count), (seg, pointIndex) => seg.TimeValueAt(pointIndex)).DefaultIfEmpty(double.NaN).Last()).Where(pointX => !double.IsNaN(pointX)).DefaultIfEmpty(double.NaN).Max();

      this.DataUpdated?.Invoke(this, new EventArgs());
    }

    public override TResult Visit<TResult>(IGraphModelVisitor<TResult> visitor)
    {
      return visitor.VisitXYDataGraph(this);
    }

    #region Actions
    /// <summary>
    /// Opens the scale editor prefilled from the current scaling and saves the user's choice back
    /// to the settings.
    /// </summary>
    private sealed class SelectScalingActionClass : IUIAction<ISensorView>, IScalingVisitor<ScaleEditorModelWithAutoScale>
    {
      private readonly TimeGraphModel parent;

      public SelectScalingActionClass(TimeGraphModel parent)
      {
        this.parent = parent;
      }

      public string Name => Properties.Resources.GraphScale;

      public string ShortName => Properties.Resources.GraphScaleShort;

      public async Task Run(ISensorView view)
      {
        // The visitor turns the current scaling into an editor model whose mode index and custom
        // fields match it.
        var editorModel = this.parent.Scaling.Visit(this);
        // Nothing is saved unless the dialog returns true and the editor reports valid input.
        if (await view.ShowScaleEditor(editorModel) && editorModel.IsValid)
        {
          Scaling newScaling;
          switch (editorModel.SelectedScaleModeIndex)
          {
            case ScaleEditorModelWithAutoScale.AutomaticScaleModeIndex:
              newScaling = new Scaling.Automatic();
              break;
            case ScaleEditorModelWithAutoScale.FullScaleModeIndex:
              newScaling = new Scaling.FullScale();
              break;
            case ScaleEditorModelWithAutoScale.CustomModeIndex:
              newScaling = new Scaling.Custom(editorModel.CustomValueMaxDecimal.Value, editorModel.CustomValueMinDecimal.Value, editorModel.SelectedCustomValueUnit);
              break;
            // An unknown mode index leaves the stored scaling unchanged.
            default:
              return;
          }

          await this.parent.settings.UpdateScale(newScaling);
        }
      }

      public ScaleEditorModelWithAutoScale VisitAutomatic(Scaling.Automatic scaling)
      {
        return new ScaleEditorModelWithAutoScale(ScaleEditorModelWithAutoScale.AutomaticScaleModeIndex, "", "", this.parent.UnitKind.Units, 0);
      }
      public ScaleEditorModelWithAutoScale VisitFullScale(Scaling.FullScale scaling)
      {
        return new ScaleEditorModelWithAutoScale(ScaleEditorModelWithAutoScale.FullScaleModeIndex, "", "", this.parent.UnitKind.Units, 0);
      }
      public ScaleEditorModelWithAutoScale VisitCustom(Scaling.Custom scaling)
      {
        // Preselects the custom scaling's unit by its position in the unit kind's unit list.
        return new ScaleEditorModelWithAutoScale(ScaleEditorModelWithAutoScale.CustomModeIndex, scaling.Max.ToString(), scaling.Min.ToString(), this.parent.UnitKind.Units, this.parent.UnitKind.Units.IndexOf(scaling.Unit));
      }
    }
    #endregion

    private sealed class TimeData : IGraphXYData
    {
      public List<IGraphXYMarker> Markers = new List<IGraphXYMarker>();

      private readonly TimeGraphModel parent;
      /// <summary>
      /// Traces in the same order as the parent's selected readings.
      /// </summary>
      private readonly List<TimeDataTrace> traces = new List<TimeDataTrace>();
      /// <summary>
      /// Lookup from reading ID to trace, used to route incoming results and to keep traces when
      /// the selection changes.
      /// </summary>
      private readonly Dictionary<ReadingID, TimeDataTrace> readingTraces = new Dictionary<ReadingID, TimeDataTrace>(ReadingIDComparer.Instance);

      public TimeData(TimeGraphModel parent)
      {
        this.parent = parent;
      }

      public double MaxValueX { get; set; }
      public double MinValueX { get; set; }
      public double MaxValueY => this.parent.MaxValue;
      public double MinValueY => this.parent.MinValue;
      IReadOnlyList<IGraphXYDataTrace> IGraphXYData.Traces => this.traces;
      public IReadOnlyList<TimeDataTrace> Traces => this.traces;
      IReadOnlyList<IGraphXYMarker> IGraphXYData.Markers => this.Markers;


      public string FormatYValueLabel(double value)
      {
        // Returns an empty label until a display unit has been chosen. MaxValueY is passed to the
        // formatter together with the value.
        return this.parent.CurrentUnit == null ? string.Empty : ReadingFormatter.Format(" ", this.parent.CurrentUnit, value, this.MaxValueY);
      }
      public string FormatXValueLabel(double value)
      {
        // X is seconds since startTime, so a value of 90 with a start of 10:00:00 gives 10:01:30,
        // in the current culture's long time pattern.
        var time = this.parent.startTime.Add(TimeSpan.FromSeconds(value));
        return time.ToString("T");
      }

      public void GraphReadingsChanged()
      {
        this.traces.Clear();
        // Readings that were already shown keep their existing trace and its points; newly
        // selected readings start with an empty trace. Traces of deselected readings are dropped.
        this.traces.AddRange(this.parent.Readings.Select(reading => this.readingTraces.TryGetValue(reading.ID, out var trace) ? trace : new TimeDataTrace(this.parent, reading)));

        // The lookup is rebuilt from the new list. Dictionary.Add throws if the selection holds
        // the same reading ID twice.
        this.readingTraces.Clear();
        foreach (var trace in this.traces)
          this.readingTraces.Add(trace.Reading.ID, trace);
      }
      public void UpdateData(IEnumerable<ReadingResult> results)
      {
        // Non-numeric results, and results for readings without a trace, are ignored.
        foreach (var result in results.OfType<ReadingResult.DoubleResult>())
        {
          if (this.readingTraces.TryGetValue(result.DoubleReading.ID, out var trace))
            trace.HandleReadingResult(result);
        }
      }
    }
    private sealed class TimeDataTrace : IGraphXYDataTrace
    {
      /// <summary>
      /// Upper bound for the point count of one trace, checked before each append. Starting from
      /// 2000 points, an append gives 2001, and the next call trims back to 2000 before appending
      /// again.
      /// </summary>
      private const int MaxDataPoints = 2000;

      private readonly TimeGraphModel parent;
      /// <summary>
      /// Segments are private to this trace and are created only in HandleReadingResult, when the
      /// list is empty.
      /// </summary>
      private List<TimeDataSegment> segments = new List<TimeDataSegment>();

      public TimeDataTrace(TimeGraphModel parent, Reading reading)
      {
        this.parent = parent;

        this.Reading = reading;
      }
      public string Name => this.Reading.Name;
      public Reading Reading { get; }

      IReadOnlyList<IGraphXYDataTraceSegment> IGraphXYDataTrace.Segments => this.segments;
      public IReadOnlyList<TimeDataSegment> Segments => this.segments;

      public void HandleReadingResult(ReadingResult.DoubleResult result)
      {
        while(true)
        {
          // try to not keep empty segments around
          if (this.segments.Count > 1 && this.segments[0].Count == 0)
          {
            // The first segment is dropped only while another one follows, so the last segment is
            // always kept to receive new points.
            this.segments.RemoveAt(0);
            continue;
          }

          // cap the overall number of data points
          var pointsSoFar = this.segments.Select(seg => seg.Count).Sum();
          if (pointsSoFar > MaxDataPoints)
          {
            // Trimming always takes the oldest point of the first segment, and the loop then
            // starts over.
            this.segments[0].RemoveOldest();
            continue;
          }

          break;
        }

        // The first result for a trace creates its first segment.
        if (this.segments.Count < 1)
          this.segments.Add(new TimeDataSegment(this.parent, this.Reading));

        var lastSegment = this.segments.Last();
        lastSegment.AddTimeValuePair(new TimeDataSegment.TimeValuePair(result.Timestamp, result.Value));

        // Any marker whose X lies between the two newest points gets the nearer point's Y, in the
        // reading's unit; on a tie the newer point wins.
        if (lastSegment.Count >= 2)
        {
          var p1 = lastSegment[lastSegment.Count - 2];
          var p2 = lastSegment[lastSegment.Count - 1];
          foreach (var marker in this.parent.markers.Markers)
          {
            if (p1.X <= marker.Value && p2.X >= marker.Value)
            {
              foreach (var readingEntry in marker.ReadingEntries)
              {
                if (Equals(readingEntry.Reading, result.Reading))
                {
                  // Distances are measured to the marker's X. For example, with points at X 10 and
                  // 12 and a marker at 11, the distances tie and the newer point's value is used.
                  if (Math.Abs(p1.X - marker.Value) < Math.Abs(p2.X - marker.Value))
                  {
                    readingEntry.Value = lastSegment.RawYValueAt(lastSegment.Count - 2);
                  }
                  else
                  {
                    readingEntry.Value = lastSegment.RawYValueAt(lastSegment.Count - 1);
                  }

                  // Each marker holds one entry per reading, so the search stops at the first
                  // match.
                  break;
                }
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Time-ordered run of raw time/value pairs. The indexer exposes them as chart points,
    /// converted to X seconds and Y in the display unit.
    /// </summary>
    private sealed class TimeDataSegment : IGraphXYDataTraceSegment, IReadOnlyList<GraphXYDataPoint>
    {
      public struct TimeValuePair
      {
        public TimeValuePair(DateTime time, double value)
        {
          this.Time = time;
          this.Value = value;
        }

        public DateTime Time { get; }
        public double Value { get; }
      }

      private readonly TimeGraphModel parent;
      private readonly Reading reading;
      /// <summary>
      /// Values are stored raw, in the reading's own unit, so a change of display unit needs no
      /// rewrite of stored data.
      /// </summary>
      private List<TimeValuePair> values = new List<TimeValuePair>();

      public TimeDataSegment(TimeGraphModel parent, Reading reading)
      {
        this.parent = parent;
        this.reading = reading;
      }

      IReadOnlyList<GraphXYDataPoint> IGraphXYDataTraceSegment.DataPoints => this;

      public void AddTimeValuePair(TimeValuePair pair)
      {
        this.values.Add(pair);
      }
      public void RemoveOldest()
      {
        if (this.values.Count > 0)
        {
          // X of the point being removed, read before removal and compared with each marker's
          // position.
          var xValueToBeRemoved = this[0].X;

          this.values.RemoveAt(0);

          foreach (var marker in this.parent.markers.Markers)
          {
            var markerX = marker.Value;
            if (xValueToBeRemoved > markerX)
            {
              foreach (var readingValue in marker.ReadingEntries)
              {
                if (Equals(readingValue.Reading, this.reading))
                {
                  readingValue.Value = double.NaN;
                  break;
                }
              }
            }
          }
        }
      }

      public GraphXYDataPoint this[int index]
      {
        get
        {
          var pair = this.values[index];
          // The Y conversion to the parent's current unit happens on every read, so points follow
          // unit changes without being stored again.
          return new GraphXYDataPoint(this.TimeToDouble(pair.Time), this.reading.Unit.ConvertTo(pair.Value, this.parent.CurrentUnit));
        }
      }

      private double TimeToDouble(DateTime time)
      {
        return (time - this.parent.startTime).TotalSeconds;
      }

      public double TimeValueAt(int index)
      {
        return TimeToDouble(this.values[index].Time);
      }
      /// <summary>
      /// Returns the value in the reading's own unit, without conversion. Marker values and scaling
      /// scans use this.
      /// </summary>
      public double RawYValueAt(int index)
      {
        return this.values[index].Value;
      }

      public int Count => this.values.Count;

      public IEnumerator<GraphXYDataPoint> GetEnumerator()
      {
        for (var i = 0; i < this.Count; ++i)
          yield return this[i];
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
        return this.GetEnumerator();
      }
    }
    /// <summary>
    /// Scaling visitor run after each data update. The only override here is for automatic scaling,
    /// which chooses the Y range and display unit from the data itself.
    /// </summary>
    private sealed class MaxMinUnitScalingVisitor : MaxMinUnitScalingVisitorBase
    {
      private readonly TimeGraphModel parent;
      public MaxMinUnitScalingVisitor(TimeGraphModel parent, IEnumerable<ReadingResult.DoubleResult> results)
        : base(results)
      {
        this.parent = parent;
      }

      protected override GraphModelMultipleReadings Parent => this.parent;

      public override object VisitAutomatic(Scaling.Automatic scaling)
      {
        var selectionVisitor = new AutoScaleUnitSelectionVisitor(this.parent, this.Results);
        // Automatic scaling also depends on the unit selection: automatic unit selection first
        // infers a unit, while a fixed unit is used as it is.
        return this.parent.UnitSelection.Visit(selectionVisitor);
      }

      private sealed class AutoScaleUnitSelectionVisitor : IReadingUnitSelectionVisitor<object>
      {
        private readonly TimeGraphModel parent;
        private readonly IEnumerable<ReadingResult.DoubleResult> results;
        public AutoScaleUnitSelectionVisitor(TimeGraphModel parent, IEnumerable<ReadingResult.DoubleResult> results)
        {
          this.parent = parent;
          this.results = results;
        }

        public object VisitAutomaticUnitSelection(ReadingUnitSelectionAutomatic selection)
        {
          // Largest point value across all traces, converted to the unit kind's default unit. This
          // is NaN when no trace has points. It feeds the unit inference.
          var maxValue = this.parent.timeData.Traces.SelectMany(trace => trace.Segments, (trace, seg) => new { trace, seg }).SelectMany(traceSegment => Enumerable.Range(0, traceSegment.seg.Count), (traceSegment, pointIndex) => traceSegment.trace.Reading.Unit.ConvertTo(traceSegment.seg.RawYValueAt(pointIndex), this.parent.UnitKind.DefaultUnit)).DefaultIfEmpty(double.NaN).Max();
          // When a display unit is already set, it is passed to InferUnit as well.
          var unit = this.parent.CurrentUnit == null
            ? this.parent.UnitKind.InferUnit(maxValue, this.parent.UnitKind.DefaultUnit)
            : this.parent.UnitKind.InferUnit(maxValue, this.parent.UnitKind.DefaultUnit, this.parent.CurrentUnit);
          // Both unit paths end in VisitSelectedUnit, which sets MaxValue, MinValue and
          // CurrentUnit.
          return this.VisitSelectedUnit(new ReadingUnitSelectedUnit(unit));
        }
        public object VisitSelectedUnit(ReadingUnitSelectedUnit selection)
        {
          var unit = selection.Unit;

          // Max and min over every stored point of every trace, converted to the chosen unit.
          var maxMin = this.parent.timeData.Traces.SelectMany(trace => trace.Segments, (trace, seg) => new { trace, seg }).SelectMany(traceSegment => Enumerable.Range(0, traceSegment.seg.Count), (traceSegment, pointIndex) => traceSegment.trace.Reading.Unit.ConvertTo(traceSegment.seg.RawYValueAt(pointIndex), unit)).DefaultIfEmpty(double.NaN).MaxMin();
          var max = maxMin.Item1;
          var min = maxMin.Item2;

          // Largest MaxValue reported in this batch of results, counting only readings that are
          // currently shown, converted to the chosen unit.
          var resultsMax = this.results.Where(res => this.parent.Readings.Contains(res.Reading)).Select(res => res.Reading.Unit.ConvertTo(res.MaxValue, unit)).DefaultIfEmpty(double.NaN).Max();

          var resultsMin = unit.InferMinimumFromMaximum(resultsMax);
          if (resultsMax < resultsMin)
          {
            // make sure max >= min
            var tmp = resultsMax;
            resultsMax = resultsMin;
            resultsMin = tmp;
          }

          var range = max - min;
          // Pads by 5% of the data range. When all points are equal, it pads by 5% of the results'
          // range instead. For example, data 0..10 gives padding 0.5, while flat data at 10 with
          // results 0..20 gives padding 1.
          var padding = range == 0 ? (resultsMax - resultsMin) * 0.05 : range * 0.05;
          var autoMax = max + padding;
          var autoMin = min - padding;

          // Padding is capped by the results' maximum but never cuts into the data. For example,
          // with max 10, autoMax 10.5 and resultsMax 10.2, the result is 10.2; with resultsMax 20,
          // it is 10.5.
          this.parent.MaxValue = Math.Max(max, Math.Min(autoMax, resultsMax));
          // Same rule at the bottom. For example, min 10, autoMin 9 and resultsMin 0 give 9.
          this.parent.MinValue = Math.Min(min, Math.Max(autoMin, resultsMin));
          // The unit is set after the range, and the range is already expressed in this unit.
          this.parent.CurrentUnit = unit;

          return null;
        }
      }
    }

    #region Markers
    private sealed class TimeMarkerHandler : GraphMarkerHandler
    {
      private readonly TimeGraphModel parent;
      public TimeMarkerHandler(TimeGraphModel parent)
      {
        this.parent = parent;
      }

      /// <summary>
      /// New markers are placed midway along the current X range. For example, a range of 10 s to
      /// 50 s gives 30 s.
      /// </summary>
      protected override double NewMarkerPosition => (this.parent.timeData.MinValueX + this.parent.timeData.MaxValueX) / 2;

      protected override IGraphSettingsWithMarkers Settings => null;

      protected override void ShowMarkerListChanged()
      {
        // Raises the property change on the model itself, so UI bound to ShowMarkerList refreshes.
        this.parent.PropertyChanged?.Invoke(this.parent, new PropertyChangedEventArgs(nameof(this.parent.ShowMarkerList)));
      }
      protected override void UpdateMarkerList()
      {
        this.parent.timeData.Markers.Clear();
        // Copies the handler's markers into the list that the chart reads through
        // IGraphXYData.Markers.
        this.parent.timeData.Markers.AddRange(this.Markers);
      }
      /// <summary>
      /// Returns the Y, in the reading's unit, of the point closest in X to xValue in the first
      /// segment spanning it, or NaN if the reading has no trace or no segment covers xValue.
      /// </summary>
      protected override double GetYValueForReadingXValue(Reading reading, double xValue)
      {
        // find the trace
        foreach (var trace in this.parent.timeData.Traces)
        {
          // Traces are matched by reading equality, not by ID.
          if (Equals(trace.Reading, reading))
          {
            // find the segment
            foreach (var seg in trace.Segments)
            {
              // Skips empty segments and segments whose X span does not include xValue.
              if (seg.Count == 0 || seg[0].X > xValue || seg[seg.Count - 1].X < xValue)
                continue;

              // use binary search to find closest point
              var low = 0;
              var high = seg.Count - 1;
              while (low < high)
              {
                var mid = (low + high) / 2;

                var point = seg[mid];
                if (point.X == xValue)
                  return seg.RawYValueAt(mid); // exact match

                if (point.X > xValue)
                  high = mid - 1;
                else
                  low = mid + 1;
              }

              // the closest point is at 'low' or right next to it
              var best = low;
              if (low > 0 && Math.Abs(seg[low - 1].X - xValue) < Math.Abs(seg[best].X - xValue))
                best = low - 1;
              if (low < seg.Count - 1 && Math.Abs(seg[low + 1].X - xValue) < Math.Abs(seg[best].X - xValue))
                best = low + 1;
              return seg.RawYValueAt(best);
            }

            return double.NaN;
          }
        }

        return double.NaN;
      }
      protected override string FormatXValueLabel(double value)
      {
        return this.parent.timeData.FormatXValueLabel(value);
      }
      protected override string FormatYValueLabel(double value, NumUnit unit)
      {
        // The value arrives in the given unit and is converted to the display unit, so marker
        // labels match the Y axis.
        var newValue = unit.ConvertTo(value, this.parent.CurrentUnit);
        return this.parent.timeData.FormatYValueLabel(newValue);
      }
    }

    /// <summary>
    /// Hands the current marker state to the marker handler's UpdateMarkerSettings and returns its
    /// task.
    /// </summary>
    public Task CommitMarkerChanges()
    {
      return this.markers.UpdateMarkerSettings();
    }
    #endregion
  }
}
