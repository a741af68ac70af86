/*
 * Graph creation dialog; layout from XAML, OK handling from DialogWindow.
 */
namespace BrilaNo.Desktop.Windows
{
	public partial class GraphCreatorDialog : DialogWindow
	{
		public GraphCreatorDialog()
		{
			InitializeComponent();
		}
	}
}
