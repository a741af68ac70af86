/*
 * Converts UI graph settings back into their XML session forms, reversing what GraphDeserializer
 * and the FromSession factories do; GraphSettingManager.ToSession runs it over every graph.
 */
namespace BrilaNo.UIModel
{
    using System.Linq;
    using Calrira.SensorLibrary;

    /// <summary>
    /// Visitor that transforms IGraphSettings objects into GraphSettings for serialization into the Session.
    /// </summary>
    internal class GraphSerializer : IGraphSettingVisitor<Sessions.Xml.GraphSettings>
    {
        public Sessions.Xml.GraphSettings VisitBarGraph(BarGraphSettings barGraph)
        {
            return new Sessions.Xml.BarGraphSettings
            {
                Name = barGraph.Name,
                UnitKindID = barGraph.UnitKind.ID.ID,
                Readings = barGraph.Readings.Select(readingID => readingID.ID).ToList(),
                Scale = barGraph.Scale.Visit(new ScalingSerializer()),
                UnitSelection = barGraph.UnitSelection.Visit(new UnitSelectionSerializer()),
            };
        }

        public Sessions.Xml.GraphSettings VisitTimeGraph(TimeGraphSettings timeGraph)
        {
            return new Sessions.Xml.TimeGraphSettings
            {
                Name = timeGraph.Name,
                UnitKindID = timeGraph.UnitKind.ID.ID,
                Readings = timeGraph.Readings.Select(readingID => readingID.ID).ToList(),
                Scale = timeGraph.Scale.Visit(new ScalingSerializer()),
                UnitSelection = timeGraph.UnitSelection.Visit(new UnitSelectionSerializer())
            };
        }

        public Sessions.Xml.GraphSettings VisitDataSetGraph(DataSetGraphSettings dataSetGraph)
        {
            return new Sessions.Xml.DataSetGraphSettings
            {
                Name = dataSetGraph.Name,
                UnitKindID = dataSetGraph.UnitKind.ID.ID,
                Reading = dataSetGraph.Reading.ID,
                Scale = dataSetGraph.Scale.Visit(new ScalingSerializer()),
                UnitSelection = dataSetGraph.UnitSelection.Visit(new UnitSelectionSerializer()),
                Markers = dataSetGraph.Markers.Select(marker => marker.ToSession()).ToList()
            };
        }
    }
}
