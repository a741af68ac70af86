/*
 * Base adapter for lists of plain strings. Subclasses give the row count and the text for each
 * position, and this class draws each row with the platform's one-line list item layout.
 */
using System;
using Android.App;
using Android.Widget;
using Android.Views;
using Android.Runtime;
using Java.Lang;

namespace BrilaNo.AndroidApp
{
    abstract class SimpleStringAdapter : BaseAdapter
    {
        private readonly Activity activity;

        public SimpleStringAdapter(Activity activity)
        {
            this.activity = activity;
        }

        public override Java.Lang.Object GetItem(int position)
        {
            // No item object is exposed; callers use the position and GetItemText instead.
            return null;
        }

        public abstract string GetItemText(int position);

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            //--See http://stackoverflow.com/a/2345129 and http://stackoverflow.com/a/3446375 ...

            if (convertView == null)
            {
                convertView = this.activity.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem1, parent, false);
            }

            var text = this.GetItemText(position);
            convertView.FindViewById<TextView>(Android.Resource.Id.Text1)
                       .Text = text;

            return convertView;
        }
    }
}
