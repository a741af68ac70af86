/*
 * Holds the state of one checkable option: its label and whether it is checked.
 */
namespace BrilaNo.Desktop.Windows
{
	sealed class MultiChoiceDialogViewModelChoice
	{
		public bool IsChecked { get; set; }
		public string Text { get; set; }
	}
}
