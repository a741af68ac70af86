/*
 * Main desktop window that shows the device list and serves as the view for its actions. Toolbar
 * buttons, menu items and double-clicked list entries run device actions with this window as the
 * view. Those actions call back into it for dialogs, busy messages and sensor chart windows. Open
 * chart windows are tracked in SensorViews by sensor title, and all of them are closed before the
 * window itself closes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using BrilaNo.UIModel;
using Calrira.Utilities;
using static BrilaNo.CommonResources.Properties.Resources;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, IDeviceListView<IDesktopSensorModel>
	{
		private readonly IContextModel<IDesktopSensorModel> context;
		private readonly MainWindowViewModel model;

		/// <summary>
		/// Each open sensor window with the title it was opened under; CloseSensorView finds
		/// entries by that title, not by sensor identity.
		/// </summary>
		public List<SensorViewList> SensorViews { get; } = new List<SensorViewList>();

		public MainWindow(IContextModel<IDesktopSensorModel> context)
		{
			this.context = context;
			model = new MainWindowViewModel(context.DeviceList);
			InitializeComponent();
			this.DataContext = model;
			// The entries' context menus pass this window to their actions as the view.
			Resources["View"] = this;
		}

		private async void AddNewConnection_Click(object sender, RoutedEventArgs e)
		{
			await context.DeviceList.AddNewConnectionAction.Run(this);
		}

		private async void NetworkScan_Click(object sender, RoutedEventArgs e)
		{
			await context.DeviceList.NetworkScanAction.Run(this);
		}

		private void ItemDoubleClick(object sender, MouseButtonEventArgs e)
		{
			((IListEntry<IDeviceListView<IDesktopSensorModel>>)((ListBoxItem)sender).Content).
				DefaultAction(this);
		}

		private void SessionListItem_Click(object sender, RoutedEventArgs e)
		{
			new SessionListWindow(context.SessionList).ShowDialog();
		}

		private void About_Click(object sender, RoutedEventArgs e)
		{
			// Building the object shows the About box from its constructor; the instance is not
			// kept.
			new ShowVersionActionClass();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// Sensor windows are closed before the base closing logic runs.
			CloseAllSensorView();
			base.OnClosing(e);
		}

		#region IDeviceListView interface

		public Task<bool> EditProperties(IPropertyEditorModel model)
		{
			return DialogHelper.ShowPropertyEditorDialog(this, model);
		}

		public void OpenSensorView(IDesktopSensorModel sensor)
		{
			// Any window already open under the same title is closed first, so each title has at
			// most one window after this call.
			CloseSensorView(sensor);
			SensorView sensorView = new SensorView(sensor);
			sensorView.Show();
			SensorViews.Add(new SensorViewList(sensorView, sensor.Title));
		}

		public void CloseSensorView(IDesktopSensorModel sensor)
		{
			bool wasClosed = true;

			while (wasClosed)
			{
				// Find returns a default SensorViewList with a null window when nothing matches,
				// so CloseSelectedSensorView returns false and the loop ends; each earlier pass
				// removes one match, so every duplicate is closed.
				SensorViewList viewList = SensorViews.Find(entry => entry.SensorTitle == sensor.Title);

				if (!CloseSelectedSensorView(viewList))
					break;
			}
		}

		public bool CloseSelectedSensorView(SensorViewList viewList)
		{
			// Returns true only when a window was closed and its entry removed.
			if (!(viewList.SensorViewWin is null))
			{
				viewList.SensorViewWin.Close();
				// The calling thread waits one second after each Close, so closing three views
				// takes about three seconds.
				System.Threading.Thread.Sleep(1000);
				SensorViews.Remove(viewList);

				return true;
			}
			else
			{
				return false;
			}
		}

		public void CloseAllSensorView() //Close all opened Sensor (Chart) window
		{
			while (SensorViews.Count > 0)
			{
				// Each pass takes the first entry, which CloseSelectedSensorView removes from the
				// list, so the count falls to zero.
				SensorViewList viewList = SensorViews[0];
				CloseSelectedSensorView(viewList);
			}
		}

		public Task<Option<TChoice>> ShowChoiceDialog<TChoice>(
			string title,
			IReadOnlyList<TChoice> choices,
			INameSelector<TChoice> nameSelector)
		{
			return DialogHelper.ShowChoiceSelectionDialog(this, title, choices, 
				0, nameSelector);
		}

		public Task ShowErrorMessage(string error)
		{
			// MessageBox.Show is modal, so the returned task is already complete once the user
			// dismisses the box.
			MessageBox.Show(this, error, Error, MessageBoxButton.OK, MessageBoxImage.Error);

			return Task.FromResult(0);
		}

		public async Task ShowTaskMessage(
			Func<Task> taskCreator, string message)
		{
			// The lock shows one task message at a time: a second caller waits until the first
			// task ends, so it cannot overwrite a message that is still on screen.
			using (await model.TaskMessageLock.LockAsync())
			{
				model.TaskMessage = message;

				try
				{
					model.IsTaskMessageVisible = true;

					await taskCreator();
				}
				finally
				{
					// Runs even if the task throws, so the busy message is hidden and the
					// exception still reaches the caller.
					model.IsTaskMessageVisible = false;
				}
			}
		}

		/// <summary>
		/// Works like the overload above but passes on the task's result.
		/// </summary>
		public async Task<T> ShowTaskMessage<T>(
			Func<Task<T>> taskCreator, string message)
		{
			using (await model.TaskMessageLock.LockAsync())
			{
				model.TaskMessage = message;

				try
				{
					model.IsTaskMessageVisible = true;

					return await taskCreator();
				}
				finally
				{
					model.IsTaskMessageVisible = false;
				}
			}
		}

		private sealed class ShowVersionActionClass
		{
			public ShowVersionActionClass()
			{
				Version version = getRunningVersion();
				string productName = "RF Meter";
				string copyright = "Copyright (c) Example Instruments";

				// A null version adds nothing to the text.
				MessageBox.Show(productName + " Version: " + version?.ToString() + "\n\n" + copyright,
					productName, MessageBoxButton.OK, MessageBoxImage.Information);
			}

			public Version getRunningVersion()
			{
				try
				{
					return Assembly.GetExecutingAssembly().GetName().Version;
				}
				catch (Exception)
				{
					return Assembly.GetExecutingAssembly().GetName().Version;
				}
			}
		}

		/// <summary>
		/// Pairs a sensor window with the title used to find it later.
		/// </summary>
		public struct SensorViewList
		{
			public SensorViewList(SensorView sensorView, string title)
			{
				SensorViewWin = sensorView;
				SensorTitle = title;
			}

			public SensorView SensorViewWin { get; }
			public string SensorTitle { get; }
		}
		#endregion
	}
}
