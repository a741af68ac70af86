/*
 * Visitor that returns a result for each graph settings kind: bar graph, time graph or data-set
 * graph.
 */
namespace Calrira.Sessions.Xml
{
    public interface IGraphSettingVisitor<out TResult>
    {
        TResult VisitBarGraph(BarGraphSettings barGraph);
        TResult VisitTimeGraph(TimeGraphSettings timeGraph);
        TResult VisitDataSetGraph(DataSetGraphSettings dataSetGraph);
    }
}
