/*
 * Checks graph updaters by drawing their graph components into bitmaps and reading back pixels and
 * axis ranges. Most tests build a time or bar graph on the UIModel test sensor in temporary
 * storage, register the updater's events, and poll until readings have arrived, since the sensor
 * delivers them over time. They then render, find the plot area with GraphRect, and map between
 * pixels and values with GraphPointHelpers. Sequences of Down, Move and Up drive panning, pinching
 * and marker dragging, while the last two tests need no sensor.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.GraphComponents;
using BrilaNo.Tests.UIModel;
using BrilaNo.UIModel;
using BrilaNo.UIModel.GraphComponent;
using Calrira.SensorLibrary;
using SkiaSharp;
using Xunit;
using static BrilaNo.Tests.Graphs.GraphCanvas;

namespace BrilaNo.Tests.Graphs
{
    /// <summary>
    /// Graphs of a sensor screen drawn as the views draw them: graph model, updater, and graph
    /// component drawing into a bitmap. The test sensor reads 0.5 W (500 mW) every 10 ms.
    /// </summary>
    public class GraphUpdaterTests
    {
        // The first trace and bar colour of the updaters.
        private static readonly SKColor First = new SKColor(119, 170, 255);

        /// <summary>
        /// RegisterEvents comes before the wait so that arriving readings reach updater.Graph. The
        /// loop polls every 10 ms, for at most 500 turns (about 5 s), until the graph holds three
        /// points across all series and segments; if they never come, it returns anyway and the
        /// caller's assertions fail.
        /// </summary>
        private static async Task<(XYGraphUpdater, IXYDataGraphModel)> TimeGraph(TempSystemData storage)
        {
            var sensor = (await new TestContext(storage).CreateSensorModel(storage.Sensor("A1"))).Data;
            var settings = new TimeGraphSettings(sensor.SessionData, "Power", UnitKind.Power, new[] { TestSensor.Power.ID }, new Scaling.Automatic(), new ReadingUnitSelectionAutomatic());
            var graph = await TimeGraphModel.Create(sensor, settings, false);
            await sensor.AddNewGraph(graph);
            var updater = new XYGraphUpdater((IXYDataGraphModel)graph, SKColors.Gray, 12, 16, SKColors.White, size => size);
            updater.RegisterEvents();
            for (int i = 0; i < 500 && updater.Graph.Data.Sum(series => series.Segments.Sum(segment => segment.Points.Count)) < 3; i++)
                await Task.Delay(10);
            return (updater, (IXYDataGraphModel)graph);
        }

        // The row of the column's pixel nearest the first trace colour.
        private static int TraceRow(SKBitmap bitmap, SKRect rect, int x) =>
            Enumerable.Range((int)rect.Top, (int)rect.Height).OrderBy(y => Math.Abs(bitmap.GetPixel(x, y).Blue - 255) + Math.Abs(bitmap.GetPixel(x, y).Green - 170)).First();

        [Fact]
        public void TimeGraphTraceIsDrawnWhereItsValuesLie()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var (updater, _) = await TimeGraph(storage);
                    var bitmap = Render(updater.Graph);
                    var rect = GraphRect(bitmap);

                    // Automatic scaling shows 400 to 600 mW, so 500 mW lies halfway down.
                    Assert.Equal((400d, 600d), (updater.Graph.YAxisRange.Start, updater.Graph.YAxisRange.End));
                    // TraceRow returns the nearest-coloured row even where no trace is drawn, so
                    // the Blue check confirms that a trace pixel was found. The two-row margin
                    // allows for line width and rounding.
                    int row = TraceRow(bitmap, rect, (int)rect.MidX);
                    Assert.InRange(row, rect.MidY - 2, rect.MidY + 2);
                    Assert.True(bitmap.GetPixel((int)rect.MidX, row).Blue > 150);
                });
        }

        [Fact]
        public void PanAndPinchChangeTheVisibleRangeUntilResetZoom()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var (updater, model) = await TimeGraph(storage);
                    var graph = updater.Graph;
                    var rect = GraphRect(Render(graph));
                    float y = rect.MidY;

                    // Dragging right by a tenth of the width shows values a tenth of the range further left.
                    double start = graph.XAxisRange.Start, width = graph.XAxisRange.End - start;
                    // The drag shifts the view but keeps its span: with a visible range of 0 to
                    // 10, dragging a tenth of the plot width to the right gives -1 to 9.
                    Touch(graph, TouchEventAction.Down, (1, rect.MidX, y));
                    Touch(graph, TouchEventAction.Move, (1, rect.MidX + rect.Width / 10, y));
                    Assert.Equal(start - width / 10, graph.XAxisRange.Start, 9);
                    Assert.Equal(width, graph.XAxisRange.End - graph.XAxisRange.Start, 9);

                    // Spreading a second finger away: the value under each finger stays under it.
                    float a = rect.Left + rect.Width / 4, b1 = rect.Left + rect.Width / 2, b2 = rect.Left + rect.Width * 3 / 4;
                    double aValue = GraphPointHelpers.ValueFromPointX(a - rect.Left, graph.XAxisRange, rect.Width);
                    double bValue = GraphPointHelpers.ValueFromPointX(b1 - rect.Left, graph.XAxisRange, rect.Width);
                    Touch(graph, TouchEventAction.Down, (1, a, y), (2, b1, y));
                    // Finger 1 stays while finger 2 moves from half to three quarters of the
                    // width, so the gap doubles from a quarter to a half width and the X span
                    // halves. Both fingers share one y, and the Y span stays 200 mW.
                    Touch(graph, TouchEventAction.Move, (1, a, y), (2, b2, y));
                    Assert.Equal(aValue, GraphPointHelpers.ValueFromPointX(a - rect.Left, graph.XAxisRange, rect.Width), 9);
                    Assert.Equal(bValue, GraphPointHelpers.ValueFromPointX(b2 - rect.Left, graph.XAxisRange, rect.Width), 9);
                    Assert.Equal(width / 2, graph.XAxisRange.End - graph.XAxisRange.Start, 9);
                    Assert.Equal(200, graph.YAxisRange.End - graph.YAxisRange.Start, 9);
                    // Up with no pointers ends the gesture.
                    Touch(graph, TouchEventAction.Up);

                    // New readings keep the user's view; reset zoom shows all data again and redraws.
                    var zoomed = (graph.XAxisRange.Start, graph.XAxisRange.End);
                    // At one reading every 10 ms, about ten readings arrive in this wait.
                    await Task.Delay(100);
                    Assert.Equal(zoomed, (graph.XAxisRange.Start, graph.XAxisRange.End));
                    int redraws = 0;
                    // Counting Invalidated checks that the reset asks for exactly one redraw.
                    graph.Invalidated += (s, e) => redraws++;
                    await new ResetZoomUIAction(updater).Run(new TestView());
                    Assert.Equal(1, redraws);
                    Assert.Equal((model.XYData.MinValueX, model.XYData.MaxValueX), (graph.XAxisRange.Start, graph.XAxisRange.End));
                    Assert.Equal((400d, 600d), (graph.YAxisRange.Start, graph.YAxisRange.End));
                });
        }

        [Fact]
        public void DraggingAMarkerMovesTheModelsMarker()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var (updater, model) = await TimeGraph(storage);
                    // The add marker action is found by its runtime type name and run on the
                    // model.
                    await model.GraphActions.Single(action => action.GetType().Name == "AddMarkerActionClass").Run(new TestView());
                    var graph = updater.Graph;
                    var rect = GraphRect(Render(graph));
                    float markerX = rect.Left + (float)GraphPointHelpers.PointXValue(graph.Markers.Single().Value, graph.XAxisRange, rect.Width);

                    // Grabbed near its line, away from the trace, and let go at 80% of the width.
                    float y = rect.Top + 20, to = rect.Left + rect.Width * 0.8f;
                    Touch(graph, TouchEventAction.Down, (1, markerX + 4, y));
                    Touch(graph, TouchEventAction.Move, (1, to, y));
                    Touch(graph, TouchEventAction.Up);

                    // The expected value comes from the drop point and the X range after the drag.
                    // The model's marker and the graph component's marker must both hold it.
                    double expected = GraphPointHelpers.ValueFromPointX(to - rect.Left, graph.XAxisRange, rect.Width);
                    Assert.Equal(expected, model.XYData.Markers.Single().Value, 9);
                    Assert.Equal(expected, graph.Markers.Single().Value, 9);
                });
        }

        [Fact]
        public void BarHeightsScaleWithTheirValues()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var sensor = (await new TestContext(storage).CreateSensorModel(storage.Sensor("A1"))).Data;
                    var settings = new BarGraphSettings(sensor.SessionData, "Levels", UnitKind.Power, new[] { TestSensor.Power.ID }, new Scaling.FullScale(), new ReadingUnitSelectionAutomatic());
                    var model = await BarGraphModel.Create(sensor, settings, false);
                    await sensor.AddNewGraph(model);
                    var updater = new BarGraphUpdater(model, SKColors.Gray, 12, 16, SKColors.White, size => size);
                    updater.RegisterEvents();
                    // The negated test also keeps waiting while the value is NaN, since NaN > 0 is
                    // false.
                    for (int i = 0; i < 500 && !(updater.Graph.BarGroups.Single().Bars.Single().Value > 0); i++)
                        await Task.Delay(10);

                    // Full scale is 0 to 2 W; the graph height is measured in the gap right of the bar.
                    var bitmap = Render(updater.Graph);
                    var rows = Enumerable.Range(0, Height).Where(y => bitmap.GetPixel(Width - 10, y) == SKColors.Black).ToList();
                    double graphHeight = rows.Last() + 1 - rows.First();
                    // Only pixels exactly of the first bar colour count, so antialiased edges are
                    // left out and the margins allow for them.
                    Func<SKBitmap, int> barHeight = b => Enumerable.Range(0, Height).Count(y => b.GetPixel(Width / 2, y) == First);
                    // 0.5 W on a 0 to 2 W scale is a quarter: a graph 240 rows high gives a bar of
                    // about 60 rows.
                    Assert.InRange(barHeight(bitmap), graphHeight * 0.25 - 2, graphHeight * 0.25 + 2);

                    model.ReadingDataUpdated(new[] { new ReadingResult.DoubleResult(TestSensor.Power, 1.5, 2, DateTime.Now) });
                    // Rendered with no wait, so the test expects the bar to hold 1.5 W, three
                    // quarters of the scale, as soon as ReadingDataUpdated returns.
                    Assert.InRange(barHeight(Render(updater.Graph)), graphHeight * 0.75 - 2, graphHeight * 0.75 + 2);
                });
        }

        [Fact]
        public void SegmentsATraceNoLongerHasAreNoLongerDrawn()
        {
            // Three segments: a diagonal from (0, 2) to (10, 8), and level lines from x 6 to 10 at
            // y 9 and at y 1.
            var model = new XYModel().Add(0, 2, 10, 8).Add(6, 9, 10, 9).Add(6, 1, 10, 1);
            var updater = new XYGraphUpdater(model, SKColors.Gray, 12, 16, SKColors.White, size => size);
            updater.RegisterEvents();
            var bitmap = Render(updater.Graph);
            var rect = GraphRect(bitmap);
            // On the model's 0 to 10 ranges this pixel is x 8, y 9, on the y 9 line; the diagonal
            // is at y 6.8 there, so only the second segment covers it.
            int x = (int)(rect.Left + rect.Width * 0.8), row9 = (int)(rect.Top + rect.Height * 0.1);
            Assert.True(bitmap.GetPixel(x, row9).Blue > 150);

            // Only the diagonal remains, and after RaiseDataUpdated the pixel must be plain black
            // background.
            model.SegmentList.RemoveRange(1, 2);
            model.RaiseDataUpdated();
            Assert.Equal(SKColors.Black, Render(updater.Graph).GetPixel(x, row9));
        }

        /// <summary>
        /// Each expected list holds the multiples of a step of 1, 2 or 5 times a power of ten that
        /// lie in the range: 100 to 1100 at step 500 gives only 500 and 1000, and an empty range
        /// gives none.
        /// </summary>
        [Theory]
        [InlineData(0, 7.3, 300, 40, new double[] { 0, 1, 2, 3, 4, 5, 6, 7 })]
        [InlineData(-13, 61, 300, 40, new double[] { -10, 0, 10, 20, 30, 40, 50, 60 })]
        [InlineData(0.05, 0.52, 100, 20, new double[] { 0.1, 0.2, 0.3, 0.4, 0.5 })]
        [InlineData(100, 1100, 300, 100, new double[] { 500, 1000 })]
        [InlineData(5, 5, 300, 40, new double[0])]
        public void AutoLabelsTakeOneTwoFiveSteps(double start, double end, double length, int spacing, double[] expected)
        {
            var labels = new AutoLabelsYAxis(spacing).GetLabels(new AxisRange { Start = start, End = end }, length);
            // Rounding to nine digits removes floating point error, such as 3 times 0.1 giving
            // 0.30000000000000004.
            Assert.Equal(expected, labels.Select(v => Math.Round(v, 9)));
        }
    }
}
