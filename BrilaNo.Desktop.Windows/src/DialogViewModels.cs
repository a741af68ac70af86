using System.Collections.Generic;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// What the drop-down dialog binds to; the selected index is read back after OK.
	/// </summary>
	sealed class ChoiceDialogViewModel
	{
		public string Title { get; set; }
		public List<string> Choices { get; set; }
		public int ChoiceSelectedIndex { get; set; }
	}

	/// <summary>
	/// What the multiple-choice dialog binds to; the rows keep the order of the choices.
	/// </summary>
	sealed class MultiChoiceDialogViewModel
	{
		public string Title { get; set; }
		public List<MultiChoiceDialogViewModelChoice> Choices { get; set; }
	}

	/// <summary>
	/// The text shown by the share dialog, from which the user copies it.
	/// </summary>
	sealed class ShareTextViewModel
	{
		public string Title { get; set; }
		public string Text { get; set; }
	}
}
