using System.Linq;
using System.Threading.Tasks;
using BrilaNo.Tests.UIModel;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;
using Xunit;

namespace BrilaNo.Tests.Graphs
{
    /// <summary>
    /// Graph models of a sensor screen on the UIModel test sensor, which reads 0.5 W every 10 ms.
    /// </summary>
    public class GraphModelTests
    {
        /// <summary>
        /// The marker row names the marker and its time; the reading row under it the reading's
        /// value in the graph's unit (500 mW, as the automatic scale shows it).
        /// </summary>
        [Fact]
        public void MarkerRowsShowTheMarkerPositionAndTheValueInTheShownUnit()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var sensor = (await new TestContext(storage).CreateSensorModel(storage.Sensor("A1"))).Data;
                    var settings = new TimeGraphSettings(sensor.SessionData, "Power", UnitKind.Power, new[] { TestSensor.Power.ID }, new Scaling.Automatic(), new ReadingUnitSelectionAutomatic());
                    var graph = (IXYDataGraphModel)await TimeGraphModel.Create(sensor, settings, false);
                    await sensor.AddNewGraph((GraphModelBase)graph);
                    for (int i = 0; i < 500 && graph.XYData.Traces[0].Segments.Sum(segment => segment.DataPoints.Count) < 3; i++)
                        await Task.Delay(10);

                    await graph.GraphActions.Single(action => action.GetType().Name == "AddMarkerActionClass").Run(new TestView());
                    var marker = graph.XYData.Markers.Single();
                    Assert.Equal(new[] { "Marker 1: " + graph.XYData.FormatXValueLabel(marker.Value), "Power: " + graph.XYData.FormatYValueLabel(500) },
                                 graph.MarkerDataEntries.Select(entry => entry.Name));
                });
        }
    }
}
