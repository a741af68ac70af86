/*
 * A UI action whose Run clears the XY updater's user zoom and pan state so the axes refit to the
 * data. Both names use one resource string, and Run finishes synchronously.
 */
using BrilaNo.CommonResources.Properties;
using System.Threading.Tasks;

namespace BrilaNo.UIModel.GraphComponent
{
    public sealed class ResetZoomUIAction : IUIAction<ISensorView>
    {
        private readonly XYGraphUpdater updater;

        public ResetZoomUIAction(XYGraphUpdater updater)
        {
            this.updater = updater;
        }

        public string Name => Resources.ResetZoom;

        public string ShortName => Resources.ResetZoom;

        public Task Run(ISensorView view)
        {
            updater.ResetZoom();
            return Task.FromResult(0);
        }
    }
}
