/*
 * Turns each XML graph setting from the session into its UI model by visiting it and forwarding to
 * the matching FromSession factory. It passes along the session, which every model needs for
 * locking and saving. GraphSettingManager creates one per saved graph while loading.
 */
namespace BrilaNo.UIModel
{
    using Calrira.SensorLibrary;

    internal class GraphDeserializer : Sessions.Xml.IGraphSettingVisitor<IGraphSettings>
    {
        private readonly SessionData sessionData;

        public GraphDeserializer(SessionData sessionData)
        {
            this.sessionData = sessionData;
        }

        public IGraphSettings VisitBarGraph(Sessions.Xml.BarGraphSettings barGraph)
        {
            return BarGraphSettings.FromSession(this.sessionData, barGraph);
        }

        public IGraphSettings VisitTimeGraph(Sessions.Xml.TimeGraphSettings timeGraph)
        {
            return TimeGraphSettings.FromSession(this.sessionData, timeGraph);
        }

        public IGraphSettings VisitDataSetGraph(Sessions.Xml.DataSetGraphSettings dataSetGraph)
        {
            return DataSetGraphSettings.FromSession(this.sessionData, dataSetGraph);
        }
    }
}
