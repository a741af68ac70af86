using System.Linq;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel {
	public sealed partial class DeviceListModel<TSensorModel> {
		/// <summary>
		/// Adds each device a scanner reports to the found group; a device already listed there
		/// is not added twice.
		/// </summary>
		private void Scanner_DeviceFound(object sender, DeviceFoundEventArgs e) {
			foreach (DeviceInfoEntryBase<TSensorModel> item in this.foundDevicesGroup.Items.OfType<DeviceInfoEntryBase<TSensorModel>>()) {
				if (item.DeviceInfo.IsSameDevice(e.RemoteDeviceInfo)) {
					return;
				}
			}
			this.AddFoundDeviceInfoEntry(e.RemoteDeviceInfo);
		}
	}
}
