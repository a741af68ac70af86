/*
 * Hosts a bar graph on a Skia canvas: the base class gets a BarGraphUpdater for each model, built
 * from the control's foreground colour (black unless it is a solid brush), its font size and twice
 * that size.
 */
using BrilaNo.UIModel;
using BrilaNo.UIModel.GraphComponent;
using SkiaSharp.Views.WPF;

namespace BrilaNo.Desktop.Windows
{
	public partial class BarGraphControl : GraphControlBase<IBarGraphModel>
	{
		public BarGraphControl()
		{
			InitializeComponent();
		}
		protected override SkiaSharp.Views.WPF.SKElement Canvas { get { return canvas; } }

		protected override IGraphUpdater CreateUpdater(IBarGraphModel model)
		{
			return new BarGraphUpdater(
				model,
				(Foreground as System.Windows.Media.SolidColorBrush)?.Color.ToSKColor() ?? SkiaSharp.SKColors.Black,
				FontSize,
				FontSize * 2,
				SkiaSharp.SKColors.Transparent,
				x => x);
		}
	}
}
