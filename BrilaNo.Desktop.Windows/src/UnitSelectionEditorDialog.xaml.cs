using System.Windows;

namespace BrilaNo.Desktop.Windows
{
	public partial class UnitSelectionEditorDialog : DialogWindow
	{
		public UnitSelectionEditorDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// True when the dialog was closed with "Use for all" rather than OK.
		/// </summary>
		public bool UseForAll { get; private set; }

		private void UseForAll_Click(object sender, RoutedEventArgs e)
		{
			UseForAll = true;
			DialogResult = true;
		}
	}
}
