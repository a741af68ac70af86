using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace BrilaNo.UIModel
{
    public interface IGraphModel
    {
        string Name { get; }

        IEnumerable<IUIAction<ISensorView>> GraphActions { get; }

        TResult Visit<TResult>(IGraphModelVisitor<TResult> visitor);
    }

    public interface IGraphModelVisitor<out TResult>
    {
        TResult VisitBarGraph(IBarGraphModel graph);

        TResult VisitXYDataGraph(IXYDataGraphModel graph);
    }

    /// <summary>
    /// BarsUpdated means the bars themselves changed; BarDataUpdated only their values.
    /// </summary>
    public interface IBarGraphModel : IGraphModel
    {
        event EventHandler BarsUpdated;

        event EventHandler BarDataUpdated;

        IBarData BarData { get; }
    }

    public interface IBarData
    {
        IReadOnlyList<IBarGroupData> Groups { get; }

        double MaxValue { get; }

        double MinValue { get; }

        string FormatValueLabel(double value);
    }

    public interface IBarGroupData
    {
        string GroupName { get; }

        IReadOnlyList<IBarReadingData> Readings { get; }
    }

    public interface IBarReadingData
    {
        /// <summary>
        /// The same reading has an equal identifier in every group, so views give it one colour.
        /// </summary>
        IBarReadingEntryID Identifier { get; }

        double Value { get; }
    }

    public interface IBarReadingEntryID
    {
        string Name { get; }
    }

    /// <summary>
    /// A graph of traces over an x axis, with markers. TracesChanged means the traces were
    /// replaced, DataUpdated only their points.
    /// </summary>
    public interface IXYDataGraphModel : IGraphModel, INotifyPropertyChanged
    {
        IGraphXYData XYData { get; }

        event EventHandler TracesChanged;

        event EventHandler DataUpdated;

        event EventHandler MarkersUpdated;

        event EventHandler MarkerValuesUpdated;

        ObservableCollection<IListEntry<ISensorView>> MarkerDataEntries { get; }

        bool ShowMarkerList { get; }

        /// <summary>
        /// Saves the marker values after the view has moved them.
        /// </summary>
        Task CommitMarkerChanges();
    }

    public interface IGraphXYData
    {
        double MinValueX { get; }

        double MaxValueX { get; }

        double MinValueY { get; }

        double MaxValueY { get; }

        IReadOnlyList<IGraphXYDataTrace> Traces { get; }

        IReadOnlyList<IGraphXYMarker> Markers { get; }

        string FormatXValueLabel(double value);

        string FormatYValueLabel(double value);
    }

    public interface IGraphXYDataTrace
    {
        string Name { get; }

        IReadOnlyList<IGraphXYDataTraceSegment> Segments { get; }
    }

    public interface IGraphXYDataTraceSegment
    {
        IReadOnlyList<GraphXYDataPoint> DataPoints { get; }
    }

    /// <summary>
    /// The view writes Value while the user drags the marker.
    /// </summary>
    public interface IGraphXYMarker
    {
        double Value { get; set; }
    }

    public struct GraphXYDataPoint
    {
        public GraphXYDataPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }
}
