/*
 * Contract for a menu bar that exposes its top-level menus as an observable collection.
 */
using System.Collections.ObjectModel;

namespace BrilaNo.Desktop
{
	public interface IDesktopMenuBar
	{
		ObservableCollection<IDesktopMenuItem> Menus { get; }
	}
}
