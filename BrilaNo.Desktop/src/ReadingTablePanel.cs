/*
 * Panel content that wraps a reading table model; it contributes no menus and sends visitors to
 * VisitReadingTable.
 */
using System.Collections.Generic;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop
{
	internal sealed class ReadingTablePanel : PanelContentModelBase, IPanelContentModelReadingTable
	{
		public ReadingTablePanel(IReadingTableModel readingTable)
		{
			ReadingTable = readingTable;
		}

		/// <summary>
		/// An empty array rather than null, so callers can enumerate the menus without a null
		/// check.
		/// </summary>
		public override IReadOnlyList<IDesktopMenuItem> Menus { get; } = new IDesktopMenuItem[0];
		public IReadingTableModel ReadingTable { get; }
		public override TResult Visit<TResult>(IPanelContentModelVisitor<TResult> visitor) =>
			visitor.VisitReadingTable(this);
	}
}
