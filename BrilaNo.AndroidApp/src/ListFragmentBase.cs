/*
 * Base for fragments that show an observable collection of groups as one flat ListView, with each
 * group as a header row followed by its item rows. While the fragment is started, it listens to
 * the group collection, to each group's item collection and properties, and to each item's
 * properties. Any such change rebuilds the whole flat list through the adapter's UpdateList. A tap
 * runs the item's default action, with clicks blocked until that action finishes. A long press
 * offers the item's actions in a choice dialog. Subclasses supply the groups and the view object
 * that actions receive.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using BrilaNo.UIModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace BrilaNo.AndroidApp
{
    public abstract class ListFragmentBase<TView> : ActionQueueFragment
    {
        ListView listView;
        EntryListAdapter adapter;
        /// <summary>
        /// Remembers that a tap action is still running, so a view recreated meanwhile starts
        /// unclickable.
        /// </summary>
        bool disableListViewClicks;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The instance survives activity recreation and keeps its model references. Only its
            // views are rebuilt, which is why listView and adapter are cleared in OnDestroyView.
            RetainInstance = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.listview, container, false);
            listView = view.FindViewById<ListView>(Android.Resource.Id.List);
            listView.Clickable = !disableListViewClicks;
            listView.ItemClick += ListView_ItemClick;
            listView.ItemLongClick += ListView_ItemLongClick;
            // The adapter starts with no rows and is first filled by UpdateList in OnStart.
            adapter = new EntryListAdapter(Activity, Entries);
            listView.Adapter = adapter;
            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            // With these null, handlers that use adapter?. and the null check on listView skip UI
            // work until the next OnCreateView.
            listView = null;
            adapter = null;
        }

        public override void OnStart()
        {
            base.OnStart();
            // Subscriptions are made here and removed in OnStop with the same shape, so a stopped
            // fragment gets no model events. An unmatched += would cause duplicate rebuilds after
            // the next start.
            Entries.CollectionChanged += Entries_CollectionChanged;
            foreach (var entry in Entries)
            {
                entry.Items.CollectionChanged += GroupEntries_CollectionChanged;
                entry.PropertyChanged += Group_PropertyChanged;
                foreach (var item in entry.Items)
                    ((INotifyPropertyChanged)item).PropertyChanged += Entry_PropertyChanged;
            }
            // Rebuilds once at start to pick up changes made while the fragment was stopped.
            adapter.UpdateList();
        }

        public override void OnStop()
        {
            base.OnStop();
            Entries.CollectionChanged -= Entries_CollectionChanged;
            foreach (var entry in Entries)
            {
                entry.Items.CollectionChanged -= GroupEntries_CollectionChanged;
                entry.PropertyChanged -= Group_PropertyChanged;
                foreach (var item in entry.Items)
                    ((INotifyPropertyChanged)item).PropertyChanged -= Entry_PropertyChanged;
            }
        }

        /// <summary>
        /// Keeps handlers in step with the group collection. A Reset, as raised by
        /// ObservableCollection.Clear, falls to the default branch and throws
        /// NotSupportedException.
        /// </summary>
        private void Entries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Group-level handlers and handlers for items already inside an added group
                    // are attached here.
                    foreach (ListGroup<TView> entry in e.NewItems.Cast<ListGroup<TView>>())
                    {
                        entry.Items.CollectionChanged += GroupEntries_CollectionChanged;
                        entry.PropertyChanged += Group_PropertyChanged;
                        foreach (var item in entry.Items)
                            ((INotifyPropertyChanged)item).PropertyChanged += Entry_PropertyChanged;
                    }
                    adapter?.UpdateList();
                    break;
                case NotifyCollectionChangedAction.Move:
                    adapter?.UpdateList();
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (ListGroup<TView> entry in e.OldItems.Cast<ListGroup<TView>>())
                    {
                        entry.Items.CollectionChanged -= GroupEntries_CollectionChanged;
                        entry.PropertyChanged -= Group_PropertyChanged;
                    }
                    adapter?.UpdateList();
                    break;
                // Old groups are detached before new ones are attached. A group replaced by itself
                // therefore ends with its group-level handlers attached once.
                case NotifyCollectionChangedAction.Replace:
                    foreach (ListGroup<TView> entry in e.OldItems.Cast<ListGroup<TView>>())
                    {
                        entry.Items.CollectionChanged -= GroupEntries_CollectionChanged;
                        entry.PropertyChanged -= Group_PropertyChanged;
                    }
                    foreach (ListGroup<TView> entry in e.NewItems.Cast<ListGroup<TView>>())
                    {
                        entry.Items.CollectionChanged += GroupEntries_CollectionChanged;
                        entry.PropertyChanged += Group_PropertyChanged;
                        foreach (var item in entry.Items)
                            ((INotifyPropertyChanged)item).PropertyChanged += Entry_PropertyChanged;
                    }
                    adapter?.UpdateList();
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Shared by every group's item collection. The sender is not needed, because each change
        /// rebuilds the whole flat list, and a Reset throws here as well.
        /// </summary>
        private void GroupEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (IListEntry<TView> item in e.NewItems.Cast<IListEntry<TView>>())
                        ((INotifyPropertyChanged)item).PropertyChanged += Entry_PropertyChanged;
                    adapter?.UpdateList();
                    break;
                case NotifyCollectionChangedAction.Move:
                    adapter?.UpdateList();
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (IListEntry<TView> item in e.OldItems.Cast<IListEntry<TView>>())
                        ((INotifyPropertyChanged)item).PropertyChanged -= Entry_PropertyChanged;
                    adapter?.UpdateList();
                    break;
                case NotifyCollectionChangedAction.Replace:
                    foreach (IListEntry<TView> item in e.OldItems.Cast<IListEntry<TView>>())
                        ((INotifyPropertyChanged)item).PropertyChanged -= Entry_PropertyChanged;
                    foreach (IListEntry<TView> item in e.NewItems.Cast<IListEntry<TView>>())
                        ((INotifyPropertyChanged)item).PropertyChanged += Entry_PropertyChanged;
                    adapter?.UpdateList();
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Property changes of any kind trigger a full rebuild, since there is no per-row refresh.
        /// </summary>
        void Entry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            adapter?.UpdateList();
        }

        void Group_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            adapter?.UpdateList();
        }

        protected abstract TView ToView();
        protected abstract ObservableCollection<ListGroup<TView>> Entries { get; }

        /// <summary>
        /// As an async void handler, this returns at the await. Clicks stay blocked until the
        /// action's task ends, and the finally restores them even if the action throws. listView
        /// may be null by then if the view was destroyed meanwhile.
        /// </summary>
        async void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            try
            {
                listView.Clickable = false;
                disableListViewClicks = true;
                await adapter[e.Position]?.DefaultAction(ToView());            
            }
            finally
            {
                if (listView != null)
                    listView.Clickable = true;
                disableListViewClicks = false;
            }
        }

        private void ListView_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            HandleEntryContextActions(adapter[e.Position]);
        }

        /// <summary>
        /// Entries without actions return without showing a dialog.
        /// </summary>
        private async void HandleEntryContextActions(IListEntry<TView> entry)
        {
            if (!entry.Actions.Any())
                return;

            var action = await this.ShowChoiceDialog(null, entry.Actions.ToList(), new EntryActionNameSelector());
            // The ?. skips Run when ValueOrDefault yields null. A chosen action gets the same view
            // object that default actions get.
            action.ValueOrDefault()?.Run(ToView());
        }

        private class EntryActionNameSelector : INameSelector<IListEntryActionModel<TView>>
        {
            public string GetName(IListEntryActionModel<TView> choice)
            {
                return choice.Name;
            }
        }

        /// <summary>
        /// Flattens groups into rows. For example, group A with items a1 and a2, plus an empty
        /// group B, gives [header A, a1, a2, header B] with Count 4. Click positions index into
        /// this list.
        /// </summary>
        sealed class EntryListAdapter : BaseAdapter<IListEntry<TView>>
        {
            readonly Android.App.Activity activity;
            readonly List<IListEntry<TView>> flatEntries = new List<IListEntry<TView>>();
            readonly IList<ListGroup<TView>> entries;

            public EntryListAdapter(Android.App.Activity activity, IList<ListGroup<TView>> entries)
            {
                this.activity = activity;
                this.entries = entries;
            }

            /// <summary>
            /// Rebuilds from scratch on every call, then has the ListView redraw all rows.
            /// </summary>
            public void UpdateList()
            {
                flatEntries.Clear();
                foreach (var entry in entries)
                {
                    flatEntries.Add(new ListEntryHeader<TView>(entry));
                    foreach (var item in entry.Items)
                        flatEntries.Add(item);
                }
                NotifyDataSetChanged();
            }

            public override IListEntry<TView> this[int position]
            {                
                get => flatEntries[position];
            }

            public override int Count
            {
                get => flatEntries.Count;
            }

            public override long GetItemId(int position)
            {
                // The id is just the position, which shifts whenever rows are inserted, hence
                // HasStableIds is false.
                return position;
            }

            /// <summary>
            /// Two view types keep header and entry layouts in separate recycling pools.
            /// GetItemViewType must return 0 or 1 to match this count.
            /// </summary>
            public override int ViewTypeCount => 2;

            public override int GetItemViewType(int position)
            {
                if (flatEntries[position] is ListEntryHeader<TView>)
                    return 0;
                else
                    return 1;
            }

            /// <summary>
            /// Headers are never enabled, so the ListView does not report taps on them, while
            /// entries follow their own IsEnabled.
            /// </summary>
            public override bool IsEnabled(int position)
            {
                var entry = flatEntries[position];
                return !(entry is ListEntryHeader<TView>) && entry.IsEnabled;
            }

            public override bool HasStableIds => false;

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var entry = flatEntries[position];
                var header = entry as ListEntryHeader<TView>;

                // Inflation happens only when there is no recycled view. A reused view is rebound
                // below, including Enabled, because it still carries the previous row's state.
                if (convertView == null)
                {
                    if (header != null)
                        convertView = activity.LayoutInflater.Inflate(Resource.Layout.listheader, parent, false);
                    else
                        convertView = activity.LayoutInflater.Inflate(Resource.Layout.listentry, parent, false);                    
                }

                // Both layouts must contain a TextView with this id, since one lookup serves
                // headers and entries alike.
                var textView = convertView.FindViewById<TextView>(Resource.Id.listEntry_NameTextBox);
                textView.Text = entry.Name;
                
                textView.Enabled = entry.IsEnabled;

                // Only header rows have their loading indicator shown or hidden, following the
                // group's ShowLoadingIndicator.
                if (header != null)
                {
                    convertView.FindViewById(Resource.Id.listEntry_Progress).Visibility = header.Group.ShowLoadingIndicator ? ViewStates.Visible : ViewStates.Gone;
                }

                return convertView;
            }
        }
    }
}
