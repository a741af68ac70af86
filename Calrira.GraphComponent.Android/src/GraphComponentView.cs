/*
 * An Android view that hosts an IGraphComponent and draws it with SkiaSharp into a cached
 * off-screen ARGB bitmap, which is then drawn onto the view's canvas. It also turns Android
 * MotionEvents into TouchEvents for that component. Setting GraphComponent moves the Invalidated
 * subscription to the new component, so redraw requests from the component become view
 * invalidations. Touch positions are passed as dictionary-like wrappers keyed by pointer id, which
 * read from the MotionEvent each time they are queried; the touch-up variant hides the pointer
 * being lifted.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using BrilaNo.GraphComponents;
using SkiaSharp;

namespace Calrira.GraphComponent.Android
{
    public class GraphComponentView : View
    {
        public GraphComponentView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        { }
        public GraphComponentView(Context context, IAttributeSet attrs) : base(context, attrs)
        { }

        public GraphComponentView(Context context) : base(context)
        { }

        IGraphComponent graphComponent;
        /// <summary>
        /// The old component is unsubscribed before the field is replaced, so a replaced component
        /// no longer triggers redraws. Assigning the same instance again unsubscribes and then
        /// resubscribes it, which leaves exactly one handler. Null is accepted, and the view then
        /// draws an empty bitmap.
        /// </summary>
        public IGraphComponent GraphComponent
        {
            get => graphComponent;
            set 
            { 
                if(graphComponent != null)
                {
                    graphComponent.Invalidated -= GraphComponent_Invalidated;
                }
                graphComponent = value;
                if (graphComponent != null)
                {
                    graphComponent.Invalidated += GraphComponent_Invalidated;
                }
                Invalidate();
            }
        }

        void GraphComponent_Invalidated(object sender, EventArgs e)
        {
            Invalidate();
        }

        /// <summary>
        /// Backing pixels that Skia renders into, kept between draws and rebuilt only when the
        /// canvas size changes.
        /// </summary>
        Bitmap bitmap;

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            // The bitmap is created on the first draw. It is replaced, after freeing the old one,
            // whenever the canvas width or height differs from it.
            if(bitmap == null || bitmap.Width != canvas.Width || bitmap.Height != canvas.Height)
            {
                bitmap?.Dispose();
                bitmap = Bitmap.CreateBitmap(canvas.Width, canvas.Height, Bitmap.Config.Argb8888);
            }
            try
            {
                // The Skia surface writes straight into the locked bitmap memory. The row stride
                // is width * 4 because both pixel formats use 4 bytes per pixel. The surface is
                // disposed before the pixels are unlocked.
                using (var surface = SKSurface.Create(canvas.Width, 
                    canvas.Height, SKColorType.Rgba8888, 
                    SKAlphaType.Premul, 
                    bitmap.LockPixels(), 
                    canvas.Width * 4))
                {
                    var skiaCanvas = surface.Canvas;
                    // Maps view units onto canvas pixels. For example, a 1080-pixel-wide canvas
                    // for a 540-unit-wide view gives a scale of 2; when the sizes match, the scale
                    // is 1.
                    skiaCanvas.Scale((float)canvas.Width / Width, (float)canvas.Height / Height);
                    graphComponent?.Draw(skiaCanvas, canvas.Width, canvas.Height);
                }
            }
            finally
            {
                // Runs even if Draw throws, so the bitmap is never left locked.
                bitmap.UnlockPixels();
            }
            canvas.DrawBitmap(bitmap, 0, 0, null);
        }

        /// <summary>
        /// Every action returns true, including ones that are not forwarded, so the view keeps
        /// receiving the rest of the gesture. First and additional finger presses both become Down,
        /// and their wrapper lists all current pointers.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            switch (e.ActionMasked)
            {
                case MotionEventActions.Down:
                case MotionEventActions.PointerDown:
                    {
                        graphComponent?.OnTouchEvent(new TouchEvent(TouchEventAction.Down, new MotionEventPositionData(e)));
                    }
                    return true;
                case MotionEventActions.Up:
                case MotionEventActions.PointerUp:
                    {
                        graphComponent?.OnTouchEvent(new TouchEvent(TouchEventAction.Up, new MotionEventPositionDataTouchUp(e)));
                        return true;
                    }
                case MotionEventActions.Move:
                    // The batched historical samples are forwarded first, then the current position.
                    for (var i = 0; i < e.HistorySize; i++)
                    {
                        // One Move event is sent per batched sample. With HistorySize 3, the
                        // component gets three historical Moves followed by the current one, four
                        // in all.
                        graphComponent?.OnTouchEvent(new TouchEvent(TouchEventAction.Move, new HistoricalPositionData(e, i)));
                    }
                    graphComponent?.OnTouchEvent(new TouchEvent(TouchEventAction.Move, new MotionEventPositionData(e)));
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Adapts a MotionEvent to IInputPositionDictionary. Keys are pointer ids, while GetKeyAt
        /// and GetValueAt take a pointer index. Subclasses only decide which coordinates GetValueAt
        /// reads.
        /// </summary>
        abstract class MotionEventPositionDataBase : IInputPositionDictionary
        {
            protected readonly MotionEvent evt;
            public MotionEventPositionDataBase(MotionEvent evt)
            {
                this.evt = evt;
            }

            public int GetKeyAt(int index)
            {
                return evt.GetPointerId(index);
            }

            /// <summary>
            /// The pointer id is turned into the event's current pointer index before the value is
            /// read.
            /// </summary>
            public InputPosition this[int key] => GetValueAt(evt.FindPointerIndex(key));

            public abstract InputPosition GetValueAt(int index);
            
            public virtual int Count => evt.PointerCount;

            public virtual IEnumerable<int> Keys
            {
                get
                {
                    for (var i = 0; i < evt.PointerCount; i++)
                    {
                        yield return evt.GetPointerId(i);
                    }
                }
            }

            public virtual IEnumerable<InputPosition> Values
            {
                get
                {
                    for (var i = 0; i < evt.PointerCount; i++)
                    {
                        yield return GetValueAt(i);
                    }
                }
            }

            public virtual bool ContainsKey(int key)
            {
                return evt.FindPointerIndex(key) >= 0;
            }

            public virtual IEnumerator<KeyValuePair<int, InputPosition>> GetEnumerator()
            {
                for (var i = 0; i < evt.PointerCount; i++)
                {
                    yield return new KeyValuePair<int, InputPosition>(evt.GetPointerId(i), GetValueAt(i));
                }
            }

            /// <summary>
            /// An id with no pointer in this event gives false and a default position.
            /// </summary>
            public bool TryGetValue(int key, out InputPosition value)
            {
                var i = evt.FindPointerIndex(key);
                if (i < 0)
                {
                    value = default;
                    return false;
                }
                value = GetValueAt(i);
                return true;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        /// <summary>
        /// Shows the pointer positions of one older sample batched into a Move event, chosen by
        /// historyIndex.
        /// </summary>
        class HistoricalPositionData : MotionEventPositionDataBase
        {
            readonly int historyIndex;
            public HistoricalPositionData(MotionEvent evt, int historyIndex) : base(evt)
            {
                this.historyIndex = historyIndex;
            }

            public override InputPosition GetValueAt(int index)
            {
                // GetHistoricalX/Y take the pointer index first and the history position second,
                // so every pointer is read at the same sample historyIndex.
                return new InputPosition(evt.GetHistoricalX(index, historyIndex), evt.GetHistoricalY(index, historyIndex));
            }
        }

        /// <summary>
        /// Shows the positions at the time of the event itself.
        /// </summary>
        class MotionEventPositionData : MotionEventPositionDataBase
        {
            public MotionEventPositionData(MotionEvent evt) : base(evt)
            {
            }

            public override InputPosition GetValueAt(int index)
            {
                return new InputPosition(evt.GetX(index), evt.GetY(index));
            }
        }

        /// <summary>
        /// Used for Up and PointerUp. ActionIndex is the pointer being lifted, and the keyed views
        /// and Count leave it out, so the component sees only the pointers still down.
        /// </summary>
        class MotionEventPositionDataTouchUp : MotionEventPositionData, IInputPositionDictionary
        {
            public MotionEventPositionDataTouchUp(MotionEvent evt) : base(evt)
            {
            }

            /// <summary>
            /// Reads by position skip the lifting pointer like Keys and Values do; the class's own
            /// GetValueAt still takes a pointer index, for the lookups by id.
            /// </summary>
            int IInputPositionDictionary.GetKeyAt(int index) => GetKeyAt(index < evt.ActionIndex ? index : index + 1);

            /// <summary>
            /// Positions at or after the lifted pointer shift up by one. With three pointers and
            /// ActionIndex 1, position 0 reads index 0 and position 1 reads index 2.
            /// </summary>
            InputPosition IInputPositionDictionary.GetValueAt(int index) => GetValueAt(index < evt.ActionIndex ? index : index + 1);

            /// <summary>
            /// Excludes the lifting pointer. For a single-finger Up this is 0.
            /// </summary>
            public override int Count => base.Count - 1;

            public override IEnumerable<int> Keys 
            {
                get
                {
                    for (var i = 0; i < evt.PointerCount; i++)
                    {
                        if (i == evt.ActionIndex)
                        {
                            continue;
                        }
                        yield return evt.GetPointerId(i);
                    }
                }
            }

            public override IEnumerable<InputPosition> Values 
            {
                get
                {
                    for (var i = 0; i < evt.PointerCount; i++)
                    {
                        if (i == evt.ActionIndex)
                        {
                            continue;
                        }
                        yield return GetValueAt(i);
                    }
                }
            }

            /// <summary>
            /// An id that is absent, or that belongs to the lifting pointer, counts as not
            /// contained.
            /// </summary>
            public override bool ContainsKey(int key)
            {
                var i = evt.FindPointerIndex(key);
                return i >= 0 && i != evt.ActionIndex;
            }

            /// <summary>
            /// Gives the same pairs as Keys and Values, in pointer-index order, without the lifting
            /// pointer.
            /// </summary>
            public override IEnumerator<KeyValuePair<int, InputPosition>> GetEnumerator()
            {
                for (var i = 0; i < evt.PointerCount; i++)
                {
                    if(i == evt.ActionIndex)
                    {
                        continue;
                    }
                    yield return new KeyValuePair<int, InputPosition>(evt.GetPointerId(i), GetValueAt(i));
                }
            }
        }
    }
}
