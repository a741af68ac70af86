/*
 * Wraps a desktop menu item as a WPF command that can always run. When executed, the command runs
 * the item with the command parameter, which must be an ISensorView. The converter builds these
 * commands for bindings and unwraps them again in ConvertBack.
 */
using System;
using System.Windows.Data;
using System.Windows.Input;

using BrilaNo.UIModel;

namespace BrilaNo.Desktop.Windows
{
	sealed class MenuItemCommand : ICommand
	{
		public MenuItemCommand(IDesktopMenuItem item)
		{
			Item = item;
		}

		public IDesktopMenuItem Item { get; }

		/// <summary>
		/// CanExecute is constant, so there is no change to report and handlers are ignored.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}

		public bool CanExecute(object parameter) => true;

		public async void Execute(object parameter)
		{
			await Item.Run((ISensorView)parameter);
		}
	}

	sealed class MenuItemToCommandConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, 
			System.Globalization.CultureInfo culture)
		{
			// Values that are not menu items produce null, so that binding gets no command.
			if (!(value is IDesktopMenuItem item))
				return null;

			return new MenuItemCommand(item);
		}

		public object ConvertBack(object value, Type targetType, object parameter, 
			System.Globalization.CultureInfo culture)
		{
			return ((MenuItemCommand)value).Item;
		}
	}
}
