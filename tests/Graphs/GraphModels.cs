using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.UIModel;

namespace BrilaNo.Tests.Graphs
{
    /// <summary>An XY graph model holding its traces and markers as plain lists.</summary>
    internal sealed class XYModel : IXYDataGraphModel, IGraphXYData
    {
        public double MinValueX { get; set; }
        public double MaxValueX { get; set; } = 10;
        public double MinValueY { get; set; }
        public double MaxValueY { get; set; } = 10;
        public List<Trace> TraceList { get; } = new List<Trace>();
        public List<Marker> MarkerList { get; } = new List<Marker>();
        public int Commits { get; private set; }

        public IGraphXYData XYData => this;
        public IReadOnlyList<IGraphXYDataTrace> Traces => TraceList;
        public IReadOnlyList<IGraphXYMarker> Markers => MarkerList;
        public string Name => "Time";
        public IEnumerable<IUIAction<ISensorView>> GraphActions => new IUIAction<ISensorView>[0];
        public ObservableCollection<IListEntry<ISensorView>> MarkerDataEntries { get; } = new ObservableCollection<IListEntry<ISensorView>>();
        public bool ShowMarkerList => false;

        public event EventHandler TracesChanged;
        public event EventHandler DataUpdated;
        public event EventHandler MarkersUpdated;
        public event EventHandler MarkerValuesUpdated;
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaiseDataUpdated() => DataUpdated?.Invoke(this, EventArgs.Empty);
        public string FormatXValueLabel(double value) => value.ToString("0.##");
        public string FormatYValueLabel(double value) => value.ToString("0.##");
        public TResult Visit<TResult>(IGraphModelVisitor<TResult> visitor) => visitor.VisitXYDataGraph(this);

        public Task CommitMarkerChanges()
        {
            Commits++;
            return Task.CompletedTask;
        }

        public sealed class Trace : IGraphXYDataTrace
        {
            public string Name { get; set; }
            public List<IGraphXYDataTraceSegment> SegmentList { get; } = new List<IGraphXYDataTraceSegment>();
            public IReadOnlyList<IGraphXYDataTraceSegment> Segments => SegmentList;

            public Trace Add(params double[] xy)
            {
                SegmentList.Add(new Segment { DataPoints = Enumerable.Range(0, xy.Length / 2).Select(i => new GraphXYDataPoint(xy[2 * i], xy[2 * i + 1])).ToList() });
                return this;
            }
        }

        private sealed class Segment : IGraphXYDataTraceSegment
        {
            public IReadOnlyList<GraphXYDataPoint> DataPoints { get; set; }
        }

        public sealed class Marker : IGraphXYMarker
        {
            public double Value { get; set; }
        }
    }

    /// <summary>A bar graph model of named groups with one reading each.</summary>
    internal sealed class BarModel : IBarGraphModel, IBarData
    {
        private readonly Entry id = new Entry { Name = "Power" };
        private readonly List<Group> groups = new List<Group>();

        public IBarData BarData => this;
        public IReadOnlyList<IBarGroupData> Groups => groups;
        public double MinValue => 0;
        public double MaxValue => 10;
        public string Name => "Bars";
        public IEnumerable<IUIAction<ISensorView>> GraphActions => new IUIAction<ISensorView>[0];

        public event EventHandler BarsUpdated;
        public event EventHandler BarDataUpdated;

        public void AddGroup(string name, double value) =>
            groups.Add(new Group { GroupName = name, Readings = new[] { new Reading { Identifier = id, Value = value } } });

        public void SetValue(int group, double value)
        {
            ((Reading)groups[group].Readings[0]).Value = value;
            BarDataUpdated?.Invoke(this, EventArgs.Empty);
        }

        public string FormatValueLabel(double value) => value.ToString("0.##");
        public TResult Visit<TResult>(IGraphModelVisitor<TResult> visitor) => visitor.VisitBarGraph(this);

        private sealed class Group : IBarGroupData
        {
            public string GroupName { get; set; }
            public IReadOnlyList<IBarReadingData> Readings { get; set; }
        }

        private sealed class Reading : IBarReadingData
        {
            public IBarReadingEntryID Identifier { get; set; }
            public double Value { get; set; }
        }

        private sealed class Entry : IBarReadingEntryID
        {
            public string Name { get; set; }
        }
    }
}
