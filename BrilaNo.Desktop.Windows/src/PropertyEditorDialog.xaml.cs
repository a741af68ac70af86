/*
 * Code-behind that only loads this dialog's XAML layout through InitializeComponent.
 */
namespace BrilaNo.Desktop.Windows
{
	public partial class PropertyEditorDialog : DialogWindow
	{
		public PropertyEditorDialog()
		{
			InitializeComponent();
		}
	}
}
