/*
 * Drop-down choice dialog; layout from XAML, OK handling from DialogWindow.
 */
namespace BrilaNo.Desktop.Windows
{
	public partial class DropdownDialog : DialogWindow
	{
		public DropdownDialog()
		{
			InitializeComponent();
		}
	}
}
