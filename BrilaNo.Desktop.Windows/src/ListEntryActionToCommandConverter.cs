using System;
using System.Windows.Data;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// Turns a list entry's action into a command for a context menu item; the subclasses fix the
	/// view type, which XAML cannot name.
	/// </summary>
	abstract class ListEntryActionToCommandConverter<TUIView> : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			return new ListEntryActionCommand<TUIView>((IListEntryActionModel<TUIView>)value);
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			return ((ListEntryActionCommand<TUIView>)value).Action;
		}
	}

	sealed class DeviceEntryActionToCommandConverter : ListEntryActionToCommandConverter<IDeviceListView<IDesktopSensorModel>>
	{
	}

	sealed class SessionEntryActionToCommandConverter : ListEntryActionToCommandConverter<ISessionListView<IDesktopSensorModel>>
	{
	}

	sealed class MarkerEntryActionToCommandConverter : ListEntryActionToCommandConverter<ISensorView>
	{
	}
}
