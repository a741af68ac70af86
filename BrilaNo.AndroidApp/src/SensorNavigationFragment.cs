/*
 * Shows one sensor's navigation drawer list, options menu and two side panels, and keeps them in
 * step with the sensor model. OnStart subscribes to the model's property and collection events and
 * OnStop removes the same handlers. Those handlers restyle the title, toggle menu items, reload
 * panels or invalidate the options menu so OnCreateOptionsMenu rebuilds it from the model. Menu
 * picks and drawer clicks go to action, mode or entry objects on the model, which receive this
 * fragment as their argument. Two PanelContentManager instances swap child fragments into the
 * panel containers, and MultiSelectHandler runs the contextual action mode for selecting several
 * drawer entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

using X = BrilaNo.CommonResources.Properties;
using BrilaNo.UIModel;
using Calrira.Utilities;

using Java.Lang;

using static Android.Views.ActionMode;
using static Android.Widget.AbsListView;

namespace BrilaNo.AndroidApp
{
	/// <summary>
	/// Raises PropertyChanged for FormattedTitle so a host can redraw its title, and re-raises the
	/// model's CloseDrawer with this fragment as sender.
	/// </summary>
	internal class SensorNavigationFragment : ActionQueueFragment, INotifyPropertyChanged
	{
		private readonly IAndroidSensorModel sensor;

		private ListView drawerList;

		private DrawerAdapter drawerAdapter;
		private ICharSequence formattedTitleValue;


		private IMenuItem pauseMenuItem;

		private IMenuItem resumeMenuItem;

		private IMenuItem loadPresetMenuItem;

		private IMenuItem startLoggingMenuItem;

		private IMenuItem stopLoggingMenuItem;

		private readonly PanelContentManager leftPanelManager;

		private readonly PanelContentManager rightPanelManager;

		/// <summary>
		/// Filled while the options menu is built, so OnOptionsItemSelected can map a picked item
		/// back to its mode; cleared before each rebuild so items from an old menu do not pile up.
		/// </summary>
		private Dictionary<IMenuItem, ISensorModeModel> sensorModeItems = new Dictionary<IMenuItem, ISensorModeModel>();
		/// <summary>
		/// Same lookup for device actions, whose items all share one default id and can only be
		/// told apart through this map.
		/// </summary>
		private Dictionary<IMenuItem, ISensorActionModel> deviceActionItems = new Dictionary<IMenuItem, ISensorActionModel>();

		public ICharSequence FormattedTitle
		{
			get => formattedTitleValue;
			private set
			{
				formattedTitleValue = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FormattedTitle)));
			}
		}

		public SensorNavigationFragment(IAndroidSensorModel sensor)
		{
			this.sensor = sensor;

			// Computed once here and recomputed in Sensor_PropertyChanged whenever Title or Status
			// changes.
			FormattedTitle = Helpers.ColorStringForStatus(sensor.Status, sensor.Title);

			// Panels are not loaded yet; OnStart hands each manager the model's current panel.
			leftPanelManager = new PanelContentManager(this, Resource.Id.drawerLeftContent);
			rightPanelManager = new PanelContentManager(this, Resource.Id.drawerRightContent);
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public event System.EventHandler CloseDrawer;

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Keeps this instance, with its sensor and panel managers, across configuration
			// changes; only the views are rebuilt in OnCreateView.
			RetainInstance = true;

			SetHasOptionsMenu(true);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.drawer_fragment, container, false);

			drawerList = view.FindViewById<ListView>(Resource.Id.drawer_list);

			drawerAdapter = new DrawerAdapter(this);

			drawerList.Adapter = drawerAdapter;

			drawerList.SetMultiChoiceModeListener(new MultiSelectHandler(this));

			drawerList.ItemClick += DrawerList_ItemClick;

			return view;
		}

		public override void OnDestroyView()
		{
			base.OnDestroyView();

			// These items belonged to the destroyed view's menu; nulling them makes the
			// null-conditional calls in OnStart and Sensor_PropertyChanged skip them until the
			// menu is created again.
			pauseMenuItem = null;
			resumeMenuItem = null;
			sensorModeItems.Clear();
			deviceActionItems.Clear();

			drawerList = null;
			drawerAdapter = null;
		}

		/// <summary>
		/// The fragment is retained, so this runs only when its screen is closed for good.
		/// </summary>
		public override void OnDestroy()
		{
			base.OnDestroy();
			sensor.ScreenClosed();
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			base.OnCreateOptionsMenu(menu, inflater);

			inflater.Inflate(Resource.Menu.sensor_actions, menu);

			pauseMenuItem = menu.FindItem(Resource.Id.menu_pause_updates);
			pauseMenuItem.SetTitle(X.Resources.Pause);
			// With a null sensor both defaults hide the item, so neither pause nor resume is
			// shown.
			pauseMenuItem.SetVisible(sensor?.UpdatesEnabled ?? false);

			resumeMenuItem = menu.FindItem(Resource.Id.menu_resume_updates);
			resumeMenuItem.SetTitle(X.Resources.Resume);
			resumeMenuItem.SetVisible(!(sensor?.UpdatesEnabled ?? true));

			loadPresetMenuItem = menu.FindItem(Resource.Id.menu_load_preset);
			loadPresetMenuItem.SetTitle(sensor?.LoadPresetAction.Name);

			startLoggingMenuItem = menu.FindItem(Resource.Id.menu_start_logging);
			startLoggingMenuItem.SetTitle(sensor?.StartLoggingAction.Name);
			// Comparing with false is true only for a non-null sensor that is not logging, so with
			// no sensor neither start nor stop appears.
			startLoggingMenuItem.SetVisible(sensor?.IsLogging == false);

			stopLoggingMenuItem = menu.FindItem(Resource.Id.menu_stop_logging);
			stopLoggingMenuItem.SetTitle(sensor?.StopLoggingAction.Name);
			stopLoggingMenuItem.SetVisible(sensor?.IsLogging ?? false);

			var shareMenuItem = menu.FindItem(Resource.Id.menu_share_reading);
			shareMenuItem.SetTitle(sensor.ShareReadingSnapshotAction.Name);

			var infoMenuItem = menu.FindItem(Resource.Id.menu_info);
			infoMenuItem.SetTitle(sensor.ShowSensorInfoAction.Name);

			// A mode submenu appears only with two or more modes; for example three modes give
			// three items in group 1, made exclusive below so just the selected mode shows a
			// check.
			if (sensor != null && sensor.Modes.Count > 1)
			{
				var modeMenu = menu.AddSubMenu(1, 0, 30, X.Resources.SensorMode);
				sensorModeItems.Clear();
				foreach (var mode in sensor.Modes)
				{
					var item = modeMenu.Add(1, 0, 0, mode.Name);
					item.SetChecked(mode.IsSelected);
					sensorModeItems.Add(item, mode);
				}
				modeMenu.SetGroupCheckable(1, true, true);
			}

			// Device actions get a submenu as soon as one exists; items are added by title only.
			if (sensor != null && sensor.SensorActions.Count > 0)
			{
				var deviceMenu = menu.AddSubMenu(0, 0, 30, X.Resources.DeviceActions);
				deviceActionItems.Clear();
				foreach (var action in sensor.SensorActions)
				{
					var item = deviceMenu.Add(action.Name);
					deviceActionItems.Add(item, action);
				}
			}
		}

		public override void OnStart()
		{
			base.OnStart();

			// Tells the model whether the right panel container exists and is visible in the
			// current layout.
			sensor.ShowRightPanel = rightPanelManager.CheckForContainer();

			sensor.PropertyChanged += Sensor_PropertyChanged;

			sensor.CloseDrawer += Sensor_CloseDrawer;

			pauseMenuItem?.SetVisible(sensor.UpdatesEnabled);
			resumeMenuItem?.SetVisible(!sensor.UpdatesEnabled);

			startLoggingMenuItem?.SetVisible(!sensor.IsLogging);
			stopLoggingMenuItem?.SetVisible(sensor.IsLogging);

			sensor.DrawerEntries.CollectionChanged += DrawerEntries_CollectionChanged;
			// Entries may have changed while the fragment was stopped and not listening.
			drawerAdapter.NotifyDataSetChanged();

			foreach (var mode in sensor.Modes)
			{
				mode.PropertyChanged += Mode_PropertyChanged;
			}

			sensor.SensorActions.CollectionChanged += SensorActions_CollectionChanged;

			// Forces OnCreateOptionsMenu to run again so submenus and logging items match the
			// model as it is now.
			Activity.InvalidateOptionsMenu();

			// LoadPanel does nothing when given the same panel object it last loaded, so calling
			// it on every start only changes fragments when the content differs.
			leftPanelManager.LoadPanel(sensor.LeftPanel);
			rightPanelManager.LoadPanel(sensor.RightPanel);
		}

		public override void OnStop()
		{
			base.OnStop();

			sensor.PropertyChanged -= Sensor_PropertyChanged;

			sensor.CloseDrawer -= Sensor_CloseDrawer;

			sensor.DrawerEntries.CollectionChanged -= DrawerEntries_CollectionChanged;

			foreach (var mode in sensor.Modes)
			{
				mode.PropertyChanged -= Mode_PropertyChanged;
			}
			sensor.SensorActions.CollectionChanged -= SensorActions_CollectionChanged;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Resource.Id.menu_pause_updates:
					if (sensor != null)
						sensor.UpdatesEnabled = false;
					return true;
				case Resource.Id.menu_resume_updates:
					if (sensor != null)
						sensor.UpdatesEnabled = true;
					return true;
				case Resource.Id.menu_load_preset:
					sensor?.LoadPresetAction.Run(this);
					return true;
				case Resource.Id.menu_start_logging:
					StartLogging();
					return true;
				case Resource.Id.menu_stop_logging:
					sensor?.StopLoggingAction.Run(this);
					return true;
				case Resource.Id.menu_share_reading:
					sensor?.ShareReadingSnapshotAction.Run(this);
					return true;
				case Resource.Id.menu_info:
					sensor?.ShowSensorInfoAction.Run(this);
					return true;
				default:
					// Items without a fixed resource id are looked up in the two maps, device
					// actions first, then modes.
					if (deviceActionItems.TryGetValue(item, out var deviceAction))
					{
						deviceAction.Run(this);
						return true;
					}
					if (sensorModeItems.TryGetValue(item, out var mode))
					{
						mode.SwitchTo(this);
						return true;
					}
					return base.OnOptionsItemSelected(item);
			}
		}

		/// <summary>
		/// Logging starts only after the file system permission request returns true; a refusal
		/// just returns.
		/// </summary>
		private async void StartLogging()
		{
			if (!await RequestFileSystemPermission())
				return;

			await sensor?.StartLoggingAction.Run(this);
		}

		private void DrawerEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			drawerAdapter.NotifyDataSetChanged();
		}

		/// <summary>
		/// A change in mode selection or in the action list rebuilds the menu so check marks and
		/// submenu items match the model.
		/// </summary>
		private void Mode_PropertyChanged(object sender, PropertyChangedEventArgs e) => Activity?.InvalidateOptionsMenu();
		private void SensorActions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Activity?.InvalidateOptionsMenu();

		private void Sensor_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch(e.PropertyName)
			{
				// Title and Status both fall through to the same recompute.
				case nameof(sensor.Title):
				case nameof(sensor.Status):
					FormattedTitle = Helpers.ColorStringForStatus(sensor.Status, sensor.Title);
					break;
				case nameof(sensor.UpdatesEnabled):
					pauseMenuItem?.SetVisible(sensor.UpdatesEnabled);
					resumeMenuItem?.SetVisible(!sensor.UpdatesEnabled);
					break;
				case nameof(sensor.LeftPanel):
					leftPanelManager.LoadPanel(sensor.LeftPanel);
					break;
				case nameof(sensor.RightPanel):
					rightPanelManager.LoadPanel(sensor.RightPanel);
					break;
				// Rather than toggling the two logging items here, the whole menu is rebuilt and
				// their visibility comes from OnCreateOptionsMenu.
				case nameof(sensor.IsLogging):
					Activity?.InvalidateOptionsMenu();
					break;
			}
		}

		private void Sensor_CloseDrawer(object sender, System.EventArgs e)
		{
			CloseDrawer?.Invoke(this, e);
		}

		private async void DrawerList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// The click position indexes straight into DrawerEntries, the same list the adapter
			// counts and draws, so positions line up.
			await sensor.DrawerEntries[e.Position].OnPress(this);
		}

		/// <summary>
		/// Reads every row live from the model's DrawerEntries; GetItem returns null and ids are
		/// just positions, so changes reach the list only through NotifyDataSetChanged.
		/// </summary>
		private class DrawerAdapter : BaseAdapter
		{
			private readonly SensorNavigationFragment frag;

			public DrawerAdapter(SensorNavigationFragment frag)
			{
				this.frag = frag;
			}

			public override int Count => frag.sensor?.DrawerEntries.Count ?? 0;

			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			/// <summary>
			/// Returning false makes the list ask IsEnabled per row, so header entries cannot be
			/// clicked or checked.
			/// </summary>
			public override bool AreAllItemsEnabled() => false;

			public override bool IsEnabled(int position) => !frag.sensor.DrawerEntries[position].IsHeader;

			public override bool HasStableIds => false;

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// A recycled row is reused when offered; the typeface is set in both branches
				// because a recycled row may have been drawn as a header.
				if (convertView == null)
					convertView = frag.Activity.LayoutInflater.Inflate(Resource.Layout.drawer_list_item, parent, false);

				var textView = convertView.FindViewById<TextView>(Resource.Id.drawer_item_text);

				var entry = frag.sensor.DrawerEntries[position];

				textView.Text = entry.Name;

				if (entry.IsHeader)
				{
					textView.Typeface = Typeface.DefaultBold;
				}
				else
				{
					textView.Typeface = Typeface.Default;
				}

				return convertView;
			}
		}

		/// <summary>
		/// Holds at most one child fragment in its container, plus a weak reference to the panel
		/// model last shown, used only to compare by reference.
		/// </summary>
		private sealed class PanelContentManager
		{
			private readonly SensorNavigationFragment parent;

			private readonly int containerId;
			
			private Fragment fragment;

			private WeakReference<IPanelContentModel> panelContent
				= new WeakReference<IPanelContentModel>(null);

			public PanelContentManager(SensorNavigationFragment parent, int containerId)
			{
				this.parent = parent;
				this.containerId = containerId;
			}

			public bool CheckForContainer()
			{
				var container = parent.Activity.FindViewById(containerId);
				return container != null && container.Visibility == ViewStates.Visible;
			}

			public void LoadPanel(IPanelContentModel panel)
			{
				if (!ReferenceEquals(panel, panelContent.GetTargetOrDefault()))
				{
					// A null panel removes the current fragment, if any, and leaves the container
					// empty.
					if (panel == null)
					{
						if (fragment != null)
						{
							parent.FragmentManager.BeginTransaction()
								.Remove(fragment)
								.Commit();
							fragment = null;
						}
					}
					else
					{
						// The panel chooses its own fragment type by accepting the factory as a
						// visitor.
						var newFragment = panel.Visit(new PanelFragmentFactory(parent));

						// The first fragment is added; later ones use Replace, which removes
						// whatever the container holds.
						if (fragment == null)
						{
							parent.FragmentManager.BeginTransaction()
								.Add(containerId, newFragment)
								.Commit();
						}
						else
						{
							parent.FragmentManager.BeginTransaction()
								.Replace(containerId, newFragment)
								.Commit();
						}

						fragment = newFragment;
					}

					// Recorded even when null, so a later non-null panel is seen as new and
					// loaded.
					panelContent.SetTarget(panel);
				}
			}
		}

		/// <summary>
		/// OnCreateActionMode builds a fresh selection model from the sensor and subscribes to it;
		/// OnDestroyActionMode unsubscribes and clears it, so model is non-null only while an
		/// action mode is active.
		/// </summary>
		private class MultiSelectHandler : Java.Lang.Object, Android.Widget.AbsListView.IMultiChoiceModeListener, ICallback
		{
			private readonly SensorNavigationFragment parent;

			private IDrawerListMultiSelectModel model;
			private ActionMode mode;

			public MultiSelectHandler(SensorNavigationFragment parent)
			{
				this.parent = parent;
			}

			public void OnItemCheckedStateChanged(ActionMode mode, int position, long id, bool @checked)
			{
				// Each check or uncheck is forwarded with its entry, found by the same position
				// the adapter used.
				model.SetDrawerEntrySelected(parent.sensor.DrawerEntries[position], @checked);
			}

			/// <summary>
			/// Yields checked positions in ascending order; for example, with rows 1 and 3 checked
			/// in a list of five it yields 1 then 3.
			/// </summary>
			private IEnumerable<int> SelectedIndexes()
			{
				var checkedPos = parent.drawerList.CheckedItemPositions;

				for (var position = 0; position < parent.drawerList.Count; position++)
				{
					if (checkedPos.Get(position))
						yield return position;
				}
			}

			public bool OnActionItemClicked(ActionMode mode, IMenuItem item)
			{
				switch (item.ItemId)
				{
					case Resource.Id.menu_delete:
						model.DeleteAction.Run(parent);
						return true;
					default:
						return false;
				}
			}

			public bool OnCreateActionMode(ActionMode mode, IMenu menu)
			{
				this.mode = mode;

				model = parent.sensor.CreateDrawerMultiSelectModel();
				model.PropertyChanged += Model_PropertyChanged;
				model.SelectionFinished += Model_SelectionFinished;
				mode.Title = model.Title;

				mode.MenuInflater.Inflate(Resource.Menu.drawer_context, menu);

				var deleteItem = menu.FindItem(Resource.Id.menu_delete);
				deleteItem.SetTitle(model.DeleteAction.Name);

				// Invalidating calls OnPrepareActionMode, which sets the delete item's enabled
				// state straight away.
				mode.Invalidate();
				return true;
			}

			public void OnDestroyActionMode(ActionMode mode)
			{
				model.PropertyChanged -= Model_PropertyChanged;
				model.SelectionFinished -= Model_SelectionFinished;
				this.mode = null;
				model = null;
			}

			public bool OnPrepareActionMode(ActionMode mode, IMenu menu)
			{
				var deleteItem = menu.FindItem(Resource.Id.menu_delete);

				var deleteEnabled = model.DeleteActionEnabled;
				deleteItem.SetEnabled(deleteEnabled);
				// A disabled delete icon is dimmed to alpha 130 of 255; an enabled one is fully
				// opaque.
				deleteItem.Icon.SetAlpha(deleteEnabled ? 255 : 130);

				return true;
			}

			private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				switch (e.PropertyName)
				{
					case nameof(model.Title):
						mode.Title = model.Title;
						break;
					// A change in DeleteActionEnabled only takes effect after OnPrepareActionMode
					// runs again, which Invalidate triggers.
					case nameof(model.DeleteActionEnabled):
						mode.Invalidate();
						break;
				}
			}

			/// <summary>
			/// When the model ends the selection, finishing the mode leads the framework to call
			/// OnDestroyActionMode, which releases the model.
			/// </summary>
			private void Model_SelectionFinished(object sender, System.EventArgs e)
			{
				mode.Finish();
			}
		}
	}
}
