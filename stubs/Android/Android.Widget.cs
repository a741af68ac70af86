// Compile-only stand-in of the Android platform (Android.Widget namespace of the Android bindings).
// It holds only the types and members the Android app and libraries call, with trivial bodies,
// so that they compile on machines without the Android SDK. The app itself runs only on Android.
using System;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public interface IAdapter : Android.Runtime.IJavaObject
    {
        int Count { get; }
    }

    public interface IListAdapter : IAdapter
    {
    }

    public interface ISpinnerAdapter : IAdapter
    {
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        public abstract int Count { get; }
        public virtual int ViewTypeCount => 1;
        public virtual bool HasStableIds => false;
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual int GetItemViewType(int position) => 0;
        public virtual bool IsEnabled(int position) => true;
        public virtual bool AreAllItemsEnabled() => true;
        /// <summary>
        /// Empty here, so views bound to the adapter are not refreshed; on Android it notifies the
        /// adapter's observers so the list redraws.
        /// </summary>
        public void NotifyDataSetChanged() { }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => null;
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public const int InvalidPosition = -1;
        public int Count { get; }
        /// <summary>
        /// None of these four events is ever raised in this stub; on Android they fire on item
        /// click, long click, selection and loss of selection.
        /// </summary>
        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;
        public event EventHandler<NothingSelectedEventArgs> NothingSelected;

        public class ItemClickEventArgs : EventArgs
        {
            public int Position { get; }
        }

        public class ItemLongClickEventArgs : EventArgs
        {
            public int Position { get; }
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public int Position { get; }
        }

        public class NothingSelectedEventArgs : EventArgs
        {
        }
    }

    public abstract class AdapterView<T> : AdapterView where T : IAdapter
    {
        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public virtual T Adapter { get; set; }
    }

    public abstract class AbsListView : AdapterView<IListAdapter>
    {
        protected AbsListView(Context context) : base(context) { }
        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public SparseBooleanArray CheckedItemPositions { get; } = new SparseBooleanArray();
        public void SetMultiChoiceModeListener(IMultiChoiceModeListener listener) { }
        /// <summary>
        /// Always gives InvalidPosition here; on Android it gives the position of the row under the
        /// point, or InvalidPosition when there is none.
        /// </summary>
        public int PointToPosition(int x, int y) => InvalidPosition;

        public interface IMultiChoiceModeListener : ActionMode.ICallback
        {
            void OnItemCheckedStateChanged(ActionMode mode, int position, long id, bool @checked);
        }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context) { }
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class Spinner : AdapterView<ISpinnerAdapter>
    {
        public Spinner(Context context) : base(context) { }
        /// <summary>
        /// Always 0 here, and SetSelection below does nothing; on Android this is the selected
        /// item's position.
        /// </summary>
        public int SelectedItemPosition { get; }
        public void SetSelection(int position) { }
        public void SetSelection(int position, bool animate) { }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; }
        public string Hint { get; set; }
        public float TextSize { get; set; }
        public Typeface Typeface { get; set; }
        public ColorStateList TextColors { get; }
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public void SetText(Java.Lang.ICharSequence text, BufferType type) { }
        public void AddTextChangedListener(ITextWatcher watcher) { }

        public enum BufferType
        {
            Normal = 0,
            Spannable = 1,
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public void SelectAll() { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public abstract class CompoundButton : Button
    {
        protected CompoundButton(Context context) : base(context) { }
        /// <summary>
        /// Setting Checked here raises no CheckedChange, unlike Android, where a change of state
        /// calls the listener.
        /// </summary>
        public bool Checked { get; set; }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public class CheckedChangeEventArgs : EventArgs
        {
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public Orientation Orientation { get; set; }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class TableLayout : LinearLayout
    {
        public TableLayout(Context context) : base(context) { }
        public bool StretchAllColumns { get; set; }
        public bool ShrinkAllColumns { get; set; }

        public new class LayoutParams : LinearLayout.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class TableRow : LinearLayout
    {
        public TableRow(Context context) : base(context) { }

        public new class LayoutParams : LinearLayout.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }
}
