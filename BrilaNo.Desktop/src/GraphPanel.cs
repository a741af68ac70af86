/*
 * Panel content that wraps a graph model. Its single Graph menu is built once, with one entry per
 * graph action, and visitors are sent to VisitGraph.
 */
using System.Collections.Generic;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop
{
	internal sealed class GraphPanel : PanelContentModelBase, IPanelContentModelGraph
	{
		public GraphPanel(IGraphModel graph)
		{
			Graph = graph;

			var menu = new DesktopMenu("_Graph");
			foreach (var action in graph.GraphActions)
				menu.Items.Add(new DesktopMenuItemUIAction(action));

			// The menu list is fixed at construction, so actions added to the graph afterwards do
			// not appear in it.
			Menus = (new List<IDesktopMenuItem> { menu }).AsReadOnly();
		}

		public IGraphModel Graph { get; }

		public override IReadOnlyList<IDesktopMenuItem> Menus { get; }

		public override TResult Visit<TResult>(IPanelContentModelVisitor<TResult> visitor) =>
			visitor.VisitGraph(this);
	}
}
