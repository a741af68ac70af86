using Calrira.SensorLibrary;
using static Calrira.SensorLibrary.Reading;
using static Calrira.SensorLibrary.ReadingResult;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// Base class for all graph models. Derived classes should only expose the minimum settings
    /// necessary; in particular, it's a good idea to expose selections for supported readings and units
    /// via UI actions rather than top-level settings.
    /// </summary>
    public abstract class GraphModelBase : IGraphModel
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public GraphModelBase()
        { }

        /// <summary>
        /// Returns the display name of this graph type
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the graph settings view model. This is the base view model for entire settings subtree,
        /// and should only display graph-type specific settings that the user should have control over.
        /// Selections of readings, units, etc go in the user actions. These settings are directly displayed
        /// in the user interface and so they should NOT be the raw underlying Sessions models, but rather
        /// newly created view models that contain business logic.
        /// Changes to settings in this object will only be reflected in the GraphModel after
        /// ReadingDataUpdated and/or ReadingsListUpdated; therefore, this property cannot be used
        /// to update the graph model and refresh it in real time.
        /// </summary>
        public abstract IGraphSettings GraphSettings { get; }

        /// <summary>
        /// Gets the additional user actions supported by this graph model type.
        /// </summary>
        public abstract IEnumerable<IUIAction<ISensorView>> GraphActions { get; }

        /// <summary>
        /// This function is invoked whenever the source sensor acquires readings.
        /// IMPORTANT NOTE: You should never perform long-running operations inside of this method
        /// or allow exceptions to propagate out. You should track readings data and update
        /// the model in chunks inside of a separate UI action. Doing so may cause the UI to block
        /// and/or crash the application.
        /// </summary>
        public abstract void ReadingDataUpdated(IEnumerable<ReadingResult> readingResults);

        /// <summary>
        /// This function is invoked whenever either the set of readings being tracked changes, or their
        /// ReadingData members change.
        /// </summary>
        /// <param name="readings">New list of readings to chart</param>
        public abstract Task ReadingsListUpdated(
            IEnumerable<ReadingModel> readings,
            IEnumerable<ReadingDataModel> readingsData);

        /// <summary>
        /// Interop with visitors
        /// </summary>
        public abstract TResult Visit<TResult>(IGraphModelVisitor<TResult> visitor);
    }
}
