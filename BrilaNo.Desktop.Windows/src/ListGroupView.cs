/*
 * Flattens the groups into one collection of entries behind a ListCollectionView. The view's
 * grouping looks up each entry's group name in a dictionary. Any change to the group collection or
 * to a group's items leads to a full Rebuild. Rebuild first unhooks every watched group, so no
 * handler is ever attached twice. Changes raised off the UI thread are queued to the view's
 * dispatcher.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// Shows the entries of a model's list groups as one list grouped under the group names, so a
	/// ListBox item's content is the entry itself. Model changes may come from any thread; the
	/// list is rebuilt on the UI thread.
	/// </summary>
	sealed class ListGroupView<TUIView>
	{
		private readonly ObservableCollection<ListGroup<TUIView>> groups;
		/// <summary>
		/// The groups whose Items carry the handler, kept so Rebuild can unhook exactly those, even
		/// groups already removed from the collection.
		/// </summary>
		private readonly List<ListGroup<TUIView>> watchedGroups = new List<ListGroup<TUIView>>();
		private readonly ObservableCollection<IListEntry<TUIView>> entries = new ObservableCollection<IListEntry<TUIView>>();
		private readonly Dictionary<IListEntry<TUIView>, string> groupNames = new Dictionary<IListEntry<TUIView>, string>();

		public ListGroupView(ObservableCollection<ListGroup<TUIView>> groups)
		{
			this.groups = groups;
			var view = new ListCollectionView(this.entries);
			view.GroupDescriptions.Add(new EntryGroupDescription(this.groupNames));
			this.View = view;

			groups.CollectionChanged += this.Groups_Changed;
			this.Rebuild();
		}

		public ICollectionView View { get; }

		private void Groups_Changed(object sender, NotifyCollectionChangedEventArgs e)
		{
			// A ListCollectionView is a DispatcherObject, so this is the dispatcher of the thread
			// that created the view.
			var dispatcher = ((DispatcherObject)this.View).Dispatcher;
			if (dispatcher.CheckAccess())
				this.Rebuild();
			else
				dispatcher.InvokeAsync(this.Rebuild);
		}

		private void Rebuild()
		{
			foreach (var group in this.watchedGroups)
				group.Items.CollectionChanged -= this.Groups_Changed;
			this.watchedGroups.Clear();
			this.entries.Clear();
			this.groupNames.Clear();

			foreach (var group in this.groups)
			{
				group.Items.CollectionChanged += this.Groups_Changed;
				this.watchedGroups.Add(group);
				foreach (var entry in group.Items)
				{
					// An entry in two groups is listed twice, and both copies take the name of the
					// last group.
					this.groupNames[entry] = group.Name;
					this.entries.Add(entry);
				}
			}
		}

		private sealed class EntryGroupDescription : GroupDescription
		{
			private readonly Dictionary<IListEntry<TUIView>, string> groupNames;

			public EntryGroupDescription(Dictionary<IListEntry<TUIView>, string> groupNames)
			{
				this.groupNames = groupNames;
			}

			/// <summary>
			/// An entry missing from the dictionary falls into a group with an empty name.
			/// </summary>
			public override object GroupNameFromItem(object item, int level, CultureInfo culture) =>
				this.groupNames.TryGetValue((IListEntry<TUIView>)item, out var name) ? name : string.Empty;
		}
	}
}
