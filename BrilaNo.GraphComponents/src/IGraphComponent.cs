using System;
using SkiaSharp;

namespace BrilaNo.GraphComponents
{
    /// <summary>
    /// A graph that draws itself onto a Skia canvas and takes touch input. The host redraws when
    /// Invalidated is raised.
    /// </summary>
    public interface IGraphComponent
    {
        void Draw(SKCanvas canvas, int width, int height);

        void OnTouchEvent(TouchEvent touchEvent);

        event EventHandler Invalidated;
    }
}
