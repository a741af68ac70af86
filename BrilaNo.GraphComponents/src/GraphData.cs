/*
 * Declares the read-only views that the DrawCommon methods take in place of a whole graph.
 * BarGraphComponent implements these views, and its explicit XAxisRange, label provider and
 * formatter make the X axis label each bar group with its title.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace BrilaNo.GraphComponents
{
    // What DrawCommon reads from a graph to draw its title, legend and axes.

    public interface ITitleData
    {
        string Title { get; }
        double TitleSize { get; }
        SKColor TitleColor { get; }
    }

    public interface ILegendData
    {
        List<Legend> Legends { get; }
        double LegendTextSize { get; }
        Padding LegendPadding { get; }
        double LegendSquareTextSpacing { get; }
    }

    public interface IYAxisData
    {
        /// <summary>
        /// End maps to the top edge and Start to the bottom edge, and Start may be the larger
        /// value. Each position is divided by End minus Start, so the two must differ.
        /// </summary>
        AxisRange YAxisRange { get; }
        IYAxisLabelProvider YAxisLabelProvider { get; }
        ILabelFormatter YAxisLabelFormatter { get; }
        SKColor YAxisColor { get; }
        SKColor YAxisLabelColor { get; }
        double YAxisLabelSize { get; }
        /// <summary>
        /// Each label's right edge sits left of the axis line by this length plus YAxisTickPadding.
        /// </summary>
        double YAxisTickLength { get; }
        double YAxisTickThickness { get; }
        double YAxisTickPadding { get; }
    }

    public interface IXAxisData
    {
        AxisRange XAxisRange { get; }
        IXAxisLabelProvider XAxisLabelProvider { get; }
        ILabelFormatter XAxisLabelFormatter { get; }
        SKColor XAxisColor { get; }
        SKColor XAxisLabelColor { get; }
        double XAxisLabelSize { get; }
        /// <summary>
        /// The label baseline sits below the axis line by this length, then XAxisTickPadding, then
        /// the font ascent.
        /// </summary>
        double XAxisTickLength { get; }
        double XAxisTickThickness { get; }
        double XAxisTickPadding { get; }
    }
}
