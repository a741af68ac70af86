using System.ComponentModel;
using BrilaNo.UIModel;
using Nito.AsyncEx;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// What the main window binds to: the device list's entries and actions, and the message shown
	/// while a task runs.
	/// </summary>
	sealed class MainWindowViewModel : INotifyPropertyChanged
	{
		private string taskMessage;
		private bool isTaskMessageVisible;

		public MainWindowViewModel(IDeviceListModel<IDesktopSensorModel> deviceList)
		{
			DeviceList = deviceList;
			Entries = new ListGroupView<IDeviceListView<IDesktopSensorModel>>(deviceList.Entries).View;
		}

		public IDeviceListModel<IDesktopSensorModel> DeviceList { get; }

		/// <summary>
		/// The entries of every group, grouped under the group names.
		/// </summary>
		public ICollectionView Entries { get; }

		/// <summary>
		/// Held while a task message is shown, so one task's message is not replaced by another's.
		/// </summary>
		public AsyncLock TaskMessageLock { get; } = new AsyncLock();

		public string TaskMessage
		{
			get => taskMessage;
			set
			{
				taskMessage = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TaskMessage)));
			}
		}

		public bool IsTaskMessageVisible
		{
			get => isTaskMessageVisible;
			set
			{
				isTaskMessageVisible = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTaskMessageVisible)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
