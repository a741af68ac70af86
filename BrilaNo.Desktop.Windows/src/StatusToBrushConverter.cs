/*
 * A WPF value converter that maps a StatusModel to a brush: Warning to dark orange and Critical to
 * red. Any other value, including null or a value that is not a status, gives black. Converting
 * back throws NotSupportedException.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// The colour of a reading's value or of the sensor's status.
	/// </summary>
	sealed class StatusToBrushConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			switch (value as StatusModel?)
			{
				case StatusModel.Warning:
					return Brushes.DarkOrange;
				case StatusModel.Critical:
					return Brushes.Red;
				default:
					return Brushes.Black;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
