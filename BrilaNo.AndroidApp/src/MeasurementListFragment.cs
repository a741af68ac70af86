/*
 * Lists a panel's readings and keeps the list current while the fragment is started. OnStart
 * subscribes to the reading collection and to each reading's property changes, and OnStop removes
 * those handlers; any such change makes the adapter redraw. The nested adapter gives the first row
 * a larger or bar-meter layout and supports drag-to-reorder by moving the data in the model.
 * Tapping a row offers that reading's actions in a choice dialog and runs the chosen one.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;
using Android.OS;
using Android.Views;
using Android.Widget;
using BrilaNo.UIModel;
using DraggableListView;
using Calrira.Utilities;

namespace BrilaNo.AndroidApp
{	
	public sealed class MeasurementListFragment : MeasurementFragmentBase
	{
		private readonly IPanelContentModelReadingList readingList;
		private readonly ActionQueueFragment sensorView;

		private DraggableListView.DraggableListView listView;
		private ReadingAdapter adapter;

		public MeasurementListFragment(IPanelContentModelReadingList readingList, ActionQueueFragment sensorView)
		{
			this.readingList = readingList;
			this.sensorView = sensorView;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// The fragment survives configuration changes, so the reading list and sensor view
			// passed to the constructor are kept. Only the views are rebuilt in OnCreateView.
			this.RetainInstance = true;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.MeasurementList, container, false);

			this.listView = view.FindViewById<DraggableListView.DraggableListView>(Resource.Id.lstReadings);
			this.adapter = new ReadingAdapter(this);
			this.listView.Adapter = this.adapter;

			this.listView.ItemClick += this.ListView_ItemClick;

			return view;
		}

		public override void OnDestroyView()
		{
			base.OnDestroyView();
			// The handlers reach the adapter through ?., so changes that arrive while no view
			// exists are ignored instead of failing.
			this.listView = null;
			this.adapter = null;
		}

		public override void OnStart()
		{
			base.OnStart();

			//--We only need to watch as long as the list is visible

			this.readingList.ReadingsData.CollectionChanged += this.Readings_CollectionChanged;
			foreach(var reading in this.readingList.ReadingsData)
			{
				reading.PropertyChanged += this.Reading_PropertyChanged;
			}
			// Readings may have changed while the fragment was stopped, so the list is redrawn
			// once after subscribing.
			this.adapter?.NotifyDataSetChanged();
		}

		public override void OnStop()
		{
			base.OnStop();

			this.readingList.ReadingsData.CollectionChanged -= this.Readings_CollectionChanged;
			foreach(var reading in this.readingList.ReadingsData)
			{
				reading.PropertyChanged -= this.Reading_PropertyChanged;
			}
		}

		private void Readings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch(e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					// New readings get the property handler too, so later edits to them redraw the
					// list.
					foreach(var reading in e.NewItems.Cast<IReadingDataModel>())
					{
						reading.PropertyChanged += this.Reading_PropertyChanged;
					}
					this.adapter?.NotifyDataSetChanged();

					break;
				case NotifyCollectionChangedAction.Move:
					this.adapter?.NotifyDataSetChanged();
					break;
				case NotifyCollectionChangedAction.Remove:
					foreach(var reading in e.OldItems.Cast<IReadingDataModel>())
					{
						reading.PropertyChanged -= this.Reading_PropertyChanged;
					}
					this.adapter?.NotifyDataSetChanged();
					break;
				case NotifyCollectionChangedAction.Replace:
					foreach(var reading in e.OldItems.Cast<IReadingDataModel>())
					{
						reading.PropertyChanged -= this.Reading_PropertyChanged;
					}
					foreach(var reading in e.NewItems.Cast<IReadingDataModel>())
					{
						reading.PropertyChanged += this.Reading_PropertyChanged;
					}
					this.adapter?.NotifyDataSetChanged();
					break;
				// Resetting the collection is rejected with NotSupportedException. Only Add, Move,
				// Remove and Replace are handled.
				case NotifyCollectionChangedAction.Reset:
					throw new NotSupportedException();
				default:
					break;
			}
		}

		private void Reading_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			this.adapter?.NotifyDataSetChanged();
		}

		class ReadingAdapter : BaseAdapter<IReadingDataModel>, IDraggableListAdapter
		{
			/// <summary>
			/// These are the row view types. ViewTypeCount is 3, so the list recycles each layout
			/// only into rows of the same type.
			/// </summary>
			const int NormalReadingType = 0;
			const int LargeReadingType = 1;
			const int BarReadingType = 2;

			private readonly MeasurementListFragment frag;
			/// <summary>
			/// Position of the row being dragged, which GetView hides. int.MinValue matches no
			/// position, so no row is hidden.
			/// </summary>
			private int mobileCellPosition = int.MinValue;

			public ReadingAdapter(MeasurementListFragment frag)
			{
				this.frag = frag;
			}

			public override int Count
			{
				get { return this.frag.readingList?.ReadingsData?.Count ?? 0; }
			}

			public override IReadingDataModel this[int position]
			{
				get
				{
					return this.frag.readingList?.ReadingsData?[position];
				}
			}

			public override bool HasStableIds
			{
				get { return false; }
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override int ViewTypeCount
			{
				get { return 3; }
			}

			public int mMobileCellPosition
			{
				get { return this.mobileCellPosition; }
				set
				{
					this.mobileCellPosition = value;
					// Setting the position redraws every row, which shows the previously hidden
					// row again and hides the new one.
					this.NotifyDataSetChanged();
				}
			}

			public override int GetItemViewType(int position)
			{
				// Only row 0 with a non-empty result gets a special type: Bar when it has a data
				// range, otherwise Large. For example, a first reading with a result and a range
				// gives 2; the same reading at row 1 gives 0.
				var reading =  this[position];
                if (position == 0 && reading != null && !String.IsNullOrEmpty(reading.ResultDisplay))
				{
					//--Special type for the first item (Result reading) only
					//--For largest cell, size should be fixed at all places!
					//--This also affects GetView and DraggableListView (mainly its positioning)
					if (reading.DataRange != null)
					{
						return BarReadingType;
					}
					else
					{
						return LargeReadingType;
					}
				}
				return NormalReadingType;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var reading = this[position];

				// A recycled view already has the layout for its type from GetItemViewType. Only a
				// new view needs inflating, using the same conditions.
				if (convertView == null)
				{
					if (position == 0 && reading != null && !String.IsNullOrEmpty(reading.ResultDisplay))
					{
						//--Normal row, but bigger
						if (reading.DataRange != null)
						{
							convertView = this.frag.Activity.LayoutInflater.Inflate(Resource.Layout.ListItemMeasurementBar, parent, false);
						}
						else
						{
							convertView = this.frag.Activity.LayoutInflater.Inflate(Resource.Layout.ListItemMeasurementLarge, parent, false);
						}
						
						//--Data range handled below
					}
					else
					{
						//--Normal row
						convertView = this.frag.Activity.LayoutInflater.Inflate(Resource.Layout.ListItemMeasurement, parent, false);
					}
				}

				//--We should not get null here, but we do in some cases,
				//and we don't want a crash
				convertView.FindViewById<TextView>(Resource.Id.readingName).Text =
					reading?.Reading.Name;
                // The value text is coloured by the reading's status through Helpers; a null
                // reading passes null for both.
                convertView.FindViewById<TextView>(Resource.Id.readingValueView).SetText(
                    Helpers.ColorStringForStatus(reading?.ReadingStatus, reading?.ResultDisplay), TextView.BufferType.Spannable);

				if (position == 0 && reading != null && !String.IsNullOrEmpty(reading.ResultDisplay))
				{
					//--Special for first item
					if (reading.DataRange != null)
					{
						var dataRange = reading.DataRange.Value;
						convertView.FindViewById<TextView>(Resource.Id.minTextView).Text = dataRange.Min;
						convertView.FindViewById<TextView>(Resource.Id.maxTextView).Text = dataRange.Max;
						convertView.FindViewById<BarMeterView>(Resource.Id.signalStrengthBarMeterView).Value = dataRange.Value;
					}
				}

                // The dragged row stays invisible, and TranslationY is cleared so that a reused
                // view does not keep an earlier vertical offset.
                convertView.Visibility = position == this.mMobileCellPosition ? ViewStates.Invisible : ViewStates.Visible;
                convertView.TranslationY = 0;

                return convertView;
			}

			/// <summary>
			/// Called with list positions during a drag. For example, MoveItem(3, 1) asks the model
			/// to move the reading at 3 to position 1, then marks row 1 as the dragged row.
			/// </summary>
			public void MoveItem(int from, int to)
			{
                this.frag.readingList.MoveReadingDataTo(this[from], to);

                this.mMobileCellPosition = to;
            }
		}

        private async void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var reading = this.readingList.ReadingsData[e.Position].Reading;
            if (!reading.Actions.Any())
            {
                //--Nothing to show
                return;
            }

            // If the dialog yields no choice, nothing runs; otherwise the chosen action runs
            // against the sensor view.
            var chosenAction = await this.sensorView.ShowChoiceDialog(null, reading.Actions, new ReadingActionNameSelector());
            if (chosenAction.HasValue)
            {
                await chosenAction.Value.Run(this.sensorView);
            }
        }
    }
}
