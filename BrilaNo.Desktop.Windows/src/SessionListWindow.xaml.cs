/*
 * A WPF window that lists the stored sessions of a session list model and acts as the
 * ISessionListView its entries' actions call back into. The entries are grouped through
 * ListGroupView, and double-clicking one runs its default action. Exporting writes a single
 * session to a file chosen in a save dialog. Importing reads each chosen file in turn into the
 * model, and a failure is reported for its own file without stopping the others. Opening a sensor
 * shows its SensorView modally and then tells the sensor that its screen has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrilaNo.UIModel;
using Calrira.Sessions;
using Calrira.Utilities;
using Microsoft.Win32;
using Nito.AsyncEx;
using static BrilaNo.CommonResources.Properties.Resources;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// The stored sessions and presets, grouped by model family, with their actions; sessions are
	/// exported to and imported from files the user picks.
	/// </summary>
	public partial class SessionListWindow : Window, ISessionListView<IDesktopSensorModel>
	{
		private readonly ISessionListModel<IDesktopSensorModel> sessionList;
		private readonly AsyncLock taskMessageLock = new AsyncLock();

		public SessionListWindow(ISessionListModel<IDesktopSensorModel> sessionList)
		{
			this.sessionList = sessionList;
			InitializeComponent();
			DataContext = sessionList;
			entries.ItemsSource = new ListGroupView<ISessionListView<IDesktopSensorModel>>(sessionList.Entries).View;
			// The entries' context menus pass this window to their actions as the view.
			Resources["View"] = this;
		}

		/// <summary>
		/// The sender is the double-clicked list item, and its content is the entry whose default
		/// action runs with this window as the view.
		/// </summary>
		private void ItemDoubleClick(object sender, MouseButtonEventArgs e)
		{
			((IListEntry<ISessionListView<IDesktopSensorModel>>)((ListBoxItem)sender).Content).DefaultAction(this);
		}

		private async void ImportSessions_Click(object sender, RoutedEventArgs e)
		{
			await sessionList.ImportSessionsAction.Run(this);
		}

		/// <summary>
		/// The filter uses the "description|pattern" form of the file dialogs, with the same
		/// pattern in both parts; for an extension ".x" it reads "*.x|*.x".
		/// </summary>
		private static string SessionFilter => "*" + FileHelper.SessionExtension + "|*" + FileHelper.SessionExtension;

		#region ISessionListView interface

		public Task ShowErrorMessage(string error)
		{
			MessageBox.Show(this, error, Error, MessageBoxButton.OK, MessageBoxImage.Error);
			return Task.FromResult(0);
		}

		public async Task ShowTaskMessage(Func<Task> taskCreator, string message)
		{
			await ShowTaskMessage(async () => { await taskCreator(); return 0; }, message);
		}

		/// <summary>
		/// This works as in SensorView: one message at a time, cleared in the finally block even
		/// when the task fails.
		/// </summary>
		public async Task<T> ShowTaskMessage<T>(Func<Task<T>> taskCreator, string message)
		{
			using (await taskMessageLock.LockAsync())
			{
				taskMessage.Text = message;
				try
				{
					return await taskCreator();
				}
				finally
				{
					taskMessage.Text = string.Empty;
				}
			}
		}

		public Task<Option<TChoice>> ShowChoiceDialog<TChoice>(string title, IReadOnlyList<TChoice> choices,
			INameSelector<TChoice> nameSelector)
		{
			// The first entry is preselected.
			return DialogHelper.ShowChoiceSelectionDialog(this, title, choices, 0, nameSelector);
		}

		/// <summary>
		/// Asks where to save, in the sessions folder under Documents, then writes the session
		/// there.
		/// </summary>
		public async Task ExportSession(ISessionModel session)
		{
			// The folder is created first so the dialog can open in it on a first export;
			// CreateDirectory does nothing if the folder already exists.
			Directory.CreateDirectory(FileHelper.ExternalSessionsDir);
			var dialog = new SaveFileDialog
			{
				Title = BrilaNo.CommonResources.Properties.Resources.ExportSession,
				InitialDirectory = FileHelper.ExternalSessionsDir,
				FileName = session.CreateFileName(new SessionFileNameCreator()) + FileHelper.SessionExtension,
				Filter = SessionFilter
			};
			// ShowDialog returns a nullable bool, and any result other than true, including
			// closing the dialog, cancels the export.
			if (dialog.ShowDialog(this) != true)
				return;

			// FileMode.Create replaces an existing file of that name.
			using (var stream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write))
				await session.WriteToStream(stream);
		}

		public async Task ImportSessions(ISessionListModel<IDesktopSensorModel> sessionList)
		{
			var dialog = new OpenFileDialog
			{
				Title = BrilaNo.CommonResources.Properties.Resources.ImportSessions,
				InitialDirectory = FileHelper.ExternalSessionsDir,
				Filter = SessionFilter,
				Multiselect = true
			};
			// Any result other than true cancels the import.
			if (dialog.ShowDialog(this) != true)
				return;

			// Each file is imported in its own try block, so a failure shows its message and the
			// loop goes on with the next file.
			foreach (var fileName in dialog.FileNames)
			{
				try
				{
					using (var stream = File.OpenRead(fileName))
						await sessionList.ImportSession(stream);
				}
				catch (SessionInUseException)
				{
					// A session that is in use gets its own message. This catch must stand before
					// the general one, which would otherwise take it.
					await ShowErrorMessage(SessionInUseImport);
				}
				catch (Exception)
				{
					// Any other failure, such as an unreadable file, shows the generic import
					// error.
					await ShowErrorMessage(ErrorImportingSession);
				}
			}
		}

		public Task<bool> ShowSavePresetHandler(ISavePresetHandlerModel model)
		{
			return DialogHelper.ShowSavePresetDialog(this, model);
		}

		public void OpenSensorView(IDesktopSensorModel sensor)
		{
			// ShowDialog blocks until the sensor window closes, so ScreenClosed runs only after
			// that; setting Owner keeps the sensor window above this one.
			new SensorView(sensor) { Owner = this }.ShowDialog();
			sensor.ScreenClosed();
		}

		#endregion

		/// <summary>
		/// File names of exported sessions: the model family, then the sensor or the preset.
		/// </summary>
		private sealed class SessionFileNameCreator : ISessionFileNameCreator
		{
			/// <summary>
			/// For example, family "A", model "B" and serial "7" give "A-B-7"; ExportSession then
			/// appends the session extension.
			/// </summary>
			public string SpecificSensorName(string modelFamily, string model, string serial) =>
				modelFamily + "-" + model + "-" + serial;

			public string PresetName(string modelFamily, string name) => modelFamily + "-" + name;

			public string DefaultPresetName(string modelFamily) => modelFamily + "-" + DefaultPreset;
		}
	}
}
