// Stand-in for SkiaSharp.Views.Desktop (not available here): what a PaintSurface handler draws on.
using System;

namespace SkiaSharp.Views.Desktop
{
	public class SKPaintSurfaceEventArgs : EventArgs
	{
		public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
		{
			this.Surface = surface;
			this.Info = info;
		}

		public SKSurface Surface { get; }

		/// <summary>
		/// The surface's size in pixels and its pixel format.
		/// </summary>
		public SKImageInfo Info { get; }
	}
}
