using System;
using System.Linq;
using BrilaNo.GraphComponents;
using SkiaSharp;
using Xunit;
using static BrilaNo.Tests.Graphs.GraphCanvas;

namespace BrilaNo.Tests.Graphs
{
    public class GraphComponentTests
    {
        // Styled as XYGraphUpdater styles it, at scale 1 and text size 12.
        private static XYGraphComponent NewXYGraph()
        {
            var graph = new XYGraphComponent
            {
                Title = "Power", TitleSize = 16, TitlePadding = 5, TitleColor = SKColors.Gray,
                BackgroundColor = SKColors.White, GraphBackgroundColor = SKColors.Black,
                Padding = new Padding { Top = 5, Bottom = 5, Left = 5, Right = 5 },
                YAxisLabelProvider = new AutoLabelsYAxis(12), YAxisLabelFormatter = new Formatter(),
                YAxisColor = SKColors.Gray, YAxisLabelColor = SKColors.Gray, YAxisLabelSize = 12,
                YAxisWidth = 60, YAxisTickLength = 3, YAxisTickThickness = 1, YAxisTickPadding = 3,
                XAxisLabelProvider = new AutoLabelsXAxis(120), XAxisLabelFormatter = new Formatter(),
                XAxisColor = SKColors.Gray, XAxisLabelColor = SKColors.Gray, XAxisLabelSize = 12,
                XAxisHeight = 30, XAxisTickLength = 3, XAxisTickThickness = 1, XAxisTickPadding = 3,
                MarkerIndicatorWidth = 20, MarkerLabelSize = 12, LegendTextSize = 12,
                LegendPadding = new Padding { Top = 2, Bottom = 2, Left = 2, Right = 2 },
                LegendGroupPadding = 5, LegendSquareTextSpacing = 2,
                XAxisRange = new AxisRange { Start = 0, End = 10 },
                YAxisRange = new AxisRange { Start = 0, End = 10 }
            };
            graph.Legends.Add(new Legend { Name = "Channel A", Color = SKColors.Red });
            return graph;
        }

        [Fact]
        public void TraceIsDrawnWhereItsValuesLie()
        {
            var graph = NewXYGraph();
            var series = new XYGraphComponent.DataSeries { Color = SKColors.Red };
            var segment = new XYGraphComponent.DataSegment();
            segment.Points.Add(new XYGraphComponent.DataPoint(0, 2));
            segment.Points.Add(new XYGraphComponent.DataPoint(10, 8));
            series.Segments.Add(segment);
            graph.Data.Add(series);

            var bitmap = Render(graph);
            var rect = GraphRect(bitmap);
            int x = (int)(rect.Left + rect.Width / 4);
            // At X = 2.5 the trace is at Y = 3.5, 65% of the way down from the top (Y = 10).
            int reddest = Enumerable.Range((int)rect.Top, (int)rect.Height).OrderByDescending(y => bitmap.GetPixel(x, y).Red).First();
            Assert.InRange(reddest, rect.Top + rect.Height * 0.65 - 2, rect.Top + rect.Height * 0.65 + 2);
            Assert.True(bitmap.GetPixel(x, reddest).Red > 100);
        }

        [Fact]
        public void PanMovesAndPinchScalesTheVisibleRange()
        {
            var graph = NewXYGraph();
            var rect = GraphRect(Render(graph));
            int events = 0;
            graph.GraphPannedZoomed += (s, e) => events++;
            float y = rect.MidY;

            // Dragging right by a tenth of the width shows values one tenth further left.
            Touch(graph, TouchEventAction.Down, (1, rect.MidX, y));
            Touch(graph, TouchEventAction.Move, (1, rect.MidX + rect.Width / 10, y));
            Assert.Equal(-1, graph.XAxisRange.Start, 3);
            Assert.Equal(9, graph.XAxisRange.End, 3);

            // Spreading a second finger away: the value under each finger stays under it.
            float a = rect.Left + rect.Width / 4, b1 = rect.Left + rect.Width / 2, b2 = rect.Left + rect.Width * 3 / 4;
            double aValue = GraphPointHelpers.ValueFromPointX(a - rect.Left, graph.XAxisRange, rect.Width);
            double bValue = GraphPointHelpers.ValueFromPointX(b1 - rect.Left, graph.XAxisRange, rect.Width);
            Touch(graph, TouchEventAction.Down, (1, a, y), (2, b1, y));
            Touch(graph, TouchEventAction.Move, (1, a, y), (2, b2, y));
            Assert.Equal(aValue, GraphPointHelpers.ValueFromPointX(a - rect.Left, graph.XAxisRange, rect.Width), 3);
            Assert.Equal(bValue, GraphPointHelpers.ValueFromPointX(b2 - rect.Left, graph.XAxisRange, rect.Width), 3);
            Assert.Equal(5, graph.XAxisRange.End - graph.XAxisRange.Start, 3);
            Assert.Equal(10, graph.YAxisRange.End - graph.YAxisRange.Start, 3);
            Assert.Equal(2, events);
        }

