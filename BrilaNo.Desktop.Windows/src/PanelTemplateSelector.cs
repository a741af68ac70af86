using System.Windows;
using System.Windows.Controls;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// Picks the template of the sensor window's view panel: a graph or the reading table.
	/// </summary>
	internal class PanelTemplateSelector : DataTemplateSelector, IPanelContentModelVisitor<DataTemplate>
	{
		public DataTemplate GraphTemplate { get; set; }
		public DataTemplate ReadingTableTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			return ((IPanelContentModel)item)?.Visit(this);
		}

		public DataTemplate VisitGraph(IPanelContentModelGraph graph) => GraphTemplate;

		public DataTemplate VisitReadingTable(IPanelContentModelReadingTable readingTable) => ReadingTableTemplate;
	}
}
