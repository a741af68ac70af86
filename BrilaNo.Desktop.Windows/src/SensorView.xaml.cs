/*
 * A WPF window for one sensor model that acts as the ISensorView its actions call back into. The
 * constructor makes the sensor the DataContext and stores the window as the "View" resource, so
 * that XAML-bound actions receive it. Readings are reordered by dragging, and the drop ends in the
 * model's MoveReadingDataTo. Dialog requests go to DialogHelper with this window as owner, and
 * message boxes are shown directly. ShowTaskMessage uses an async lock so that only one status-bar
 * message is shown at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrilaNo.UIModel;
using Calrira.Utilities;
using Nito.AsyncEx;
using static BrilaNo.CommonResources.Properties.Resources;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// The window of one connected sensor. It is the view its menus, readings, configurations and
	/// graphs act on; each request opens the matching dialog.
	/// </summary>
	public partial class SensorView : Window, ISensorView
	{
		private readonly IDesktopSensorModel sensor;
		/// <summary>
		/// Makes ShowTaskMessage calls wait for each other, so a later task neither overwrites nor
		/// clears an earlier task's status text.
		/// </summary>
		private readonly AsyncLock taskMessageLock = new AsyncLock();
		/// <summary>
		/// Position of the last left-button press in the reading list; drag distance is measured
		/// from this point.
		/// </summary>
		private Point dragStart;

		public SensorView(IDesktopSensorModel sensor)
		{
			this.sensor = sensor;
			InitializeComponent();
			DataContext = sensor;
			// Menus, context menus and the marker list pass this window to their actions.
			Resources["View"] = this;
		}

		/// <summary>
		/// The sender is the double-clicked list item, and its content is the configuration, which
		/// is edited with this window as the view.
		/// </summary>
		private void ConfigDoubleClick(object sender, MouseButtonEventArgs e)
		{
			((IConfigModel)((ListBoxItem)sender).Content).EditConfig(this);
		}

		#region Reordering readings by drag and drop

		private void Readings_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			dragStart = e.GetPosition(null);
		}

		private void Readings_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			// A drag starts only while the left button is still down and a reading is selected,
			// and only once the movement on either axis exceeds the system's minimum drag
			// distance.
			var moved = e.GetPosition(null) - dragStart;
			if (e.LeftButton == MouseButtonState.Pressed && readings.SelectedItem is IReadingDataModel reading &&
				(Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance ||
				 Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance))
			{
				// DoDragDrop blocks until the drop ends. The payload is stored under the
				// IReadingDataModel type, which is the key Readings_Drop reads back.
				DragDrop.DoDragDrop(readings, new DataObject(typeof(IReadingDataModel), reading), DragDropEffects.Move);
			}
		}

		/// <summary>
		/// The reading moves to the place of the row it is dropped on, or to the end below the last
		/// row.
		/// </summary>
		private async void Readings_Drop(object sender, DragEventArgs e)
		{
			// Drops that carry no reading under that key are ignored.
			if (!(e.Data.GetData(typeof(IReadingDataModel)) is IReadingDataModel reading))
				return;

			// A drop on empty space finds no list item. For example, with 5 readings that drop
			// gives position 4, the last index.
			var target = ItemsControl.ContainerFromElement(readings, (DependencyObject)e.OriginalSource) as ListBoxItem;
			int position = target == null
				? sensor.Readings.Count - 1
				: readings.ItemContainerGenerator.IndexFromContainer(target);

			await sensor.MoveReadingDataTo(reading, position);
		}

		#endregion

		#region ISensorView interface

		/// <summary>
		/// MessageBox.Show blocks until the box is dismissed, so an already completed task is
		/// returned.
		/// </summary>
		public Task ShowErrorMessage(string error)
		{
			MessageBox.Show(this, error, Error, MessageBoxButton.OK, MessageBoxImage.Error);
			return Task.FromResult(0);
		}

		public async Task ShowTaskMessage(Func<Task> taskCreator, string message)
		{
			// The untyped task is wrapped as one that returns 0, so both overloads share the lock
			// and the message handling.
			await ShowTaskMessage(async () => { await taskCreator(); return 0; }, message);
		}

		/// <summary>
		/// The message stands in the status bar while the task runs, one task at a time.
		/// </summary>
		public async Task<T> ShowTaskMessage<T>(Func<Task<T>> taskCreator, string message)
		{
			// Awaiting the lock puts this task in line behind any task that is still running.
			using (await taskMessageLock.LockAsync())
			{
				taskMessage.Text = message;
				try
				{
					return await taskCreator();
				}
				finally
				{
					// The finally block clears the text even when the task throws, so a failed
					// task leaves no stale message, and its exception still reaches the caller.
					taskMessage.Text = string.Empty;
				}
			}
		}

		public Task<Option<TChoice>> ShowChoiceDialog<TChoice>(string title, IReadOnlyList<TChoice> choices,
			INameSelector<TChoice> nameSelector)
		{
			// Plain choice dialogs preselect the first entry.
			return DialogHelper.ShowChoiceSelectionDialog(this, title, choices, 0, nameSelector);
		}

		public Task<Option<TChoice>> ShowChoiceSelectionDialog<TChoice>(string title, IReadOnlyList<TChoice> choices,
			int defaultIndex, INameSelector<TChoice> nameSelector)
		{
			return DialogHelper.ShowChoiceSelectionDialog(this, title, choices, defaultIndex, nameSelector);
		}

		public Task<Option<IReadOnlyList<TChoice>>> ShowMultipleChoiceSelector<TChoice>(string title,
			IReadOnlyList<Tuple<TChoice, bool>> choices, INameSelector<TChoice> nameSelector)
		{
			return DialogHelper.ShowMultiChoiceSelectionDialog(this, title, choices, nameSelector);
		}

		public Task<bool> ShowNumericValueEditor(INumericValueEditorModel model) =>
			DialogHelper.ShowNumericValueEditorDialog(this, model);

		public Task<bool> ShowStringValueEditor(IStringValueEditorModel model) =>
			DialogHelper.ShowStringValueEditorDialog(this, model);

		public Task<UnitSelectionResult> ShowUnitSelectionEditor(IUnitSelectionEditorModel model) =>
			DialogHelper.ShowUnitSelectionEditorDialog(this, model);

		public Task<bool> ShowScaleEditor(IScaleEditorModel model) =>
			DialogHelper.ShowScaleEditorDialog(this, model);

		public Task<bool> ShowGraphCreatorDialog(IGraphCreatorModel model) =>
			DialogHelper.ShowGraphCreatorDialog(this, model);

		/// <summary>
		/// The logging options dialog; its buttons keep their own captions.
		/// </summary>
		public Task<bool> ShowModalDialog(ILoggingOptionsEditorModel model, string okText, string cancelText) =>
			DialogHelper.ShowLoggingOptionsEditorDialog(this, model);

		public Task ShowModalMessage(string title, string message)
		{
			MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
			return Task.FromResult(0);
		}

		public Task<bool> ShowConfirmationDialog(string title, string message)
		{
			// The result is true only when OK is pressed; Cancel or closing the box gives false.
			return Task.FromResult(MessageBox.Show(this, message, title, MessageBoxButton.OKCancel,
				MessageBoxImage.Question) == MessageBoxResult.OK);
		}

		public void ShareText(string title, string text)
		{
			DialogHelper.ShareText(this, title, text);
		}

		#endregion
	}
}
