using System.Windows;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// Base of the modal dialogs: OK closes with a true result; Cancel (IsCancel) and the close
	/// box give false.
	/// </summary>
	public class DialogWindow : Window
	{
		protected void Ok_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
