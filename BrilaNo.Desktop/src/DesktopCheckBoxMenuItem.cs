/*
 * Base for check-box menu entries. It fixes the style to CheckBox and defaults to enabled.
 * Subclasses supply the label, the checked state, change notification and what Run does.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop
{
	internal abstract class DesktopCheckBoxMenuItem : IDesktopMenuItem
	{
		public ObservableCollection<IDesktopMenuItem> Items { get; } = new ObservableCollection<IDesktopMenuItem>();

		#region IDesktopMenuItem Members

		public abstract string Text { get; }
		public DesktopMenuItemStyle Style => DesktopMenuItemStyle.CheckBox;
		public abstract bool IsChecked { get; }
		public virtual bool IsEnabled => true;
		public abstract event PropertyChangedEventHandler PropertyChanged;
		public abstract Task Run(ISensorView view);

		#endregion
	}
}
