/*
 * Lists a config-list panel's configurations as two-line rows of name and display value, and runs
 * a tapped configuration's edit with the given action-queue fragment as the view. The adapter
 * reads the model's collection directly, so every change only needs NotifyDataSetChanged. OnStart
 * attaches a handler to the collection and one to every configuration, and OnStop removes them;
 * the collection handler also moves the per-item handler onto added items and off removed ones.
 * The adapter exists only between OnCreateView and OnDestroyView, hence the null checks.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using BrilaNo.UIModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// Lists the sensor's configurations with their values; tapping one edits it. It repaints
    /// whenever the list or a value changes, while the fragment is started.
    /// </summary>
    public sealed class SensorConfigurationFragment : MeasurementFragmentBase
    {
        private readonly IPanelContentModelConfigList configList;
        private readonly ActionQueueFragment sensorView;
        private ConfigAdapter adapter;

        public SensorConfigurationFragment(IPanelContentModelConfigList configList, ActionQueueFragment sensorView)
        {
            this.configList = configList;
            this.sensorView = sensorView;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Kept across configuration changes, so the constructor's fields survive while the
            // view and adapter are built again.
            this.RetainInstance = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.listview, container, false);
            var listView = view.FindViewById<ListView>(Android.Resource.Id.List);
            // A new adapter for each new view, since the retained fragment outlives its views.
            this.adapter = new ConfigAdapter(this);
            listView.Adapter = this.adapter;
            listView.ItemClick += this.ListView_ItemClick;
            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            // Cleared so that change events arriving after the view is gone notify nothing.
            this.adapter = null;
        }

        public override void OnStart()
        {
            base.OnStart();
            this.configList.Configurations.CollectionChanged += this.Configurations_CollectionChanged;
            foreach (var config in this.configList.Configurations)
            {
                config.PropertyChanged += this.Config_PropertyChanged;
            }
            // Changes made while stopped were not followed, so the list is refreshed once on
            // start.
            this.adapter?.NotifyDataSetChanged();
        }

        public override void OnStop()
        {
            base.OnStop();
            this.configList.Configurations.CollectionChanged -= this.Configurations_CollectionChanged;
            foreach (var config in this.configList.Configurations)
            {
                config.PropertyChanged -= this.Config_PropertyChanged;
            }
        }

        private void Configurations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Either list can be null, for example on a Reset, so each one is checked before use.
            if (e.OldItems != null)
            {
                foreach (IConfigModel config in e.OldItems)
                {
                    config.PropertyChanged -= this.Config_PropertyChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (IConfigModel config in e.NewItems)
                {
                    config.PropertyChanged += this.Config_PropertyChanged;
                }
            }
            this.adapter?.NotifyDataSetChanged();
        }

        private void Config_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.adapter?.NotifyDataSetChanged();
        }

        private async void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The position indexes the collection directly, matching GetItemId and the adapter's
            // indexer, which add no offset.
            await this.configList.Configurations[e.Position].EditConfig(this.sensorView);
        }

        private sealed class ConfigAdapter : BaseAdapter<IConfigModel>
        {
            private readonly SensorConfigurationFragment frag;

            public ConfigAdapter(SensorConfigurationFragment frag)
            {
                this.frag = frag;
            }

            /// <summary>
            /// Count and the indexer read the live collection, so the adapter keeps no copy that
            /// could drift.
            /// </summary>
            public override int Count => this.frag.configList.Configurations.Count;

            public override IConfigModel this[int position] => this.frag.configList.Configurations[position];

            public override long GetItemId(int position) => position;

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // Reuses a recycled row when one is passed in; only new rows are inflated, from
                // the platform's two-line item layout.
                if (convertView == null)
                {
                    convertView = this.frag.Activity.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem2, parent, false);
                }
                var config = this[position];
                convertView.FindViewById<TextView>(Android.Resource.Id.Text1).Text = config.Name;
                convertView.FindViewById<TextView>(Android.Resource.Id.Text2).Text = config.DisplayValue;
                return convertView;
            }
        }
    }
}
