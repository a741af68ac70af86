/*
 * Visitor that turns each graph model into its matching fragment, a BarGraphFragment or an
 * XYGraphFragment, and gives both the ActionQueueFragment supplied at construction.
 */
using Android.App;
using BrilaNo.UIModel;

namespace BrilaNo.AndroidApp
{
    class GraphFragmentFactory : IGraphModelVisitor<Fragment>
    {
        readonly ActionQueueFragment sensorView;
        public GraphFragmentFactory(ActionQueueFragment sensorView)
        {            
            this.sensorView = sensorView;
        }

        public Fragment VisitBarGraph(IBarGraphModel model)
        {   
            return new BarGraphFragment(model, sensorView);
        }

        public Fragment VisitXYDataGraph(IXYDataGraphModel model)
        {
            return new XYGraphFragment(model, sensorView);
        }
    }
}
