/*
 * Draws a light gray background across the whole view and a blue bar from the left edge, as wide
 * as Value's share of the width. Setting Value invalidates the view, so it redraws.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// A horizontal bar filled to Value, a fraction from 0 to 1 (values outside are clamped).
    /// </summary>
    public class BarMeterView : View
    {
        private readonly Paint backgroundPaint = new Paint { Color = Color.LightGray };
        private readonly Paint barPaint = new Paint { Color = Color.Argb(255, 0x33, 0x99, 0xCC) };
        private double value;

        public BarMeterView(Context context) : base(context)
        {
        }

        public BarMeterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public double Value
        {
            get => this.value;
            set
            {
                this.value = value;
                this.Invalidate();
            }
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            // In a 200 px view, Value 0.25 gives a 50 px bar, 1.4 fills all 200 px, and -0.3 draws
            // no bar.
            var fraction = (float)System.Math.Max(0, System.Math.Min(1, this.value));
            // The background is drawn first so the bar paints over it.
            canvas.DrawRect(0, 0, this.Width, this.Height, this.backgroundPaint);
            canvas.DrawRect(0, 0, this.Width * fraction, this.Height, this.barPaint);
        }
    }
}
