/*
 * Plugs an XY graph updater into the shared graph control base, and on a list-item double-click
 * runs that entry's default action with the enclosing window as the sensor view.
 */
namespace BrilaNo.Desktop.Windows
{
  using BrilaNo.UIModel;
  using BrilaNo.UIModel.GraphComponent;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media;
  using SkiaSharp.Views.WPF;

  public partial class XYGraphControl : GraphControlBase<IXYDataGraphModel>
  {
    public XYGraphControl()
    {
      this.InitializeComponent();
    }

    protected override SkiaSharp.Views.WPF.SKElement Canvas => canvas;

    /// <summary>
    /// A non-solid foreground brush falls back to black; the updater receives the font size and
    /// twice the font size.
    /// </summary>
    protected override IGraphUpdater CreateUpdater(IXYDataGraphModel model) =>
        new XYGraphUpdater(
          model,
          (this.Foreground as SolidColorBrush)?.Color.ToSKColor() ?? SkiaSharp.SKColors.Black,
          this.FontSize,
          this.FontSize * 2,
          SkiaSharp.SKColors.Transparent,
          x => x);

    /// <summary>
    /// Expects the item content to be an IListEntry&lt;ISensorView&gt; and the found window to
    /// implement ISensorView.
    /// </summary>
    private void ItemDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
      ((IListEntry<ISensorView>)((ListBoxItem)sender).Content).DefaultAction((ISensorView)FindWindow(this));

    /// <summary>
    /// Walks visual parents upward until a Window is found, returning null at the tree root.
    /// </summary>
    private Window FindWindow(DependencyObject obj)
    {
      while (obj != null)
      {
        if (obj is Window window)
          return window;

        obj = VisualTreeHelper.GetParent(obj);
      }

      return null;
    }
  }
}
