using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.UIModel;

namespace BrilaNo.Tests.Graphs
{
    /// <summary>An XY graph model whose trace segments a test sets at will, from 0 to 10 on both axes.</summary>
    internal sealed class XYModel : IXYDataGraphModel, IGraphXYData, IGraphXYDataTrace
    {
        /// <summary>
        /// Segments returns this same list, so a change shows at once to anyone reading it, but
        /// only RaiseDataUpdated tells listeners to read again.
        /// </summary>
        public List<IGraphXYDataTraceSegment> SegmentList { get; } = new List<IGraphXYDataTraceSegment>();

        public double MinValueX => 0;
        public double MaxValueX => 10;
        public double MinValueY => 0;
        public double MaxValueY => 10;
        public IGraphXYData XYData => this;
        public IReadOnlyList<IGraphXYDataTrace> Traces => new IGraphXYDataTrace[] { this };
        public IReadOnlyList<IGraphXYDataTraceSegment> Segments => SegmentList;
        public IReadOnlyList<IGraphXYMarker> Markers => new IGraphXYMarker[0];
        public string Name => "XY";
        public IEnumerable<IUIAction<ISensorView>> GraphActions => new IUIAction<ISensorView>[0];
        public ObservableCollection<IListEntry<ISensorView>> MarkerDataEntries => null;
        public bool ShowMarkerList => false;

        public event EventHandler TracesChanged;
        public event EventHandler DataUpdated;
        public event EventHandler MarkersUpdated;
        public event EventHandler MarkerValuesUpdated;
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaiseDataUpdated() => DataUpdated?.Invoke(this, EventArgs.Empty);
        public string FormatXValueLabel(double value) => value.ToString();
        public string FormatYValueLabel(double value) => value.ToString();
        public TResult Visit<TResult>(IGraphModelVisitor<TResult> visitor) => visitor.VisitXYDataGraph(this);
        public Task CommitMarkerChanges() => Task.CompletedTask;

        public XYModel Add(params double[] xy)
        {
            // Values are taken as x,y pairs, so Add(0, 2, 10, 8) gives the points (0, 2) and (10,
            // 8). An odd last value is dropped by the integer division.
            SegmentList.Add(new Segment { DataPoints = Enumerable.Range(0, xy.Length / 2).Select(i => new GraphXYDataPoint(xy[2 * i], xy[2 * i + 1])).ToList() });
            return this;
        }

        private sealed class Segment : IGraphXYDataTraceSegment
        {
            public IReadOnlyList<GraphXYDataPoint> DataPoints { get; set; }
        }
    }
}
