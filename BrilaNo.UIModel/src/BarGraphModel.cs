/*
 * Builds the data a bar graph view draws from a sensor's double readings and their latest results.
 * Create resolves the stored reading IDs against the sensor's readings. GraphReadingsChanged then
 * rebuilds the bar groups and the readingMap that links each reading to its bar.
 * ReadingDataUpdated writes each new batch of results into those bars and recomputes the max/min
 * range through the current scaling. BarsUpdated signals a changed bar layout, while
 * BarDataUpdated signals new values in the same layout. The graph actions let the view change
 * readings, unit and scaling, and changes are saved back through the settings object.
 */
using BrilaNo.CommonResources;
using Calrira.SensorLibrary;
using static Calrira.SensorLibrary.Reading;
using static Calrira.SensorLibrary.ReadingResult;
using Calrira.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrilaNo.UIModel
{
	public sealed class BarGraphModel : GraphModelMultipleReadings, IBarGraphModel
	{
		public event EventHandler BarsUpdated;

		public event EventHandler BarDataUpdated;

		public IBarData BarData { get { return barData; } }

		private readonly SensorModelData sensor;
		private readonly BarGraphSettings settings;
		/// <summary>
		/// Links each DoubleReading shown as a bar to its bar object, so an incoming result can be
		/// written to the right bar; GraphReadingsChanged rebuilds it from scratch.
		/// </summary>
		private readonly Dictionary<DoubleReading, BarReadingDataImpl> readingMap = new Dictionary<DoubleReading, BarReadingDataImpl>();

		private BarDataImpl barData;
		/// <summary>
		/// Holds the last batch of double results, so bars rebuilt by GraphReadingsChanged get
		/// values at once instead of waiting for the next batch; it starts empty.
		/// </summary>
		private IReadOnlyList<DoubleResult> previousResults = new List<DoubleResult>();

		private BarGraphModel( SensorModelData sensor, BarGraphSettings settings)
		{
			this.sensor = sensor;
			this.settings = settings;
			// Starts with no groups, so BarData is never null before any readings are set.
			this.barData = new BarDataImpl(this, new BarGroupDataImpl[]{});

			GraphActions = new IUIAction<ISensorView>[]
			{
				new SelectReadingsActionClass( this ),
				new SelectUnitActionClass( this ),
				new SelectScalingActionClass( this )
			}.AsReadOnly();
		}

		public static async Task<BarGraphModel> Create( SensorModelData sensor, BarGraphSettings settings, bool isExternalModification )
		{
			var result = new BarGraphModel( sensor, settings );

			// Maps reading IDs to the sensor's double readings; ToDictionary throws if two
			// readings share an ID.
			var idToReadingMap = sensor.Readings.OfType<ReadingModel>().Select( reading => reading.Reading ).OfType<DoubleReading>().ToDictionary( reading => reading.ID );

			// When isExternalModification is true, the stored reading IDs are not applied here and
			// the model keeps its empty bar data.
			if ( !isExternalModification )
			{
				// Ignore missing readings 
				var readings = settings.Readings.Select( readingID =>
				{
					DoubleReading reading;
					if ( idToReadingMap.TryGetValue( readingID, out reading ) )
					{
						return reading;
					}
					else
					{
						return null;
					}
				} );

				await result.SetReadings( readings.Where( reading => reading != null ) );
			}

			return result;
		}

		protected override SensorModelData Sensor { get { return sensor; } }

		protected override UnitKind UnitKind { get { return settings.UnitKind; } }

		protected override ReadingUnitSelection UnitSelection { get { return settings.UnitSelection; } }

		public override string Name { get { return settings.Name; } }

		public Scaling Scaling { get { return settings.Scale; } }

		public override IGraphSettings GraphSettings { get { return settings; } }

		public override IEnumerable<IUIAction<ISensorView>> GraphActions { get; }

		public override TResult Visit<TResult>( IGraphModelVisitor<TResult> visitor )
		{
			return visitor.VisitBarGraph( this );
		}

		public override void ReadingDataUpdated( IEnumerable<ReadingResult> readingResults )
		{
			// Results of other kinds are dropped, and the list is materialized once so it can be
			// stored and iterated again later.
			var results = readingResults.OfType<DoubleResult>().ToList();

			previousResults = results;
			LoadReadingResultValues( results );

			if (BarDataUpdated != null)
			{
				BarDataUpdated( this, new EventArgs() );
			}
		}

		protected override Task SaveReadings( IEnumerable<DoubleReading> readings )
		{
			return settings.UpdateReadings( readings.Select( reading => reading.ID ) );
		}

		protected override Task SetUnitSelection( ReadingUnitSelection selection )
		{
			return settings.UpdateUnitSelection( selection );
		}

		private void LoadReadingResultValues( IEnumerable<DoubleResult> results )
		{
			// Clear old results
			foreach (var reading in readingMap.Values)
			{
				reading.RawValue = Double.NaN;
			}

			// Set new results
			foreach (var result in results)
			{
				BarReadingDataImpl barReading;
				// Results for readings that have no bar are ignored.
				if (readingMap.TryGetValue( result.DoubleReading, out barReading ))
				{
					barReading.RawValue = result.Value;
				}
			}

			// Update max/min values
			var visitor = new MaxMinUnitScalingVisitor( this, results );
			// Runs the batch through a visitor for the current Scaling, so the max/min range
			// follows the new values.
			Scaling.Visit<object>( visitor );
		}

		protected override void GraphReadingsChanged()
		{
			// The map must be emptied first because readingMap.Add below throws on a key that is
			// already present.
			readingMap.Clear();
			var groupList = ReadingGrouping.FindGroups( Readings );

			var readingGroupList = new List<BarGroupDataImpl>();
			foreach (var groups in groupList)
			{
				// Transform the entries in the readings list
				var groupEntries = new List<IBarReadingEntryID>();
				// The entry IDs come from the group list's shared reading names and are reused by
				// each group in it, so bars at the same position in different groups share an
				// identifier.
				foreach (var entryName in groups.ReadingNames)
				{
					groupEntries.Add( new BarReadingEntryIDImpl( entryName ) );
				}

				// Create data items for each group
				foreach (var group in groups.Groups)
				{
					var groupReadingList = new List<BarReadingDataImpl>();

					var entryIndex = 0;
					// Readings are paired with entry IDs by position: the first double reading of
					// a group gets the first name, the second gets the second, and so on.
					foreach (var reading in group.Readings.OfType<DoubleReading>())
					{
						var barReading = new BarReadingDataImpl( this, groupEntries[entryIndex], reading );
						groupReadingList.Add( barReading );
						readingMap.Add( reading, barReading );

						entryIndex++;
					}

					readingGroupList.Add( new BarGroupDataImpl( group.Prefix, groupReadingList.AsReadOnly() ) );
				}
			}

			// BarData is replaced only after all groups are built, and values are reloaded only
			// now that readingMap points at the new bar objects; loading earlier would write into
			// the old bars.
			barData = new BarDataImpl( this, readingGroupList.AsReadOnly() );
			LoadReadingResultValues( this.previousResults );

			if ( BarsUpdated != null )
			{
				BarsUpdated( this, new EventArgs() );
			}
		}

		private sealed class MaxMinUnitScalingVisitor : MaxMinUnitScalingVisitorBase
		{
			public MaxMinUnitScalingVisitor( GraphModelMultipleReadings parent, IEnumerable<DoubleResult> results )
				: base( results )
			{
				Parent = parent;
			}

			protected override GraphModelMultipleReadings Parent { get; }

			public override object VisitAutomatic( Scaling.Automatic scaling )
			{
				// The bar graph has no automatic mode, so automatic scaling is computed as full
				// scale.
				return VisitFullScale( new Scaling.FullScale() );
			}
		}

		private class BarDataImpl : IBarData
		{
			private readonly BarGraphModel parent;

			public BarDataImpl( BarGraphModel parent, IReadOnlyList<IBarGroupData> groups)
			{
				this.parent = parent;
				Groups = groups;
			}

			public IReadOnlyList<IBarGroupData> Groups { get; }

			/// <summary>
			/// These values are read through the parent on each access, so the range follows the
			/// latest results without rebuilding BarData.
			/// </summary>
			public double MaxValue { get { return parent.MaxValue; } }

			public double MinValue { get { return parent.MinValue; } }

			public string FormatValueLabel( double value )
			{
				// Without a current unit no label can be formatted, so an empty string is
				// returned.
				if ( parent.CurrentUnit == null )
				{
					return String.Empty;
				}
				return ReadingFormatter.Format( " ", parent.CurrentUnit, value, MaxValue );
			}
		}

		private class BarGroupDataImpl : IBarGroupData
		{
			public BarGroupDataImpl( string groupName, IReadOnlyList<BarReadingDataImpl> readings )
			{
				GroupName = groupName;
				Readings = readings;
			}

			public string GroupName { get; }

			public IReadOnlyList<IBarReadingData> Readings { get; }
		}

		private class BarReadingDataImpl : IBarReadingData
		{
			/// <summary>
			/// NaN until a result for this reading arrives, and again after any batch that lacks
			/// it.
			/// </summary>
			public double RawValue { get; set; } = double.NaN;

			public BarReadingDataImpl( BarGraphModel parent, IBarReadingEntryID id, DoubleReading reading )
			{
				this.parent = parent;
				Identifier = id;
				Reading = reading;
			}

			public IBarReadingEntryID Identifier { get; }

			public DoubleReading Reading { get; }

			public double Value
			{
				get
				{
					// Converts the stored value from the reading's own unit to the graph's current
					// unit on each read; with no current unit the bar is NaN.
					return parent.CurrentUnit == null ? double.NaN : Reading.Unit.ConvertTo( RawValue, parent.CurrentUnit );
				}
			}

			private readonly BarGraphModel parent;
		}

		private class BarReadingEntryIDImpl : IBarReadingEntryID
		{
			public BarReadingEntryIDImpl( string name )
			{
				Name = name;
			}

			public string Name { get; }
		}


		private sealed class SelectScalingActionClass : IUIAction<ISensorView>, IScalingVisitor<ScaleEditorModelNoAutoScale>
		{
			private readonly BarGraphModel parent;

			public SelectScalingActionClass( BarGraphModel parent )
			{
				this.parent = parent;
			}

			public string Name { get { return Properties.Resources.GraphScale; } }

			public string ShortName { get { return Properties.Resources.GraphScaleShort; } }

			public async Task Run( ISensorView view )
			{
				// The editor model is built from the current scaling, and both automatic and full
				// scale map to the same full-scale model.
				var scaleModel = parent.Scaling.Visit( this );
				// The new scaling is saved only when the editor was confirmed and its input is
				// valid; otherwise the settings stay as they were.
				if ( await view.ShowScaleEditor( scaleModel ) )
				{
					if ( scaleModel.IsValid )
					{
						Scaling newScaling;

						// Any mode other than custom is saved as full scale.
						if ( scaleModel.SelectedScaleModeIndex == ScaleEditorModelNoAutoScale.CustomModeIndex )
						{
							newScaling = new Scaling.Custom( scaleModel.CustomValueMaxDecimal.Value, scaleModel.CustomValueMinDecimal.Value, scaleModel.SelectedCustomValueUnit );
						}
						else
						{
							newScaling = new Scaling.FullScale();
						}

						await parent.settings.UpdateScale( newScaling );
					}
				}
			}

			public ScaleEditorModelNoAutoScale VisitAutomatic( Scaling.Automatic scaling )
			{
				return CreateFullScaleModel();
			}

			public ScaleEditorModelNoAutoScale VisitFullScale( Scaling.FullScale scaling )
			{
				return CreateFullScaleModel();
			}

			public ScaleEditorModelNoAutoScale VisitCustom( Scaling.Custom scaling )
			{
				// The stored max and min become the editor's text fields; if the stored unit is
				// not among the unit kind's units, IndexOf gives -1.
				return new ScaleEditorModelNoAutoScale( ScaleEditorModelNoAutoScale.CustomModeIndex, scaling.Max.ToString(), scaling.Min.ToString(), parent.UnitKind.Units, parent.UnitKind.Units.IndexOf( scaling.Unit ) );
			}

			private ScaleEditorModelNoAutoScale CreateFullScaleModel()
			{
				// Full scale has no bounds to edit, so the text fields are empty and the first
				// unit is preselected.
				return new ScaleEditorModelNoAutoScale( ScaleEditorModelNoAutoScale.FullScaleModeIndex, string.Empty, string.Empty, parent.UnitKind.Units, 0 );
			}
		}
	}
}