        [Fact]
        public void DraggingAMarkerMovesItAndReportsTheEnd()
        {
            var graph = NewXYGraph();
            graph.DistanceThreshold = 10;
            var marker = new Marker { Value = 5, Label = "1", Color = SKColors.Green, LabelColor = SKColors.White };
            graph.Markers.Add(marker);
            var rect = GraphRect(Render(graph));
            int moved = 0, completed = 0;
            graph.MarkerMoved += (s, e) => { Assert.Same(marker, e.Marker); moved++; };
            graph.MarkerMoveCompleted += (s, e) => completed++;

            Touch(graph, TouchEventAction.Down, (1, rect.MidX + 4, rect.MidY));
            Touch(graph, TouchEventAction.Move, (1, rect.Left + rect.Width * 0.8f, rect.MidY));
            Touch(graph, TouchEventAction.Up);

            Assert.Equal(8, marker.Value, 3);
            Assert.Equal(1, moved);
            Assert.Equal(1, completed);
            Assert.Equal(0, graph.XAxisRange.Start);
        }

        [Fact]
        public void BarHeightsScaleWithTheirValues()
        {
            var graph = new BarGraphComponent
            {
                Title = "Bars", TitleSize = 16, TitlePadding = 5, TitleColor = SKColors.Gray,
                BackgroundColor = SKColors.White, GraphBackgroundColor = SKColors.Black,
                Padding = new Padding { Top = 5, Bottom = 5, Left = 5, Right = 5 },
                YAxisLabelProvider = new AutoLabelsYAxis(12), YAxisLabelFormatter = new Formatter(),
                YAxisColor = SKColors.Gray, YAxisLabelColor = SKColors.Gray, YAxisLabelSize = 12,
                YAxisWidth = 60, YAxisTickLength = 3, YAxisTickThickness = 1, YAxisTickPadding = 3,
                XAxisColor = SKColors.Gray, XAxisLabelColor = SKColors.Gray, XAxisLabelSize = 12,
                XAxisHeight = 30, XAxisTickLength = 3, XAxisTickThickness = 1, XAxisTickPadding = 3,
                BarGroupUsedArea = 0.8f, LegendTextSize = 12,
                LegendPadding = new Padding { Top = 2, Bottom = 2, Left = 2, Right = 2 },
                LegendGroupPadding = 5, LegendSquareTextSpacing = 2,
                YAxisRange = new AxisRange { Start = 0, End = 10 }
            };
            foreach (var (title, value) in new[] { ("CH1", 2.0), ("CH2", 8.0) })
            {
                var group = new BarGraphComponent.BarGroup { Title = title };
                group.Bars.Add(new BarGraphComponent.Bar { BarColor = SKColors.Red, Value = value });
                graph.BarGroups.Add(group);
            }
            graph.Legends.Add(new Legend { Name = "Power", Color = SKColors.Red });

            var bitmap = Render(graph);
            // The graph height is measured in the gap between the two groups.
            double slot = (Width - 5 - 65) / 2.0;
            var rows = Enumerable.Range(0, Height).Where(y => bitmap.GetPixel((int)(65 + slot), y) == SKColors.Black).ToList();
            double graphHeight = rows.Last() + 1 - rows.First();
            Func<int, int> redHeight = x => Enumerable.Range(0, Height).Count(y => bitmap.GetPixel(x, y) == SKColors.Red);
            Assert.InRange(redHeight((int)(65 + slot / 2)), graphHeight * 0.2 - 2, graphHeight * 0.2 + 2);
            Assert.InRange(redHeight((int)(65 + slot * 1.5)), graphHeight * 0.8 - 2, graphHeight * 0.8 + 2);
        }

        [Theory]
        [InlineData(0, 7.3, 300, 40, new double[] { 0, 1, 2, 3, 4, 5, 6, 7 })]
        [InlineData(-13, 61, 300, 40, new double[] { -10, 0, 10, 20, 30, 40, 50, 60 })]
        [InlineData(0.05, 0.52, 100, 20, new double[] { 0.1, 0.2, 0.3, 0.4, 0.5 })]
        [InlineData(100, 1100, 300, 100, new double[] { 500, 1000 })]
        [InlineData(5, 5, 300, 40, new double[0])]
        public void AutoLabelsTakeOneTwoFiveSteps(double start, double end, double length, int spacing, double[] expected)
        {
            var labels = new AutoLabelsYAxis(spacing).GetLabels(new AxisRange { Start = start, End = end }, length);
            Assert.Equal(expected, labels.Select(v => Math.Round(v, 9)));
        }
    }
}
