using System;
using System.Linq;
using BrilaNo.GraphComponents;
using BrilaNo.UIModel.GraphComponent;
using SkiaSharp;
using Xunit;
using static BrilaNo.Tests.Graphs.GraphCanvas;

namespace BrilaNo.Tests.Graphs
{
    public class GraphUpdaterTests
    {
        // The first trace and bar colour of the updaters.
        private static readonly SKColor First = new SKColor(119, 170, 255);

        private static XYGraphUpdater NewXYUpdater(XYModel model)
        {
            var updater = new XYGraphUpdater(model, SKColors.Gray, 12, 16, SKColors.White, size => size);
            updater.RegisterEvents();
            return updater;
        }

        // The row of the column's pixel nearest the first trace colour.
        private static int TraceRow(SKBitmap bitmap, SKRect rect, int x) =>
            Enumerable.Range((int)rect.Top, (int)rect.Height).OrderBy(y => Math.Abs(bitmap.GetPixel(x, y).Blue - 255) + Math.Abs(bitmap.GetPixel(x, y).Green - 170)).First();

        [Fact]
        public void TraceIsDrawnWhereItsValuesLie()
        {
            var model = new XYModel();
            model.TraceList.Add(new XYModel.Trace { Name = "Forward" }.Add(0, 2, 10, 8).Add(6, 9, 10, 9).Add(6, 1, 10, 1));
            var updater = NewXYUpdater(model);

            var bitmap = Render(updater.Graph);
            var rect = GraphRect(bitmap);
            int x = (int)(rect.Left + rect.Width / 4);
            // At X = 2.5 the trace is at Y = 3.5, 65% of the way down from the top (Y = 10).
            Assert.InRange(TraceRow(bitmap, rect, x), rect.Top + rect.Height * 0.65 - 2, rect.Top + rect.Height * 0.65 + 2);
            int x8 = (int)(rect.Left + rect.Width * 0.8), row9 = (int)(rect.Top + rect.Height * 0.1);
            Assert.True(bitmap.GetPixel(x8, row9).Blue > 100);

            // Segments the trace no longer has are no longer drawn.
            model.TraceList[0].SegmentList.RemoveRange(1, 2);
            model.RaiseDataUpdated();
            Assert.Equal(SKColors.Black, Render(updater.Graph).GetPixel(x8, row9));
        }

        [Fact]
        public void PanAndPinchChangeTheVisibleRangeAndResetZoomRestoresIt()
        {
            var model = new XYModel();
            var updater = NewXYUpdater(model);
            var graph = updater.Graph;
            var rect = GraphRect(Render(graph));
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

            // New data keeps the user's view; reset zoom returns to the data's range and redraws.
            model.MaxValueX = 20;
            model.RaiseDataUpdated();
            Assert.Equal(5, graph.XAxisRange.End - graph.XAxisRange.Start, 3);
            int redraws = 0;
            graph.Invalidated += (s, e) => redraws++;
            new ResetZoomUIAction(updater).Run(null).Wait();
            Assert.Equal((0d, 20d, 0d, 10d), (graph.XAxisRange.Start, graph.XAxisRange.End, graph.YAxisRange.Start, graph.YAxisRange.End));
            Assert.Equal(1, redraws);
        }

        [Fact]
        public void DraggingAMarkerMovesItAndCommitsItsValue()
        {
            var model = new XYModel();
            model.MarkerList.Add(new XYModel.Marker { Value = 5 });
            var updater = NewXYUpdater(model);
            var rect = GraphRect(Render(updater.Graph));

            Touch(updater.Graph, TouchEventAction.Down, (1, rect.MidX + 4, rect.MidY));
            Touch(updater.Graph, TouchEventAction.Move, (1, rect.Left + rect.Width * 0.8f, rect.MidY));
            Assert.Equal(0, model.Commits);
            Touch(updater.Graph, TouchEventAction.Up);

            Assert.Equal(8, model.MarkerList[0].Value, 3);
            Assert.Equal(8, updater.Graph.Markers[0].Value, 3);
            Assert.Equal(1, model.Commits);
            Assert.Equal(0, updater.Graph.XAxisRange.Start);
        }

        [Fact]
        public void BarHeightsScaleWithTheirValues()
        {
            var model = new BarModel();
            model.AddGroup("CH1", 2);
            model.AddGroup("CH2", 8);
            var updater = new BarGraphUpdater(model, SKColors.Gray, 12, 16, SKColors.White, size => size);
            updater.RegisterEvents();

            // The group slots lie between the Y axis (5 + 90 px) and the right padding (5 px).
            double slot = (Width - 5 - 95) / 2.0;
            int gap = (int)(95 + slot), bar1 = (int)(95 + slot / 2), bar2 = (int)(95 + slot * 1.5);
            var bitmap = Render(updater.Graph);
            var rows = Enumerable.Range(0, Height).Where(y => bitmap.GetPixel(gap, y) == SKColors.Black).ToList();
            double graphHeight = rows.Last() + 1 - rows.First();
            Func<SKBitmap, int, int> barHeight = (b, x) => Enumerable.Range(0, Height).Count(y => b.GetPixel(x, y) == First);
            Assert.InRange(barHeight(bitmap, bar1), graphHeight * 0.2 - 2, graphHeight * 0.2 + 2);
            Assert.InRange(barHeight(bitmap, bar2), graphHeight * 0.8 - 2, graphHeight * 0.8 + 2);

            model.SetValue(1, 4);
            Assert.InRange(barHeight(Render(updater.Graph), bar2), graphHeight * 0.4 - 2, graphHeight * 0.4 + 2);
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
