using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop
{
	/// <summary>An item in a menu on desktop versions of RFMeter that holds child items.</summary>
	internal sealed class DesktopMenu : IDesktopMenuItem, INotifyPropertyChanged
	{
		/// <summary>
		/// Items start enabled, and this starting value raises no event.
		/// </summary>
		private bool isEnabled = true;

		/// <summary>The child items of this item.</summary>
		public ObservableCollection<IDesktopMenuItem> Items { get; } = new ObservableCollection<IDesktopMenuItem>();

		/// <summary>Creates a new item with the given label.</summary>
		public DesktopMenu(string text)
		{
			this.Text = text;
		}

		/// <summary>Gets the label to appear in the UI.</summary>
		public string Text { get; }

		/// <summary>Gets the style of the item.</summary>
		public DesktopMenuItemStyle Style => DesktopMenuItemStyle.Default;

		/// <summary>Gets a value that is true if the item is checked (on).</summary>
		public bool IsChecked => false;

		/// <summary>Gets or sets a value that is true if the item is enabled.</summary>
		public bool IsEnabled
		{
			get => this.isEnabled;
			set
			{
				// Assigning the current value raises no event.
				if(this.isEnabled != value)
				{
					this.isEnabled = value;
					// The field is set before raising, so handlers that read IsEnabled see the new
					// value.
					this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsEnabled)));
				}
			}
		}

		/// <summary>Occurs when a property changes value.</summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>Does nothing; a menu has no logic of its own.</summary>
		public Task Run(ISensorView view)
		{
			// This is an already completed task, so awaiting Run returns at once and the view goes
			// unused.
			return Task.FromResult(0);
		}
	}
}
