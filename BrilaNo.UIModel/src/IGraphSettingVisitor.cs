using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// Abstraction for visiting an graph settings object (VisitorPattern)
    /// </summary>
    /// <typeparam name="TResult">The return type of the Visit methods</typeparam>
    public interface IGraphSettingVisitor<out TResult>
    {
        /// <summary>
        /// Each graph settings type calls the Visit method that matches its own type.
        /// </summary>
        TResult VisitBarGraph(BarGraphSettings barGraph);

        TResult VisitTimeGraph(TimeGraphSettings timeGraph);

        TResult VisitDataSetGraph(DataSetGraphSettings dataSetGraph);
    }
}
