// Stand-in for the draggable list view library, which is not available: a ListView whose rows
// the user reorders by pressing and holding a row, then dragging it up or down. It holds only
// what the reading list and its layout use.
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace DraggableListView
{
    /// <summary>
    /// The adapter of a DraggableListView. mMobileCellPosition is the position of the row being
    /// dragged (the adapter hides that row), int.MinValue when no row is dragged. MoveItem moves
    /// the item at from to to.
    /// </summary>
    public interface IDraggableListAdapter
    {
        int mMobileCellPosition { get; set; }

        void MoveItem(int from, int to);
    }

    public class DraggableListView : ListView
    {
        private const int NoDrag = int.MinValue;

        private int dragPosition = NoDrag;

        public DraggableListView(Context context) : base(context)
        {
            this.Init();
        }

        public DraggableListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            this.Init();
        }

        private IDraggableListAdapter DraggableAdapter => this.Adapter as IDraggableListAdapter;

        private void Init()
        {
            this.ItemLongClick += this.DraggableListView_ItemLongClick;
        }

        private void DraggableListView_ItemLongClick(object sender, ItemLongClickEventArgs e)
        {
            if (this.DraggableAdapter == null)
            {
                return;
            }
            this.dragPosition = e.Position;
            this.DraggableAdapter.mMobileCellPosition = e.Position;
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            if (this.dragPosition == NoDrag || this.DraggableAdapter == null)
            {
                return base.OnTouchEvent(e);
            }
            switch (e.ActionMasked)
            {
                case MotionEventActions.Move:
                    // The row under the finger takes the dragged item's place.
                    var position = this.PointToPosition((int)e.GetX(0), (int)e.GetY(0));
                    if (position != InvalidPosition && position != this.dragPosition)
                    {
                        this.DraggableAdapter.MoveItem(this.dragPosition, position);
                        this.dragPosition = position;
                    }
                    return true;
                case MotionEventActions.Up:
                case MotionEventActions.Cancel:
                    this.dragPosition = NoDrag;
                    this.DraggableAdapter.mMobileCellPosition = NoDrag;
                    return true;
                default:
                    return true;
            }
        }
    }
}
