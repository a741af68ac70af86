/*
 * Base for controls that draw a graph model on a Skia canvas. On each DataContext change it drops
 * the previous updater, asks the derived class for a new one, subscribes to the graph's
 * Invalidated event and repaints. Each paint then draws the current updater's graph at the
 * surface's pixel size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BrilaNo.UIModel;
using BrilaNo.UIModel.GraphComponent;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace BrilaNo.Desktop.Windows
{
	public abstract class GraphControlBase<TGraphModel> : UserControl
		where TGraphModel : IGraphModel
	{
		private IGraphUpdater updater;

		protected abstract SKElement Canvas { get; }

		public GraphControlBase()
		{
			DataContextChanged += GraphControl_DataContextChanged;
		}

		protected abstract IGraphUpdater CreateUpdater(TGraphModel model);

		/// <summary>
		/// Both branches unhook the old updater first, so a replaced model no longer triggers
		/// repaints here; the cast throws if the new DataContext is not a TGraphModel.
		/// </summary>
		private void GraphControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (DataContext == null)
			{
				updater?.UnregisterEvents();
				if (updater != null)
				{
					updater.Graph.Invalidated -= Graph_Invalidated;
				}
				updater = null;
			}
			else
			{
				updater?.UnregisterEvents();
				if (updater != null)
				{
					updater.Graph.Invalidated -= Graph_Invalidated;
				}
				updater = CreateUpdater((TGraphModel)DataContext);
				updater.Graph.Invalidated += Graph_Invalidated;
				updater.RegisterEvents();
			}
			Canvas.InvalidateVisual();
		}

		protected void canvas_PaintSurface(object sender, SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs e)
		{
			updater?.Graph.Draw(e.Surface.Canvas, e.Info.Width, e.Info.Height);
		}

		private void Graph_Invalidated(object sender, EventArgs e)
		{
			Canvas.InvalidateVisual();
		}
	}
}
