// Stand-in for SkiaSharp.Views.WPF (not available here): a WPF element that lets its PaintSurface
// handlers draw with Skia into a WriteableBitmap, which it then shows at its own size.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.WPF
{
	public class SKElement : FrameworkElement
	{
		private WriteableBitmap bitmap;

		/// <summary>
		/// Raised on every render with a cleared surface of the element's size in device pixels.
		/// </summary>
		public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			var dpi = VisualTreeHelper.GetDpi(this);
			int width = (int)(this.ActualWidth * dpi.DpiScaleX);
			int height = (int)(this.ActualHeight * dpi.DpiScaleY);
			if (width <= 0 || height <= 0)
				return;

			if (this.bitmap == null || this.bitmap.PixelWidth != width || this.bitmap.PixelHeight != height)
				this.bitmap = new WriteableBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32, null);

			// Pbgra32 is Skia's BGRA 8888 with premultiplied alpha, so Skia draws straight into
			// the bitmap's back buffer.
			var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
			this.bitmap.Lock();
			using (var surface = SKSurface.Create(info, this.bitmap.BackBuffer, this.bitmap.BackBufferStride))
			{
				surface.Canvas.Clear(SKColors.Transparent);
				this.PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
				surface.Canvas.Flush();
			}
			this.bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
			this.bitmap.Unlock();

			drawingContext.DrawImage(this.bitmap, new Rect(0, 0, this.ActualWidth, this.ActualHeight));
		}
	}
}
