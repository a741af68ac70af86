using System.Collections.Generic;
using System.Threading.Tasks;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;

namespace BrilaNo.Desktop
{
	/// <summary>
	/// The desktop context: the shared UI model, with each sensor wrapped in a desktop sensor model
	/// that adds the menus and the view panel of the sensor window.
	/// </summary>
	internal sealed class DesktopContextModel : ContextModel<IDesktopSensorModel>
	{
		public DesktopContextModel(ISensorManager manager, ISystemData systemData, IEnumerable<IDeviceScanner> scanners)
			: base(manager, systemData, scanners)
		{
		}

		/// <summary>
		/// Called by the device list for every sensor connected; the session is loaded and the
		/// readings started before the model is returned.
		/// </summary>
		public override async Task<IDesktopSensorModel> CreateSensorModel(SensorBase sensor) =>
			new DesktopSensorModel(await SensorModelData.Create(this, sensor));
	}
}
