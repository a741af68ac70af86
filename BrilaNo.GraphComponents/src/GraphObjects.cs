/*
 * Holds the small value types the graphs share, plus a visitor pair for objects a touch can pick.
 * A caller passes an IGraphObjectVisitor to Visit and gets back whatever the method for that
 * object's kind returns, as Marker does through VisitMarker.
 */
using System;
using SkiaSharp;

namespace BrilaNo.GraphComponents
{
    /// <summary>
    /// Something on a graph that a touch can pick.
    /// </summary>
    public interface IGraphObject
    {
        TResult Visit<TResult>(IGraphObjectVisitor<TResult> visitor);
    }

    public interface IGraphObjectVisitor<TResult>
    {
        TResult VisitMarker(Marker marker);
        TResult VisitDataSegment(XYGraphComponent.DataSegment segment);
    }

    /// <summary>
    /// A vertical line at an X value, with a labelled indicator at the graph top.
    /// </summary>
    public class Marker : IGraphObject
    {
        /// <summary>
        /// An X-axis value, not a pixel position.
        /// </summary>
        public double Value { get; set; }
        public string Label { get; set; }
        public SKColor Color { get; set; }
        public SKColor LabelColor { get; set; }

        public TResult Visit<TResult>(IGraphObjectVisitor<TResult> visitor)
        {
            return visitor.VisitMarker(this);
        }
    }

    public class MarkerMovedEventArgs : EventArgs
    {
        public MarkerMovedEventArgs(Marker marker)
        {
            Marker = marker;
        }

        public Marker Marker { get; }
    }

    public class Legend
    {
        public string Name { get; set; }
        public SKColor Color { get; set; }
    }

    /// <summary>
    /// Start need not be less than End. GraphPointHelpers puts Start at the left edge for X and End
    /// at the top edge for Y.
    /// </summary>
    public class AxisRange
    {
        public double Start { get; set; }
        public double End { get; set; }
    }

    /// <summary>
    /// Canvas pixels. Draw subtracts Right and Bottom from the canvas width and height to find the
    /// far edges.
    /// </summary>
    public class Padding
    {
        public double Left { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
    }

    public interface ILabelFormatter
    {
        string FormatDouble(double value);
    }
}
