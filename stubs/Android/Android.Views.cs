// Compile-only stand-in of the Android platform (Android.Views namespace of the Android bindings).
// It holds only the types and members the Android app and libraries call, with trivial bodies,
// so that they compile on machines without the Android SDK. The app itself runs only on Android.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        PointerDown = 5,
        PointerUp = 6,
    }

    public enum GravityFlags
    {
        Start = 8388611,
    }

    public enum KeyEventActions
    {
        Down = 0,
        Up = 1,
    }

    public enum Keycode
    {
        Back = 4,
    }

    public enum SoftInput
    {
        StateVisible = 4,
    }

    public enum WindowFeatures
    {
        NoTitle = 1,
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { }
        public View(Context context, IAttributeSet attrs) { }
        public View(Context context, IAttributeSet attrs, int defStyle) { }
        public int Width { get; }
        public int Height { get; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; }
        public bool Clickable { get; set; }
        public float TranslationY { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        protected virtual void OnDraw(Canvas canvas) { }
        public virtual bool OnTouchEvent(MotionEvent e) => false;
        public void Invalidate() { }
        /// <summary>
        /// Always null in this stub, unlike Android, which searches the view hierarchy for the id.
        /// </summary>
        public View FindViewById(int id) => null;
        public T FindViewById<T>(int id) where T : View => (T)this.FindViewById(id);
        public void SetBackgroundResource(int resid) { }
        public void SetPadding(int left, int top, int right, int bottom) { }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public void AddView(View child) { }
        public void RemoveAllViews() { }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int MarginStart { get; set; }
            public int MarginEnd { get; set; }
            public int TopMargin { get; set; }
            public int BottomMargin { get; set; }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        /// <summary>
        /// Inflation yields null here, unlike Android, which builds the view tree from the layout
        /// resource.
        /// </summary>
        public View Inflate(int resource, ViewGroup root) => null;
        public View Inflate(int resource, ViewGroup root, bool attachToRoot) => null;
    }

    public class MenuInflater : Java.Lang.Object
    {
        public void Inflate(int menuRes, IMenu menu) { }
    }

    public interface IMenu : Android.Runtime.IJavaObject
    {
        IMenuItem FindItem(int id);
        IMenuItem Add(string title);
        IMenuItem Add(int groupId, int itemId, int order, string title);
        ISubMenu AddSubMenu(int groupId, int itemId, int order, string title);
        void SetGroupCheckable(int group, bool checkable, bool exclusive);
    }

    public interface ISubMenu : IMenu
    {
    }

    public interface IMenuItem : Android.Runtime.IJavaObject
    {
        int ItemId { get; }
        Drawable Icon { get; }
        IMenuItem SetTitle(string title);
        IMenuItem SetVisible(bool visible);
        IMenuItem SetChecked(bool @checked);
        IMenuItem SetEnabled(bool enabled);
        IMenuItem SetOnMenuItemClickListener(IMenuItemOnMenuItemClickListener menuItemClickListener);
    }

    public interface IMenuItemOnMenuItemClickListener : Android.Runtime.IJavaObject
    {
        bool OnMenuItemClick(IMenuItem item);
    }

    public abstract class ActionMode : Java.Lang.Object
    {
        public string Title { get; set; }
        public MenuInflater MenuInflater { get; } = new MenuInflater();
        public void Invalidate() { }
        public void Finish() { }

        public interface ICallback : Android.Runtime.IJavaObject
        {
            bool OnActionItemClicked(ActionMode mode, IMenuItem item);
            bool OnCreateActionMode(ActionMode mode, IMenu menu);
            void OnDestroyActionMode(ActionMode mode);
            bool OnPrepareActionMode(ActionMode mode, IMenu menu);
        }
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        public MotionEventActions ActionMasked { get; }
        public int ActionIndex { get; }
        public int PointerCount { get; }
        public int HistorySize { get; }
        /// <summary>
        /// Maps an index straight to an id and back, unlike Android, which keeps separate pointer
        /// ids and returns -1 for an unknown id in FindPointerIndex.
        /// </summary>
        public int GetPointerId(int pointerIndex) => pointerIndex;
        public int FindPointerIndex(int pointerId) => pointerId;
        public float GetX(int pointerIndex) => 0;
        public float GetY(int pointerIndex) => 0;
        public float GetHistoricalX(int pointerIndex, int pos) => 0;
        public float GetHistoricalY(int pointerIndex, int pos) => 0;
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEventActions Action { get; }
    }

    public class Window : Java.Lang.Object
    {
        public void SetSoftInputMode(SoftInput mode) { }
    }
}
