/*
 * Wires a sensor manager and system data into a device list, a session list and a session manager
 * that is created asynchronously. It counts logging sensors in a hash set and raises a change for
 * NumSensorsLogging only when the set's membership actually changes. Dispose releases only the
 * device list, and StopUpdates does nothing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
	public abstract class ContextModel<TSensorModel> : ContextModelBase<TSensorModel>
		where TSensorModel : ISensorModel
	{
		public ContextModel(ISensorManager manager, ISystemData systemData,
			IEnumerable<IDeviceScanner> scanners)
		{
			this.manager    = manager;
			SystemData      = systemData;
			// The creation task is stored rather than awaited, so the constructor returns before
			// the session manager is ready.
			SessionManagerTask = SessionManager.Create(systemData);

			// The device list gets this context and a remembered-device handler built from the
			// manager's connection-info factories and the system data.
			deviceList = new DeviceListModel<TSensorModel>(this, manager, scanners,
				new RememberedDeviceHandler(manager.ConnectionInfoFactories, SystemData));
			SessionList = new SessionListModel<TSensorModel>(this);
		}

		public sealed override ISystemData SystemData { get; }

		public sealed override Task<SessionManager> SessionManagerTask { get; }

		public sealed override int NumSensorsLogging => loggingSensors.Count;

		public sealed override IDeviceListModel<TSensorModel> DeviceList => deviceList;
		public sealed override ISessionListModel<TSensorModel> SessionList { get; }

		internal sealed override void AddLoggedSensor(SensorModelData sensorModelData)
		{
			// HashSet.Add returns false for a duplicate, so adding the same sensor twice raises no
			// event and leaves the count unchanged.
			if (loggingSensors.Add(sensorModelData))
				PropertyChanged?.Invoke(this,
					new PropertyChangedEventArgs(nameof(NumSensorsLogging)));
		}

		internal sealed override void RemovedLoggedSensor(SensorModelData sensorModelData)
		{
			// Removing a sensor that is not in the set returns false and raises nothing.
			if (loggingSensors.Remove(sensorModelData))
				PropertyChanged?.Invoke(this,
					new PropertyChangedEventArgs(nameof(NumSensorsLogging)));
		}

		public sealed override void Dispose()
		{
			deviceList.Dispose();
		}

		public sealed override void StopUpdates()
		{
		}

		public override event PropertyChangedEventHandler PropertyChanged;

		private readonly ISensorManager manager;

		private readonly DeviceListModel<TSensorModel> deviceList;

		private readonly HashSet<SensorModelData> loggingSensors =
			new HashSet<SensorModelData>();
	}
}
