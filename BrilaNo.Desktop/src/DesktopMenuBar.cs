/*
 * Holds the top-level menus in an observable collection, so bound views see additions and
 * removals.
 */
using System.Collections.ObjectModel;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop
{
	internal sealed class DesktopMenuBar : IDesktopMenuBar
	{
		public ObservableCollection<IDesktopMenuItem> Menus { get; } = new ObservableCollection<IDesktopMenuItem>();
	}
}
