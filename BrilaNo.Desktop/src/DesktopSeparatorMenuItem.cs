/*
 * A separator entry with Separator style and a "-" label. It is never checked and starts with no
 * children.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using BrilaNo.UIModel;
using BrilaNo.CommonResources;

namespace BrilaNo.Desktop
{
	internal class DesktopSeparatorMenuItem : IDesktopMenuItem
	{
		#region IDesktopMenuItem Members

		public ObservableCollection<IDesktopMenuItem> Items { get; } = new ObservableCollection<IDesktopMenuItem>();
		public string Text => "-";
		public DesktopMenuItemStyle Style => DesktopMenuItemStyle.Separator;
		public bool IsChecked => false;
		public virtual bool IsEnabled => true;
		public event PropertyChangedEventHandler PropertyChanged
		{
			add { }
			remove { }
		}
		/// <summary>
		/// Selecting a separator does nothing; an already completed task is returned so callers can
		/// await it like any other item.
		/// </summary>
		public virtual Task Run(ISensorView view) => Task.FromResult(0);

		#endregion
	}
}
