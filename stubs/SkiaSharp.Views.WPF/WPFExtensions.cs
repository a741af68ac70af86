// Stand-in for SkiaSharp.Views.WPF (not available here): WPF colours to Skia colours.
namespace SkiaSharp.Views.WPF
{
	public static class WPFExtensions
	{
		public static SKColor ToSKColor(this System.Windows.Media.Color color) =>
			new SKColor(color.R, color.G, color.B, color.A);
	}
}
