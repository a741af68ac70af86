/*
 * Common contract: a graph component plus paired event registration calls.
 */
using BrilaNo.GraphComponents;

namespace BrilaNo.UIModel.GraphComponent
{
    public interface IGraphUpdater
    {
        IGraphComponent Graph { get; }

        void RegisterEvents();
        void UnregisterEvents();
    }
}
