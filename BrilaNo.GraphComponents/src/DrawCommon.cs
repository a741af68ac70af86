using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace BrilaNo.GraphComponents
{
    /// <summary>
    /// Draws the parts every graph shares: title, legend and axes. Each method draws into the box
    /// it is given, in canvas pixels.
    /// </summary>
    public static class DrawCommon
    {
        private static SKPaint CreatePaint(SKColor color, double textSize, double strokeWidth = 1)
        {
            return new SKPaint
            {
                IsAntialias = true,
                Color = color,
                TextSize = (float)textSize,
                StrokeWidth = (float)strokeWidth
            };
        }

        // The baseline that centres a line of text vertically on centerY.
        private static float CenteredBaseline(SKPaint paint, double centerY)
        {
            var metrics = paint.FontMetrics;
            return (float)(centerY - (metrics.Ascent + metrics.Descent) / 2);
        }

        /// <summary>
        /// Draws the title centred between left and right from top down. titleCenter is the Y just
        /// under it, or top when there is no title.
        /// </summary>
        public static void DrawTitle(SKCanvas canvas, ITitleData data, double left, double right, double top, double bottom, out double titleCenter)
        {
            titleCenter = top;
            if (string.IsNullOrEmpty(data.Title))
                return;

            using (var paint = CreatePaint(data.TitleColor, data.TitleSize))
            {
                var metrics = paint.FontMetrics;
                float baseline = (float)(top - metrics.Ascent);
                canvas.DrawText(data.Title, (float)((left + right - paint.MeasureText(data.Title)) / 2), baseline, paint);
                titleCenter = baseline + metrics.Descent;
            }
        }

        /// <summary>
        /// Draws the legend entries (a coloured square and the name) in centred rows that wrap
        /// at the width, stacked up from bottom but not above top. legendBottom is the Y of the
        /// legend's upper edge, the bottom of the space left above it; bottom when it is empty.
        /// </summary>
        public static void DrawLegend(SKCanvas canvas, ILegendData data, double left, double right, double top, out double legendBottom, double bottom)
        {
            var padding = data.LegendPadding;
            double square = data.LegendTextSize;
            double rowHeight = padding.Top + square + padding.Bottom;

            using (var paint = CreatePaint(SKColors.Black, data.LegendTextSize))
            {
                // Rows of (legend, entry width); an entry wider than the box gets a row alone.
                var rows = new List<List<(Legend legend, double width)>>();
                double rowWidth = 0;
                foreach (var legend in data.Legends)
                {
                    double width = padding.Left + square + data.LegendSquareTextSpacing + paint.MeasureText(legend.Name ?? "") + padding.Right;
                    if (rows.Count == 0 || rowWidth + width > right - left)
                    {
                        rows.Add(new List<(Legend, double)>());
                        rowWidth = 0;
                    }
                    rows[rows.Count - 1].Add((legend, width));
                    rowWidth += width;
                }

                legendBottom = Math.Max(top, bottom - rows.Count * rowHeight);
                double y = legendBottom;
                foreach (var row in rows)
                {
                    double x = (left + right - row.Sum(entry => entry.width)) / 2;
                    foreach (var (legend, width) in row)
                    {
                        paint.Color = legend.Color;
                        var squareRect = SKRect.Create((float)(x + padding.Left), (float)(y + padding.Top), (float)square, (float)square);
                        canvas.DrawRect(squareRect, paint);
                        canvas.DrawText(legend.Name ?? "", squareRect.Right + (float)data.LegendSquareTextSpacing, CenteredBaseline(paint, squareRect.MidY), paint);
                        x += width;
                    }
                    y += rowHeight;
                }
            }
        }

        /// <summary>
        /// Draws the Y axis line along right, from top to bottom, with ticks and labels to its
        /// left at the values the label provider picks.
        /// </summary>
        public static void DrawYAxis(SKCanvas canvas, IYAxisData data, double left, double right, double top, double bottom)
        {
            double height = bottom - top;
            using (var linePaint = CreatePaint(data.YAxisColor, 0, data.YAxisTickThickness))
            using (var textPaint = CreatePaint(data.YAxisLabelColor, data.YAxisLabelSize))
            {
                canvas.DrawLine((float)right, (float)top, (float)right, (float)bottom, linePaint);
                foreach (double value in data.YAxisLabelProvider.GetLabels(data.YAxisRange, height))
                {
                    float y = (float)(top + GraphPointHelpers.PointYValue(value, data.YAxisRange, height));
                    canvas.DrawLine((float)(right - data.YAxisTickLength), y, (float)right, y, linePaint);

                    string label = data.YAxisLabelFormatter.FormatDouble(value);
                    float x = (float)(right - data.YAxisTickLength - data.YAxisTickPadding - textPaint.MeasureText(label));
                    canvas.DrawText(label, x, CenteredBaseline(textPaint, y), textPaint);
                }
            }
        }

        /// <summary>
        /// Draws the X axis line along top, from left to right, with ticks and labels below it at
        /// the values the label provider picks.
        /// </summary>
        public static void DrawXAxis(SKCanvas canvas, IXAxisData data, double left, double right, double top, double bottom)
        {
            double width = right - left;
            using (var linePaint = CreatePaint(data.XAxisColor, 0, data.XAxisTickThickness))
            using (var textPaint = CreatePaint(data.XAxisLabelColor, data.XAxisLabelSize))
            {
                canvas.DrawLine((float)left, (float)top, (float)right, (float)top, linePaint);
                float baseline = (float)(top + data.XAxisTickLength + data.XAxisTickPadding - textPaint.FontMetrics.Ascent);
                foreach (double value in data.XAxisLabelProvider.GetLabels(data.XAxisRange, width))
                {
                    float x = (float)(left + GraphPointHelpers.PointXValue(value, data.XAxisRange, width));
                    canvas.DrawLine(x, (float)top, x, (float)(top + data.XAxisTickLength), linePaint);

                    string label = data.XAxisLabelFormatter.FormatDouble(value);
                    canvas.DrawText(label, x - textPaint.MeasureText(label) / 2, baseline, textPaint);
                }
            }
        }
    }
}
