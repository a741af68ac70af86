/*
 * Adapts a UI action into a plain desktop menu entry. The entry's label is the action's name, and
 * Run passes the view on to the action.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using BrilaNo.UIModel;
using BrilaNo.CommonResources;

namespace BrilaNo.Desktop
{
	internal sealed class DesktopMenuItemUIAction : IDesktopMenuItem
	{
		private readonly IUIAction<ISensorView> action;

		public DesktopMenuItemUIAction(IUIAction<ISensorView> action)
		{
			this.action = action;
		}

		#region IDesktopMenuItem Members

		public ObservableCollection<IDesktopMenuItem> Items { get; } = new ObservableCollection<IDesktopMenuItem>();
		public string Text => action.Name;
		public DesktopMenuItemStyle Style => DesktopMenuItemStyle.Default;
		public bool IsChecked => false;
		public bool IsEnabled => true;
		/// <summary>
		/// Subscriptions are discarded because none of this item's properties ever change, so there
		/// is nothing to notify.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add { }
			remove { }
		}
		public Task Run(ISensorView view) => action.Run(view);

		#endregion
	}
}
