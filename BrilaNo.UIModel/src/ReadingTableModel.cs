/*
 * Turns a list of readings and their latest data into grouped tables for display. Only readings
 * that have a data entry are grouped. Each group list yields one table whose titles come from the
 * group prefixes and the shared reading names. Each update replaces Tables as a whole and raises
 * PropertyChanged.
 */
using static Calrira.SensorLibrary.Reading;
using Calrira.Utilities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace BrilaNo.UIModel
{
	internal class ReadingTableModel : IReadingTableModel
	{
		public ReadingTableModel()
		{
		}

		public IReadOnlyList<IReadingTableData> Tables { get; private set; }

		public Task ReadingsListUpdated( IEnumerable<ReadingModel> readings, IEnumerable<ReadingDataModel> readingsData )
		{
			// Tables is materialized, so the view sees one fixed snapshot until the next update,
			// and PropertyChanged then tells the view to reread it.
			Tables = GenerateTables( readings, readingsData ).ToList().AsReadOnly();

			if ( PropertyChanged != null )
			{
				PropertyChanged( this, new PropertyChangedEventArgs( nameof( Tables ) ) );
			}

			// The work is synchronous, so an already completed task meets the interface.
			return Task.FromResult( 0 );
		}

		private static IEnumerable<IReadingTableData> GenerateTables( IEnumerable<ReadingModel> readings, IEnumerable<ReadingDataModel> readingsData )
		{
			// A reading left out of the last batch has no row, so it is left out of the tables too.
			return ReadingGrouping.FindGroups( readings.Select( reading => reading.Reading ).Where( reading => readingsData.Any( data => data.Reading.Reading.Equals( reading ) ) ) ).Select( groupList => CreateTableData( groupList, readingsData ) );
		}

		private static IReadingTableData CreateTableData( ReadingGrouping.GroupList groupList, IEnumerable<ReadingDataModel> readings )
		{
			// Keys are the underlying readings, and ToDictionary throws if a reading appears in
			// two data entries. Because of the filter in GenerateTables, each lookup below finds
			// its reading.
			var readingLookup = readings.ToDictionary( reading => reading.Reading.Reading );
			var rowTitles = groupList.ReadingNames.ToArray();

			var columnTitles = new List<string>();
			var readingData = new List<IReadingDataModel[]>();

			// Each group adds one title from its prefix and one array of data models, in the
			// group's reading order.
			foreach (var group in groupList.Groups)
			{
				columnTitles.Add( group.Prefix );
				readingData.Add( group.Readings.Select( reading => readingLookup[reading] ).ToArray() );
			}

			return new ReadingTableData( columnTitles.ToArray(), rowTitles, readingData.ToArray() );
		}

		private class ReadingTableData : IReadingTableData
		{
			private readonly string[] rowTitles;
			private readonly string[] columnTitles;
			private readonly IReadingDataModel[][] readingData;

			public ReadingTableData( string[] rowTitles, string[] columnTitles, IReadingDataModel[][] readingData)
			{
				this.rowTitles = rowTitles;
				this.columnTitles = columnTitles;
				this.readingData = readingData;
			}

			/// <summary>
			/// The counts come straight from the title arrays passed to the constructor.
			/// </summary>
			public int ColumnCount { get { return columnTitles.Length; } }

			public int RowCount { get { return rowTitles.Length; } }

			public string ColumnTitleAt( int column )
			{
				return columnTitles[column];
			}

			public string RowTitleAt( int row )
			{
				return rowTitles[row];
			}

			public IReadingDataModel ReadingDataAt( int row, int column )
			{
				return readingData[row][column];
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
