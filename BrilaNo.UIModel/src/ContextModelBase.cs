using System.Threading.Tasks;
using System.ComponentModel;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
	/// <summary>
	/// Declares the context contract over a sensor model type and routes the IContextModelImpl
	/// logging calls to internal abstract methods. Subclasses therefore override the internal
	/// methods, and the interface members stay unreachable except through that interface.
	/// </summary>
	public abstract class ContextModelBase<TSensorModel> : IContextModel<TSensorModel>, IContextModelImpl
		where TSensorModel : ISensorModel
	{
		public abstract IDeviceListModel<TSensorModel> DeviceList { get; }

		public abstract ISessionListModel<TSensorModel> SessionList { get; }

		public abstract ISystemData SystemData { get; }

		public abstract Task<SessionManager> SessionManagerTask { get; }

		public abstract int NumSensorsLogging { get; }

		public abstract Task<TSensorModel> CreateSensorModel(SensorBase sensor);

		public abstract void Dispose();

		public abstract void StopUpdates();

		public abstract event PropertyChangedEventHandler PropertyChanged;

		internal abstract void AddLoggedSensor(SensorModelData sensorModelData);
		internal abstract void RemovedLoggedSensor(SensorModelData sensorModelData);

		void IContextModelImpl.AddLoggedSensor(SensorModelData sensorModelData) =>
			AddLoggedSensor(sensorModelData);

		/// <summary>
		/// The interface method RemoveLoggedSensor forwards to the method named
		/// RemovedLoggedSensor.
		/// </summary>
		void IContextModelImpl.RemoveLoggedSensor(SensorModelData sensorModelData) =>
			RemovedLoggedSensor(sensorModelData);
	}
}
