/*
 * Keeps three grouped lists for a device UI: live sensors from the sensor manager, remembered
 * connections loaded from and saved through the remembered-device handler, and devices reported by
 * scanners. Handlers wired in the constructor add and remove sensor entries as the manager reports
 * them. A remembered entry is disabled while a new live sensor's connection matches it, and
 * re-enabled when such a sensor is removed. Adding a remembered connection waits for the initial
 * load, then saves the whole remembered list. Dispose unhooks the same handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.Utilities;

namespace BrilaNo.UIModel {
	public sealed partial class DeviceListModel<TSensorModel> : IDeviceListModel<TSensorModel>, IDisposable where TSensorModel : ISensorModel {
		/// <summary>
		/// Groups, actions and the Entries collection all exist before any event is hooked, so a
		/// handler that fires at once already finds its target group.
		/// </summary>
		public DeviceListModel(ContextModelBase<TSensorModel> contextModel, ISensorManager sensorManager, IEnumerable<IDeviceScanner> scanners, IRememberedDeviceHandler rememberedDeviceHandler) {
			this.contextModel = contextModel;
			this.sensorManager = sensorManager;
			// Null scanners are dropped and the result is copied into a list, so Dispose unhooks
			// exactly the scanners that are hooked below.
			this.scanners = scanners.Where(scanner => scanner != null).ToList();
			this.AddNewConnectionAction = new AddNewConnectionActionClass(this);
			this.NetworkScanAction = new NetworkScanActionClass(this);
			this.rememberedDeviceHandler = rememberedDeviceHandler;
			this.sensorGroup = new ListGroup<IDeviceListView<TSensorModel>>(BrilaNo.UIModel.Properties.Resources.SensorGroupName);
			this.rememberedDevicesGroup = new ListGroup<IDeviceListView<TSensorModel>>(BrilaNo.UIModel.Properties.Resources.RememberedDevicesName);
			this.foundDevicesGroup = new ListGroup<IDeviceListView<TSensorModel>>(BrilaNo.UIModel.Properties.Resources.FoundDevicesName);
			// Entries holds the groups in this fixed order: sensors, remembered devices, found
			// devices.
			this.Entries = new ObservableCollection<ListGroup<IDeviceListView<TSensorModel>>> { this.sensorGroup, this.rememberedDevicesGroup, this.foundDevicesGroup };
			// Sensor events are hooked before the load starts. A sensor added before the
			// remembered entries arrive cannot disable its matching entry, because AddSensorEntry
			// only looks at entries already in the group.
			sensorManager.SensorAdded += this.SensorManager_SensorAdded;
			sensorManager.SensorRemoved += this.SensorManager_SensorRemoved;
			foreach (IDeviceScanner scanner in this.scanners) {
				scanner.DeviceFound += this.Scanner_DeviceFound;
			}
			// The load starts here and is not awaited. Code that adds a remembered entry awaits it
			// first, so the loaded entries come first and the list it saves includes them.
			this.InitializationTask = CreateInitializationTask();
		}

		private readonly ContextModelBase<TSensorModel> contextModel;
		public ContextModelBase<TSensorModel> ContextModel {
			get {
				return this.contextModel;
			}
		}

		public Task InitializationTask { get; private set; }
		private void SensorManager_SensorAdded(object sender, SensorAddEventArgs e) {
			this.AddSensorEntry(e.Sensor);
		}
		private void SensorManager_SensorRemoved(object sender, SensorRemoveEventArgs e) {
			this.RemoveSensorEntry(e.Sensor);
		}
		private readonly ISensorManager sensorManager;
		private readonly IEnumerable<IDeviceScanner> scanners;
		/// <summary>
		/// Appends one remembered entry per loaded connection, in the order the handler returns
		/// them. A failed load faults InitializationTask, and the fault reaches whoever awaits it.
		/// </summary>
		private async Task CreateInitializationTask() {
			List<IConnectionInfo> rememberedDevices = await this.rememberedDeviceHandler.LoadRememberedDevices();
			foreach (IConnectionInfo connData in rememberedDevices) {
				this.AddConnectionInfoEntry(connData);
			}
		}
		public ObservableCollection<ListGroup<IDeviceListView<TSensorModel>>> Entries { get; private set; }
		public IUIAction<IDeviceListView<TSensorModel>> AddNewConnectionAction { get; private set; }
		public IUIAction<IDeviceListView<TSensorModel>> NetworkScanAction { get; private set; }
		public void OpenSensorView(IDeviceListView<TSensorModel> view, TSensorModel sensor) {
			view.OpenSensorView(sensor);
		}
		/// <summary>
		/// Returns the existing entry when a sensor compares equal with ==, so a repeated add
		/// yields no second entry. Remembered entries are only disabled on the path that creates a
		/// new entry.
		/// </summary>
		internal SensorEntry<TSensorModel> AddSensorEntry(Sensor sensor) {
			foreach (var entry in this.sensorGroup.Items) {
				SensorEntry<TSensorModel> sensorEntry = entry as SensorEntry<TSensorModel>;
				if (sensorEntry == null) {
					continue;
				}

				if (sensorEntry.Sensor == sensor) {
					return sensorEntry;
				}
			}

			SensorEntry<TSensorModel> newEntry = new SensorEntry<TSensorModel>(this, sensor, this.contextModel.CreateSensorModel(sensor));
			this.sensorGroup.Items.Add(newEntry);
			// Only streams that carry connection info can be matched against remembered devices.
			// For any other stream the remembered entries are left as they are.
			IConnectionSensorStream connStream = sensor.Stream as IConnectionSensorStream;
			if (connStream != null) {
				foreach (DeviceInfoEntryBase<TSensorModel> item in this.rememberedDevicesGroup.Items.OfType<DeviceInfoEntryBase<TSensorModel>>()) {
					if (item.DeviceInfo.IsSameDevice(connStream.ConnectionInfo)) {
						item.SetEnabled(false);
					}
				}
			}
			return newEntry;
		}
		private void RemoveSensorEntry(Sensor sensor) {
			// Removes every matching entry. After RemoveAt the next item has moved into slot i, so
			// i is decremented to avoid skipping it.
			for (Int32 i = 0; i < this.sensorGroup.Items.Count; i++) {
				SensorEntry<TSensorModel> sensorEntry = this.sensorGroup.Items[i] as SensorEntry<TSensorModel>;
				if (sensorEntry == null) {
					continue;
				}
				if (sensorEntry.Sensor == sensor) {
					this.sensorGroup.Items.RemoveAt(i);
					i--;
				}
			}
			IConnectionSensorStream connStream = sensor.Stream as IConnectionSensorStream;
			if (connStream != null) {
				foreach (DeviceInfoEntryBase<TSensorModel> item in this.rememberedDevicesGroup.Items.OfType<DeviceInfoEntryBase<TSensorModel>>()) {
					if (item.DeviceInfo.IsSameDevice(connStream.ConnectionInfo)) {
						item.SetEnabled(true);
					}
				}
			}
		}
		private void AddConnectionInfoEntry(IConnectionInfo connData) {
			ConnectionInfoEntryRemembered<TSensorModel> entry = new ConnectionInfoEntryRemembered<TSensorModel>(this, connData);
			this.rememberedDevicesGroup.Items.Add(entry);
		}
		/// <summary>
		/// Matches by reference, not by IsSameDevice, and replaces the entry at the same index, so
		/// its position in the list is kept. The list is saved even when nothing matched.
		/// </summary>
		internal async Task ReplaceConnectionInfoEntry(IConnectionInfo connectionInfo, IConnectionInfo newConnectionInfo) {
			for (int i = this.rememberedDevicesGroup.Items.Count - 1; i >= 0; i--) {
				DeviceInfoEntryBase<TSensorModel> item = this.rememberedDevicesGroup.Items[i] as DeviceInfoEntryBase<TSensorModel>;
				if (object.ReferenceEquals(item?.DeviceInfo, connectionInfo)) {
					this.rememberedDevicesGroup.Items[i] = new ConnectionInfoEntryRemembered<TSensorModel>(this, newConnectionInfo);
				}
			}
			await this.SaveRememberedDevices();
		}
		/// <summary>
		/// The loop runs backwards so RemoveAt never shifts an item that has not been visited yet.
		/// Every entry holding this exact instance is removed before the save.
		/// </summary>
		internal async Task RemoveConnectionInfoEntry(IConnectionInfo connData) {
			for (int i = this.rememberedDevicesGroup.Items.Count - 1; i >= 0; i--) {
				DeviceInfoEntryBase<TSensorModel> item = this.rememberedDevicesGroup.Items[i] as DeviceInfoEntryBase<TSensorModel>;
				if (object.ReferenceEquals(item?.DeviceInfo, connData)) {
					this.rememberedDevicesGroup.Items.RemoveAt(i);
				}
			}
			await this.SaveRememberedDevices();
		}
		/// <summary>
		/// Entries in the found group are never persisted. They live only in memory.
		/// </summary>
		private void AddFoundDeviceInfoEntry(IRemoteDeviceInfo info) {
			var entry = new DeviceInfoEntryFound<TSensorModel>(this, info);
			this.foundDevicesGroup.Items.Add(entry);
		}
		/// <summary>
		/// Removes by reference identity, running backwards for the same reason as
		/// RemoveConnectionInfoEntry.
		/// </summary>
		internal void RemoveFoundDeviceInfoEntry(IRemoteDeviceInfo info) {
			for (int i = this.foundDevicesGroup.Items.Count - 1; i >= 0; i--) {
				var item = this.foundDevicesGroup.Items[i] as DeviceInfoEntryBase<TSensorModel>;
				if (object.ReferenceEquals(item?.DeviceInfo, info)) {
					this.foundDevicesGroup.Items.RemoveAt(i);
				}
			}
		}
		internal async Task RememberDevice(IConnectionInfo info) {
			await this.InitializationTask;
			this.AddConnectionInfoEntry(info);
			await this.SaveRememberedDevices();
		}
		private async Task SaveRememberedDevices() {
			// Cast requires every item in the remembered group to be a
			// ConnectionInfoEntryRemembered, which is the only entry type this class puts there.
			// The sequence is lazy, so it is read only when the handler enumerates it.
			await this.rememberedDeviceHandler.SaveRememberedDevices(this.rememberedDevicesGroup.Items.Cast<ConnectionInfoEntryRemembered<TSensorModel>>().Select(connInfo => connInfo.ConnectionInfo));
		}
		private readonly IRememberedDeviceHandler rememberedDeviceHandler;
		/// <summary>
		/// Only the event subscriptions are undone. InitializationTask and any scan in progress
		/// keep running.
		/// </summary>
		public void Dispose() {
			this.sensorManager.SensorAdded -= this.SensorManager_SensorAdded;
			this.sensorManager.SensorRemoved -= this.SensorManager_SensorRemoved;
			foreach (IDeviceScanner scanner in this.scanners) {
				scanner.DeviceFound -= this.Scanner_DeviceFound;
			}
		}
		#region Entries
		private readonly ListGroup<IDeviceListView<TSensorModel>> sensorGroup;
		private readonly ListGroup<IDeviceListView<TSensorModel>> rememberedDevicesGroup;
		private readonly ListGroup<IDeviceListView<TSensorModel>> foundDevicesGroup;
		#endregion
		#region Actions
		private sealed class AddNewConnectionActionClass : IUIAction<IDeviceListView<TSensorModel>> {
			public AddNewConnectionActionClass(DeviceListModel<TSensorModel> parent) {
				this.parent = parent;
			}
			public string Name {
				get {
					return BrilaNo.UIModel.Properties.Resources.AddConnection;
				}
			}
			public string ShortName {
				get {
					return BrilaNo.UIModel.Properties.Resources.AddConnection;
				}
			}
			public bool IsDestructive {
				get { return false; }
			}
			/// <summary>
			/// Flow: pick a connection factory, then edit its properties, then create the
			/// connection and remember it. A cancelled choice, a declined editor, or properties
			/// that are not valid each end the action with nothing added and nothing saved.
			/// </summary>
			public async Task Run(IDeviceListView<TSensorModel> view) {
				Option<IConnectionInfoFactory> choice = await view.ShowChoiceDialog<IConnectionInfoFactory>(BrilaNo.UIModel.Properties.Resources.ChooseConnectionType, this.parent.sensorManager.ConnectionInfoFactories.ToList(), ConnectionTypeChoiceNameSelector.Instance);
				if (choice.HasValue) {
					IConnectionInfoFactory factory = choice.Value;
					ConnectionInfoPropertyEditorModel propModel = new ConnectionInfoPropertyEditorModel(factory, null);
					Boolean ok = await view.EditProperties(propModel);
					if (ok) {
						if (propModel.IsValid) {
							IConnectionInfo newConnInfo = factory.Create(propModel.ToFieldValues());
							// Waiting here puts the new entry after the loaded ones, so the save
							// that follows includes them.
							await this.parent.InitializationTask;
							this.parent.AddConnectionInfoEntry(newConnInfo);
							await this.parent.SaveRememberedDevices();
						}
					}
				}
			}
			private readonly DeviceListModel<TSensorModel> parent;
		}
		private sealed class NetworkScanActionClass : IUIAction<IDeviceListView<TSensorModel>> {
			public NetworkScanActionClass(DeviceListModel<TSensorModel> parent) {
				this.parent = parent;
			}
			public string Name {
				get {
					return BrilaNo.UIModel.Properties.Resources.NetworkScan;
				}
			}
			public string ShortName {
				get {
					return BrilaNo.UIModel.Properties.Resources.NetworkScan;
				}
			}
			public bool IsDestructive {
				get { return false; }
			}
			public async Task Run(IDeviceListView<TSensorModel> view) {
				// Runs all scanners in parallel and finishes when the last one does; results
				// arrive through DeviceFound, not through this task. A faulting scanner makes the
				// returned task fault. A scan asked for while one runs is ignored, and the found
				// group shows its loading indicator meanwhile.
				if (this.isScanning) {
					return;
				}
				// The flag belongs to this action instance, which the model creates once. A second
				// Run made before the first finishes returns at once with no scan.
				this.isScanning = true;
				this.parent.foundDevicesGroup.ShowLoadingIndicator = true;
				try {
					await Task.WhenAll(this.parent.scanners.Select(scanner => scanner.Scan()));
				} finally {
					// Runs even when a scanner faults, so the indicator clears and a later scan is
					// not blocked.
					this.isScanning = false;
					this.parent.foundDevicesGroup.ShowLoadingIndicator = false;
				}
			}
			private bool isScanning;
			private readonly DeviceListModel<TSensorModel> parent;
		}
		private class ConnectionTypeChoiceNameSelector : INameSelector<IConnectionInfoFactory> {
			public static readonly ConnectionTypeChoiceNameSelector Instance = new ConnectionTypeChoiceNameSelector();
			/// <summary>
			/// Supplies the label for each factory shown in the connection-type choice dialog.
			/// </summary>
			public String GetName(IConnectionInfoFactory choice) {
				return choice.Name;
			}
		}
		#endregion
		#region SensorModels
		private readonly Dictionary<Sensor, Task<SensorModelData>> sensorModels = new Dictionary<Sensor, Task<SensorModelData>>();
		#endregion
	}
}
