/*
 * Base for fragments that display a graph. Subclasses supply the graph component and its model,
 * and this class adds one menu entry per graph action, each routed to the shared sensor view. The
 * instance is retained across configuration changes, and its graph component is detached from the
 * view when the view is destroyed.
 */
using Android.OS;
using Android.Util;
using Android.Views;
using Calrira.GraphComponent.Android;
using BrilaNo.GraphComponents;
using BrilaNo.UIModel;
using SkiaSharp;

namespace BrilaNo.AndroidApp
{
	abstract class GraphFragmentBase : MeasurementFragmentBase
	{
		protected readonly ActionQueueFragment sensorView;

		protected abstract IGraphComponent Graph { get; }
		protected abstract IGraphModel GraphModel { get; }

		public GraphFragmentBase(ActionQueueFragment sensorView)
		{
			this.sensorView = sensorView;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			this.SetHasOptionsMenu(true);
			this.RetainInstance = true;
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			base.OnCreateOptionsMenu(menu, inflater);

			foreach(var action in this.GraphModel.GraphActions)
			{
				// All action items share group 0, id 0 and order 50, so only their click listeners
				// tell them apart.
				menu
					.Add(0, 0, 50, action.Name)
					.SetOnMenuItemClickListener(new ActionMenuItemClickListener(this.sensorView, action));
			}
		}

		public override void OnDestroyView()
		{
			base.OnDestroyView();

			//--Otherwise memory is leaking
			var graphView = this.View.FindViewById<GraphComponentView>(Resource.Id.graph_view);
			graphView.GraphComponent = null;
		}

		protected double dp2pixel(double value)
		{
			//--Won't work for Xam.Form Point due to naming ambiguity with Android.Graphics.Points :(			
			return TypedValue.ApplyDimension(ComplexUnitType.Dip, (float)value, this.Resources.DisplayMetrics);
		}

        protected SKColor ColorToSKColor(uint color)
        {
			// Unpacks a 32-bit ARGB value, and each byte cast keeps the low 8 bits: 0x80FF0000
			// gives red 0xFF, green 0, blue 0 and alpha 0x80.
			return new SKColor((byte)(color >> 16), (byte)(color >> 8), (byte)color, (byte)(color >> 24));
        }
    }
}
