/*
 * Picks a WPF data template for a graph model by visiting it: bar graphs get BarGraphTemplate, XY
 * data graphs get XYGraphTemplate, and a null item yields no template.
 */
using System.Windows;
using System.Windows.Controls;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop.Windows
{
	internal class GraphTemplateSelector : DataTemplateSelector, IGraphModelVisitor<DataTemplate>
	{
		public DataTemplate BarGraphTemplate { get; set; }
		public DataTemplate XYGraphTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			return ((IGraphModel)item)?.Visit(this);
		}

		public DataTemplate VisitBarGraph(IBarGraphModel model) => BarGraphTemplate;

		public DataTemplate VisitXYDataGraph(IXYDataGraphModel model) => XYGraphTemplate;
	}
}
