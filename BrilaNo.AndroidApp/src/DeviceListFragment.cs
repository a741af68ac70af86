/*
 * Shows the list of devices from a device-list model and drives the options menu. Menu titles come
 * from the model's actions and the shared string resources. Each menu choice either runs a model
 * action, passing this fragment, or starts a separate activity. The list entries come straight
 * from the model's Entries collection, and the fragment hands itself to the base class as the
 * view.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Android.Runtime;
using Android.Graphics.Drawables;
using System.Collections.ObjectModel;
using Android.Bluetooth;
using Android.Content.PM;
using X = BrilaNo.CommonResources.Properties;
using BrilaNo.UIModel;
using Calrira.Utilities;

namespace BrilaNo.AndroidApp
{
	public class DeviceListFragment : ListFragmentBase<IDeviceListView<IAndroidSensorModel>>
	{
		private readonly IDeviceListModel<IAndroidSensorModel> model;

		public DeviceListFragment(IDeviceListModel<IAndroidSensorModel> model)
		{
			this.model = model;
		}

		/// <summary>
		/// For the fragment manager's restore; ContentActivity replaces such a fragment.
		/// </summary>
		public DeviceListFragment()
		{
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// Without this, Android does not call OnCreateOptionsMenu or OnOptionsItemSelected for
			// this fragment.
			this.SetHasOptionsMenu(true);
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			inflater.Inflate(Resource.Menu.DeviceList, menu);
			menu.FindItem(Resource.Id.networkscan).SetTitle(this.model.NetworkScanAction.Name);
			menu.FindItem(Resource.Id.addNewConnection).SetTitle(this.model.AddNewConnectionAction.Name);
			menu.FindItem(Resource.Id.sessionlist).SetTitle(X.Resources.SessionList);
			menu.FindItem(Resource.Id.about).SetTitle(X.Resources.About);
			menu.FindItem(Resource.Id.help).SetTitle(X.Resources.Help);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Resource.Id.networkscan: //--Scan button
				{
					// The Bluetooth permission request is awaited before the scan action runs, so
					// the scan starts only once the request has completed. The handler returns
					// true without waiting for either.
					RunAsyncContainer.RunAsync(async () =>
					{
						await RequestBluetoothPermission();
						await this.model?.NetworkScanAction.Run(this);
					});
					return true;
				}
				case Resource.Id.addNewConnection:
				{
					// The action is started but not awaited, so the menu handler returns at once.
					this.model?.AddNewConnectionAction.Run(this); //--AddNewConnection button
					return true;
				}
				case Resource.Id.sessionlist:
				{
					this.StartActivity(new Intent(this.Activity, typeof(SessionListActivity)));
					return true;
				}
				case Resource.Id.help:
				{
					this.StartActivity(new Intent(this.Activity, typeof(HelpActivity)));
					return true;
				}
				case Resource.Id.about:
				{
					this.StartActivity(new Intent(this.Activity, typeof(AboutActivity)));
					return true;
				}

				// Ids not listed here are left to the base implementation.
				default:
					return base.OnOptionsItemSelected(item);
			}
		}

		protected override IDeviceListView<IAndroidSensorModel> ToView()
		{
			return this;
		}

		protected override ObservableCollection<ListGroup<IDeviceListView<IAndroidSensorModel>>> Entries
		{
			get { return this.model.Entries; }
		}
	}
}
