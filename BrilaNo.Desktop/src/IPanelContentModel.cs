/*
 * Visitor-based panel content. A panel is a reading table or a graph, and callers get a typed
 * result by passing a visitor that has one method per kind.
 */
using BrilaNo.CommonResources;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop
{
	public interface IPanelContentModel
	{
		TResult Visit<TResult>(IPanelContentModelVisitor<TResult> visitor);
	}

	public interface IPanelContentModelGraph : IPanelContentModel
	{
		IGraphModel Graph { get; }
	}

	public interface IPanelContentModelReadingTable : IPanelContentModel
	{
		IReadingTableModel ReadingTable { get; }
	}

	public interface IPanelContentModelVisitor<out TResult>
	{
		TResult VisitReadingTable(IPanelContentModelReadingTable readingTable);
		TResult VisitGraph(IPanelContentModelGraph graph);
	}
}
