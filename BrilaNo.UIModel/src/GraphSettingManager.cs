/*
 * Owns the session's list of graph settings. The constructor loads them from the XML session form.
 * AddGraph and RemoveGraphs change the list under the session's modification lock and then save
 * the session, and ToSession converts the list back for saving. Graphs is a live read-only view of
 * that same list.
 */
namespace BrilaNo.UIModel
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using BrilaNo.CommonResources;
    using Calrira.Utilities;

    /// <summary>
    /// A <see cref="GraphSettingManager"/> manages a list of graph settings.
    /// </summary>
    public sealed class GraphSettingManager
    {
        private readonly SessionData sessionData;

        private readonly List<IGraphSettings> graphs;

        public GraphSettingManager(SessionData sessionData, List<Sessions.Xml.GraphSettings> graphs)
        {
            this.sessionData = sessionData;
            // Each saved graph is deserialized on its own, and any exception is logged and turns
            // that entry into null before the filter drops it. One bad graph therefore doesn't
            // stop the others from loading, and it is absent from later ToSession output.
            this.graphs = graphs.Select(graph => 
            {
                try
                {
                    return graph.Visit(new GraphDeserializer(sessionData));
                }
                catch (System.Exception ex)
                {
                    sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(ex);

                    return null;
                }
            })
            .Where(graph => graph != null).ToList();

            this.Graphs = this.graphs.AsReadOnly();
        }

        public IReadOnlyList<IGraphSettings> Graphs { get; }


        /// <summary>
        /// The list changes under the session's modification lock. The session is saved only after the
        /// lock is released.
        /// </summary>
        public async Task AddGraph(IGraphSettings graph)
        {
            using (await this.sessionData.ModificationLock())
            {
                this.graphs.Add(graph);
            }

            await this.sessionData.UpdateSessionData();
        }

        internal async Task RemoveGraphs(IEnumerable<GraphModelBase> models)
        {
            using (await this.sessionData.ModificationLock())
            {
                // Removes each graph whose settings object is the same reference as some model's
                // GraphSettings. The models sequence is enumerated again for every graph, and an
                // empty one removes nothing.
                this.graphs.RemoveAll(graph => models.Any(model => graph == model.GraphSettings));
            }

            await this.sessionData.UpdateSessionData();
        }

        public List<Sessions.Xml.GraphSettings> ToSession()
        {
            GraphSerializer serializer = new GraphSerializer();

            // One serializer serves all graphs, and the output keeps the list's order.
            return this.graphs.Select(graph => graph.Visit(serializer)).ToList();
        }
    }
}
