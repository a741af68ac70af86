using System;
using System.Collections.Generic;
using SkiaSharp;

namespace BrilaNo.GraphComponents
{
    /// <summary>
    /// Groups of bars side by side, each group titled below the graph, with a legend, a Y axis
    /// and a title. Bars rise from zero, or from the range edge nearest zero when zero is outside
    /// the Y range.
    /// </summary>
    public class BarGraphComponent : IGraphComponent, ITitleData, ILegendData, IYAxisData, IXAxisData, IXAxisLabelProvider, ILabelFormatter
    {
        public class Bar
        {
            public SKColor BarColor { get; set; }
            public double Value { get; set; }
        }

        public class BarGroup
        {
            public string Title { get; set; }
            public List<Bar> Bars { get; } = new List<Bar>();
        }

        public List<BarGroup> BarGroups { get; } = new List<BarGroup>();
        public List<Legend> Legends { get; } = new List<Legend>();

        /// <summary>
        /// The share of each group's slot that its bars fill; the rest is the gap between groups.
        /// </summary>
        public float BarGroupUsedArea { get; set; } = 1;

        public void Draw(SKCanvas canvas, int width, int height)
        {
            canvas.Clear(BackgroundColor);

            // The same layout as XYGraphComponent: title, graph with the group titles under it,
            // then the legend at the bottom.
            double titleCenter;
            DrawCommon.DrawTitle(canvas, this, Padding.Left, width - Padding.Right, Padding.Top, height - Padding.Bottom, out titleCenter);

            double legendBottom;
            DrawCommon.DrawLegend(canvas, this, Padding.Left, width - Padding.Right, titleCenter + TitlePadding + LegendGroupPadding, out legendBottom, height - Padding.Bottom);

            double labelsBottom = legendBottom - LegendGroupPadding;
            var graphRect = new SKRect(
                (float)(YAxisWidth + Padding.Left), (float)(titleCenter + TitlePadding),
                width - (float)Padding.Right, (float)(labelsBottom - XAxisHeight));
            if (graphRect.Left > graphRect.Right || graphRect.Top > graphRect.Bottom)
                return;

            DrawCommon.DrawYAxis(canvas, this, Padding.Left, graphRect.Left, graphRect.Top, graphRect.Bottom);
            DrawCommon.DrawXAxis(canvas, this, graphRect.Left, graphRect.Right, graphRect.Bottom, labelsBottom);

            canvas.ClipRect(graphRect);
            using (var paint = new SKPaint())
            {
                paint.IsAntialias = true;
                paint.Color = GraphBackgroundColor;
                canvas.DrawRect(graphRect, paint);

                double graphHeight = graphRect.Height;
                double minY = Math.Min(YAxisRange.Start, YAxisRange.End);
                double maxY = Math.Max(YAxisRange.Start, YAxisRange.End);
                float baseY = (float)(graphRect.Top + GraphPointHelpers.PointYValue(Math.Min(Math.Max(0, minY), maxY), YAxisRange, graphHeight));

                double slotWidth = graphRect.Width / (double)BarGroups.Count;
                for (int i = 0; i < BarGroups.Count; i++)
                {
                    var bars = BarGroups[i].Bars;
                    double barWidth = slotWidth * BarGroupUsedArea / bars.Count;
                    double x = graphRect.Left + slotWidth * (i + (1 - BarGroupUsedArea) / 2);
                    foreach (var bar in bars)
                    {
                        float valueY = (float)(graphRect.Top + GraphPointHelpers.PointYValue(bar.Value, YAxisRange, graphHeight));
                        paint.Color = bar.BarColor;
                        canvas.DrawRect(new SKRect((float)x, Math.Min(valueY, baseY), (float)(x + barWidth), Math.Max(valueY, baseY)), paint);
                        x += barWidth;
                    }
                }
            }
        }

        // Bars take no touch input.
        public void OnTouchEvent(TouchEvent touchEvent)
        {
        }

        // Signal that component needs to be redrawn
        public void Invalidate()
        {
            Invalidated?.Invoke(this, new EventArgs());
        }

        public event EventHandler Invalidated;

        // The X axis runs over the group slots, 0 to the group count; each group is labelled with
        // its title at its slot's centre.
        AxisRange IXAxisData.XAxisRange => new AxisRange { Start = 0, End = BarGroups.Count };
        IXAxisLabelProvider IXAxisData.XAxisLabelProvider => this;
        ILabelFormatter IXAxisData.XAxisLabelFormatter => this;

        IEnumerable<double> IXAxisLabelProvider.GetLabels(AxisRange range, double width)
        {
            for (int i = 0; i < BarGroups.Count; i++)
                yield return i + 0.5;
        }

        string ILabelFormatter.FormatDouble(double value) => BarGroups[(int)value].Title;

        // ---- Axis configuration ----

        public AxisRange YAxisRange { get; set; }
        public IYAxisLabelProvider YAxisLabelProvider { get; set; }
        public ILabelFormatter YAxisLabelFormatter { get; set; }
        public SKColor YAxisColor { get; set; }
        public SKColor YAxisLabelColor { get; set; }
        public double YAxisLabelSize { get; set; }
        public double YAxisWidth { get; set; }
        public double YAxisTickLength { get; set; }
        public double YAxisTickThickness { get; set; }
        public double YAxisTickPadding { get; set; }

        public SKColor XAxisColor { get; set; }
        public SKColor XAxisLabelColor { get; set; }
        public double XAxisLabelSize { get; set; }
        public double XAxisHeight { get; set; }
        public double XAxisTickLength { get; set; }
        public double XAxisTickThickness { get; set; }
        public double XAxisTickPadding { get; set; }

        // ---- UI Configuration ----

        // Legend
        public double LegendTextSize { get; set; }
        public Padding LegendPadding { get; set; }
        public double LegendGroupPadding { get; set; }
        public double LegendSquareTextSpacing { get; set; }

        // Title
        public string Title { get; set; }
        public double TitleSize { get; set; }
        public double TitlePadding { get; set; }
        public SKColor TitleColor { get; set; }
        public SKColor BackgroundColor { get; set; }
        public SKColor GraphBackgroundColor { get; set; }
        public Padding Padding { get; set; }
    }
}
