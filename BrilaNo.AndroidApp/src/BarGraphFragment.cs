/*
 * Shows a bar graph model in the shared graph layout. OnCreate builds a BarGraphUpdater from the
 * model, the theme's text color and two text sizes. OnCreateView gives the updater's graph
 * component to the graph view and hides the marker list. OnStart and OnStop register and
 * unregister the updater's events, so the graph follows the model only while the fragment is
 * visible.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using BrilaNo.GraphComponents;
using BrilaNo.UIModel;
using BrilaNo.UIModel.GraphComponent;
using SkiaSharp;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// Shows a bar graph in the graph layout; bar graphs have no marker list.
    /// </summary>
    internal sealed class BarGraphFragment : GraphFragmentBase
    {
        private readonly IBarGraphModel model;
        private BarGraphUpdater updater;

        public BarGraphFragment(IBarGraphModel model, ActionQueueFragment sensorView) : base(sensorView)
        {
            this.model = model;
        }

        /// <summary>
        /// updater is set in OnCreate, so Graph is null-dereferencing before then; OnCreateView
        /// relies on OnCreate having run.
        /// </summary>
        protected override IGraphComponent Graph => this.updater.Graph;

        protected override IGraphModel GraphModel => this.model;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // As in XYGraphFragment, the label color and sizes follow the theme's default text.
            var labelDataForColor = new TextView(this.Activity);
            // Color and label size are read before the large appearance is applied; the title size
            // is read after. The label therefore gets the default text size and the title the
            // large one.
            var labelColor = this.ColorToSKColor((uint)labelDataForColor.TextColors.DefaultColor);
            float labelTextSize = labelDataForColor.TextSize;
            Android.Support.V4.Widget.TextViewCompat.SetTextAppearance(labelDataForColor, Android.Resource.Style.TextAppearanceLarge);
            float titleTextSize = labelDataForColor.TextSize;
            this.updater = new BarGraphUpdater(this.model, labelColor, labelTextSize, titleTextSize, SKColors.Transparent, this.dp2pixel);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_graph, container, false);
            view.FindViewById<Calrira.GraphComponent.Android.GraphComponentView>(Resource.Id.graph_view).GraphComponent = this.Graph;
            view.FindViewById(Resource.Id.marker_list_container).Visibility = ViewStates.Gone;
            return view;
        }

        public override void OnStart()
        {
            base.OnStart();
            this.updater.RegisterEvents();
        }

        public override void OnStop()
        {
            base.OnStop();
            this.updater.UnregisterEvents();
        }
    }
}
