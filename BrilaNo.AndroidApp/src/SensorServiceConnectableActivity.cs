/*
 * Base activity that binds to SensorService when created and unbinds when destroyed, and runs its
 * OnPostConnectStart hook once per start, but only after both the start and the service connection
 * have happened, whichever comes second. SensorServiceConnection keeps the binder Android hands
 * over and forwards connect and disconnect to the activity through ISensorServiceConnectable.
 * Permission results are passed to whatever task is waiting in PermissionResultTask. Two list
 * adapters are also provided: one shows items by a name taken from an INameSelector, the other
 * shows a plain list of strings.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using BrilaNo.UIModel;
using BrilaNo.UIModel.GraphComponent;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using X = BrilaNo.CommonResources.Properties;

namespace BrilaNo.AndroidApp
{
    public abstract class SensorServiceConnectableActivity : Activity, ISensorServiceConnectable, ActivityCompat.IOnRequestPermissionsResultCallback
    {
        /// <summary>
        /// Created once in the constructor for the activity's whole life; its IsBound decides what
        /// OnStart and OnDestroy do.
        /// </summary>
        private SensorServiceConnection serviceConnection;
        /// <summary>
        /// Set when OnStart runs before the service has connected; cleared in OnStop so a
        /// connection arriving after stop does not run the hook.
        /// </summary>
        private bool needsPostConnectStart;
        private ISensorServiceBinder binder;

        /// <summary>
        /// Completed with the next permission result received; TrySetResult ignores later results
        /// once the task is done.
        /// </summary>
        public TaskCompletionSource<PermissionResultData> PermissionResultTask { get; set; }

        public SensorServiceConnectableActivity()
        {
            this.serviceConnection = new SensorServiceConnection(this);
        }

        internal SensorServiceConnection ServiceConnection => this.serviceConnection;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var intent = new Intent(this, typeof(SensorService));
            // AutoCreate starts the service if it is not already running, so the binding can
            // succeed.
            this.BindService(intent, this.serviceConnection, Bind.AutoCreate);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Unbinds only when a binder was actually received.
            if (this.serviceConnection.IsBound)
            {
                this.UnbindService(this.serviceConnection);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            // Example: on first start the service is not yet bound, so the flag is set and
            // OnServiceConnected runs the hook later; on a later restart the binding already
            // exists and the hook runs at once.
            if (this.serviceConnection.IsBound)
            {
                this.OnPostConnectStart();
                return;
            }

            this.needsPostConnectStart = true;
        }

        /// <summary>
        /// Override point for work that needs both a started activity and a connected service.
        /// </summary>
        protected virtual void OnPostConnectStart()
        { }

        protected override void OnStop()
        {
            base.OnStop();
            this.needsPostConnectStart = false;
        }

        public virtual void OnServiceConnected(ISensorServiceBinder binder)
        {
            this.binder = binder;
            if (this.needsPostConnectStart)
            {
                this.needsPostConnectStart = false;
                this.OnPostConnectStart();
            }
        }

        public void OnServiceDisconnected()
        { }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            // Does nothing when no task is waiting.
            this.PermissionResultTask?.TrySetResult(new PermissionResultData(requestCode, permissions, grantResults));
        }
    }

    internal class SensorServiceConnection : Java.Lang.Object, IServiceConnection
    {
        private readonly ISensorServiceConnectable connectable;

        public SensorServiceConnection(ISensorServiceConnectable connectable)
        {
            this.connectable = connectable;
        }

        /// <summary>
        /// Bound means a binder has been received from OnServiceConnected.
        /// </summary>
        public bool IsBound => this.Binder != null;
        public ISensorServiceBinder Binder { get; private set; }

        public void OnServiceConnected(ComponentName name, Android.OS.IBinder service)
        {
            // The service object must implement ISensorServiceBinder, or this cast throws.
            this.Binder = (ISensorServiceBinder)service;
            this.connectable.OnServiceConnected(this.Binder);
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            this.connectable.OnServiceDisconnected();
        }
    }

    internal class NamedItemAdapter<TItem> : BaseAdapter
    {
        private readonly Activity activity;
        private readonly IReadOnlyList<TItem> items;
        private readonly INameSelector<TItem> nameSelector;

        public NamedItemAdapter(Activity activity, IReadOnlyList<TItem> items, INameSelector<TItem> nameSelector)
        {
            this.activity = activity;
            this.items = items;
            this.nameSelector = nameSelector;
        }

        public override int Count => this.items.Count;

        /// <summary>
        /// Returns no item object; GetView reads the list directly by position.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Reuses a recycled row when given one and inflates the built-in single-text row only
            // otherwise.
            if (convertView == null)
            {
                convertView = this.activity.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem1, parent, false);
            }

            string name = this.nameSelector.GetName(this.items[position]);
            convertView.FindViewById<TextView>(Android.Resource.Id.Text1).Text = name;

            return convertView;
        }
    }

    internal class StringListAdapter : SimpleStringAdapter
    {
        private readonly IReadOnlyList<string> strs;

        public StringListAdapter(Activity activity, IReadOnlyList<string> strs) : base(activity)
        {
            this.strs = strs;
        }

        /// <summary>
        /// Row count comes straight from the list, so it follows the list's current size.
        /// </summary>
        public override int Count => this.strs.Count;

        public override string GetItemText(int position)
        {
            return this.strs[position];
        }
    }
}
