using System.Threading.Tasks;
using System.Collections.Generic;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// Graph settings that also carry a list of markers, updated asynchronously.
    /// </summary>
    public interface IGraphSettingsWithMarkers : IGraphSettings
    {
        IReadOnlyList<GraphMarkerSettings> Markers { get; }

        /// <summary>
        /// Update the graph markers settings. The update is made asynchronously so this call does not block on any IO or disk operations.
        /// </summary>
        /// <param name="markers">The new graph marker settings</param>
        /// <returns>A new task that represents the update process</returns>
        Task UpdateMarkers(IEnumerable<GraphMarkerSettings> markers);

    }
}
