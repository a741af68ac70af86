/*
 * Renders a graph component into a fresh 400 by 300 bitmap through its own Draw and replays
 * touches on it. Tests render first, take GraphRect from that bitmap, and then convert between
 * pixels and values with it.
 */
using System.Collections.Generic;
using System.Linq;
using BrilaNo.GraphComponents;
using SkiaSharp;

namespace BrilaNo.Tests.Graphs
{
    /// <summary>Draws graphs into bitmaps and feeds them touches, as the views do.</summary>
    internal static class GraphCanvas
    {
        public const int Width = 400, Height = 300;

        public static SKBitmap Render(IGraphComponent graph)
        {
            var bitmap = new SKBitmap(Width, Height);
            using (var canvas = new SKCanvas(bitmap))
                graph.Draw(canvas, Width, Height);
            return bitmap;
        }

        /// <summary>The graph area: the extent of the black graph background through the centre.</summary>
        public static SKRect GraphRect(SKBitmap bitmap)
        {
            // Takes the first and last pure black pixel on the centre column and the centre row,
            // so Right and Bottom are exclusive: black columns 40 to 379 give Left 40 and Right
            // 380. With no black pixel through the centre, First throws.
            var rows = Enumerable.Range(0, Height).Where(y => bitmap.GetPixel(Width / 2, y) == SKColors.Black).ToList();
            var columns = Enumerable.Range(0, Width).Where(x => bitmap.GetPixel(x, Height / 2) == SKColors.Black).ToList();
            return new SKRect(columns.First(), rows.First(), columns.Last() + 1, rows.Last() + 1);
        }

        /// <summary>
        /// With no pointers, as the tests send for Up, the event carries an empty dictionary.
        /// </summary>
        public static void Touch(IGraphComponent graph, TouchEventAction action, params (int id, float x, float y)[] pointers)
        {
            var positions = new Positions();
            foreach (var (id, x, y) in pointers)
                positions.Add(id, new InputPosition(x, y));
            graph.OnTouchEvent(new TouchEvent(action, positions));
        }

        private sealed class Positions : Dictionary<int, InputPosition>, IInputPositionDictionary
        {
            public int GetKeyAt(int index) => Keys.ElementAt(index);
            public InputPosition GetValueAt(int index) => Values.ElementAt(index);
        }
    }
}
