/*
 * Desktop-facing contracts: the shape and styles of menu items, and a sensor model extended with a
 * title, status, menu bar, reorderable readings and the current view panel.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop
{
	public enum DesktopMenuItemStyle
	{
		Default,
		CheckBox,
		Separator
	}

	public interface IDesktopMenuItem : INotifyPropertyChanged
	{
		string Text { get; }
		DesktopMenuItemStyle Style { get; }
		bool IsChecked { get; }
		bool IsEnabled { get; }
		ObservableCollection<IDesktopMenuItem> Items { get; }
		Task Run(ISensorView view);
	}

	public interface IDesktopSensorModel : ISensorModel, INotifyPropertyChanged
	{
		string Title { get; }

		StatusModel Status { get; }
		IDesktopMenuBar MenuBar { get; }

		Task MoveReadingDataTo(IReadingDataModel readingData, int newPosition);

		/// <summary>
		/// Redeclared with new as observable collections, hiding the same-named base members.
		/// </summary>
		new ObservableCollection<IReadingDataModel> Readings { get; }
		new ObservableCollection<IConfigModel> Configurations { get; }
		IPanelContentModel ViewPanel { get; }
	}
}
