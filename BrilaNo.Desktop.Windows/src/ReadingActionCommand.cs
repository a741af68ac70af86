/*
 * Wraps a reading action as a WPF command that can always run. When executed, the command runs the
 * action with the command parameter, which must be an ISensorView. The converter builds these
 * commands and unwraps them in ConvertBack.
 */
using System;
using System.Windows.Data;
using System.Windows.Input;

using BrilaNo.UIModel;

namespace BrilaNo.Desktop.Windows
{
	sealed class ReadingActionCommand : ICommand
	{
		public ReadingActionCommand(IReadingActionModel action)
		{
			Action = action;
		}

		public IReadingActionModel Action { get; }

		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}

		public bool CanExecute(object parameter) => true;

		public async void Execute(object parameter)
		{
			await Action.Run((ISensorView)parameter);
		}
	}

	sealed class ReadingActionToCommandConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			// The value is cast without a check: any other type throws, and null gives a command
			// that wraps null.
			return new ReadingActionCommand((IReadingActionModel)value);
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			return ((ReadingActionCommand)value).Action;
		}
	}
}
