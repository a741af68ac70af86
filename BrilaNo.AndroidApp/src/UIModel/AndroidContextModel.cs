using System.Collections.Generic;
using System.Threading.Tasks;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;

namespace BrilaNo.AndroidApp.UIModel {
	/// <summary>
	/// The context model of the Android app: each sensor gets an AndroidSensorModel over the
	/// platform-neutral sensor data.
	/// </summary>
	internal sealed class AndroidContextModel : ContextModel<IAndroidSensorModel> {
		public AndroidContextModel(ISensorManager manager, ISystemData systemData, IEnumerable<IDeviceScanner> scanners)
			: base(manager, systemData, scanners) {
		}

		public override async Task<IAndroidSensorModel> CreateSensorModel(SensorBase sensor) {
			return new AndroidSensorModel(await SensorModelData.Create(this, sensor));
		}
	}
}
