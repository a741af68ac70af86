/*
 * Fragment showing an XY graph with an optional list of marker entries. OnCreate builds an
 * XYGraphUpdater from the theme's text colour and sizes; it supplies the graph component that
 * OnCreateView attaches to the graph view. Between OnStart and OnStop the updater's events and the
 * model's marker and property events are subscribed: marker events refresh the list, and
 * ShowMarkerList shows or hides its container. Long-pressing a marker entry opens a choice dialog
 * of that entry's actions and runs the chosen one against the sensor view. A menu item resets the
 * zoom through the updater.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using BrilaNo.UIModel;
using BrilaNo.UIModel.GraphComponent;
using AUI = BrilaNo.AndroidApp.UIModel;
using System;
using System.ComponentModel;
using System.Linq;
using BrilaNo.GraphComponents;
using SkiaSharp;
using BrilaNo.AndroidApp.UIModel;

namespace BrilaNo.AndroidApp
{
    internal sealed class XYGraphFragment : GraphFragmentBase
    {
        private readonly IXYDataGraphModel model;
        /// <summary>
        /// Created in OnCreate; the Graph property reads it, so the graph cannot be used before
        /// OnCreate has run.
        /// </summary>
        private XYGraphUpdater updater;
        /// <summary>
        /// Created in the constructor and reused each time the view is recreated.
        /// </summary>
        private readonly MarkerAdapter markerAdapter;
        private View markerListContainer;
        private ListView markerList;

        public XYGraphFragment(IXYDataGraphModel model, ActionQueueFragment sensorView) : base(sensorView)
        {
            this.model = model;
            this.markerAdapter = new MarkerAdapter(this);
        }

        protected override IGraphComponent Graph => this.updater.Graph;
        protected override IGraphModel GraphModel => this.model;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // A throwaway TextView reads the theme's text colour and default text size; after
            // TextAppearanceLarge is applied, it gives the larger size used for marker labels, so
            // the first size must be read before that call.
            var labelDataForColor = new TextView(this.Activity);
            var labelColor = this.ColorToSKColor((uint)labelDataForColor.TextColors.DefaultColor);
            float labelTextSize = labelDataForColor.TextSize;
            Android.Support.V4.Widget.TextViewCompat.SetTextAppearance(labelDataForColor, Android.Resource.Style.TextAppearanceLarge);
            float markerLabelTextSize = labelDataForColor.TextSize;

            this.updater = new XYGraphUpdater(model, labelColor, labelTextSize, markerLabelTextSize, SKColors.Transparent, this.dp2pixel);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_graph, container, false);
            // Hands the updater's graph component to the view that draws it.
            view.FindViewById<Calrira.GraphComponent.Android.GraphComponentView>(Resource.Id.graph_view).GraphComponent = this.Graph;

            this.markerListContainer = view.FindViewById(Resource.Id.marker_list_container);
            this.markerList = view.FindViewById<ListView>(Resource.Id.marker_list);
            this.markerList.Adapter = this.markerAdapter;
            this.markerList.ItemLongClick += this.MarkerList_ItemLongClick;

            return view;
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            base.OnCreateOptionsMenu(menu, inflater);

            var action = new ResetZoomUIAction(this.updater);
            // Adds a reset zoom item in group 0 with id 0 and order 50, run through
            // ActionMenuItemClickListener with the sensor view.
            menu.Add(0, 0, 50, action.Name).SetOnMenuItemClickListener(new ActionMenuItemClickListener(this.sensorView, action));
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            this.markerList = null;
        }

        public override void OnStart()
        {
            base.OnStart();

            this.updater.RegisterEvents();
            model.MarkersUpdated += this.Model_MarkersUpdated;
            // Both marker events trigger the same full list refresh.
            model.MarkerValuesUpdated += this.Model_MarkersUpdated;
            model.PropertyChanged += this.Model_PropertyChanged;
            // Refreshes immediately, because marker changes made while stopped raised no events
            // here.
            this.markerAdapter.NotifyDataSetChanged();
            this.markerListContainer.Visibility = model.ShowMarkerList ? ViewStates.Visible : ViewStates.Gone;
        }

        public override void OnStop()
        {
            base.OnStop();

            this.updater.UnregisterEvents();
            model.MarkersUpdated -= this.Model_MarkersUpdated;
            model.MarkerValuesUpdated -= this.Model_MarkersUpdated;
            model.PropertyChanged -= this.Model_PropertyChanged;
        }

        private void Model_MarkersUpdated(object sender, EventArgs e)
        {
            this.markerAdapter.NotifyDataSetChanged();
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Skips the update while the container view does not exist.
            if (e.PropertyName == nameof(this.model.ShowMarkerList) && this.markerListContainer != null)
            {
                this.markerListContainer.Visibility = model.ShowMarkerList ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        private void MarkerList_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            // The list position indexes MarkerDataEntries directly, as the adapter shows that list
            // in order.
            this.HandleEntryContextActions(this.model.MarkerDataEntries[e.Position]);
        }

        private async void HandleEntryContextActions(IListEntry<ISensorView> entry)
        {
            // Entries without actions open no dialog.
            if (!entry.Actions.Any()) { return; }

            // When the dialog yields no action, the null-conditional below skips Run.
            var selectedAction = (await this.sensorView.ShowChoiceDialog(null, entry.Actions.ToList(), new EntryActionNameSelector())).ValueOrDefault();
            selectedAction?.Run(this.sensorView);
        }

        private class EntryActionNameSelector : INameSelector<IListEntryActionModel<ISensorView>>
        {
            public string GetName(IListEntryActionModel<ISensorView> choice)
            {
                return choice.Name;
            }
        }

        private sealed class MarkerAdapter : BaseAdapter
        {
            private readonly XYGraphFragment parent;

            public MarkerAdapter(XYGraphFragment parent)
            {
                this.parent = parent;
            }

            /// <summary>
            /// Read live from the model, so NotifyDataSetChanged always reflects the model's
            /// current entries.
            /// </summary>
            public override int Count => this.parent.model.MarkerDataEntries.Count;

            public override Java.Lang.Object GetItem(int position)
            {
                return null;
            }

            public override long GetItemId(int position) => position;



            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var entry = this.parent.model.MarkerDataEntries[position];

                // Inflates a new row only when no recycled view is given.
                if (convertView == null)
                {
                    convertView = this.parent.Activity.LayoutInflater.Inflate(Resource.Layout.list_item_graph_data, parent, false);
                }

                var text = convertView.FindViewById<TextView>(Resource.Id.text);
                text.Text = entry.Name;
                // Disabled entries are drawn with the TextView's disabled styling.
                text.Enabled = entry.IsEnabled;

                return convertView;
            }
        }
    }
}
