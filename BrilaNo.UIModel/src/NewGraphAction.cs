/*
 * Offers one menu action per graph kind. Run keeps the sensor's readings that fit the kind and
 * lets the user name the graph and pick a reading in the creator dialog. It then builds the
 * settings and the graph model and hands the graph to the sensor data to add.
 */
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using static BrilaNo.CommonResources.Properties.Resources;

namespace BrilaNo.UIModel
{
	public enum GraphKind
	{
		Bar,
		Time,
		DataSet
	}

	/// <summary>
	/// Asks for a graph's name and reading, then adds a graph of the given kind to the sensor's
	/// session; the graph starts at full scale with automatic units. Bar and time graphs take
	/// single-value readings, data-set graphs array readings.
	/// </summary>
	public sealed class NewGraphAction : IUIAction<ISensorView>
	{
		private readonly SensorModelData data;
		private readonly GraphKind kind;

		public NewGraphAction(SensorModelData data, GraphKind kind)
		{
			this.data = data;
			this.kind = kind;
		}

		/// <summary>
		/// Bar and Time have their own titles; any other kind falls to the data-set title.
		/// </summary>
		public string Name =>
			this.kind == GraphKind.Bar ? NewBarGraph : this.kind == GraphKind.Time ? NewTimeGraph : NewDataSetGraph;

		public string ShortName => this.Name;

		public async Task Run(ISensorView view)
		{
			// Only ReadingModel entries are kept, and only those whose reading is of the type this
			// kind needs.
			var readings = this.data.Readings.OfType<ReadingModel>()
				.Where(reading => this.kind == GraphKind.DataSet
					? reading.Reading is Reading.DoubleArrayReading
					: reading.Reading is Reading.DoubleReading)
				.ToList();
			// With no matching reading the suggested name is null.
			var model = new GraphCreatorModel(readings.FirstOrDefault()?.Name, readings, 0);

			// A cancelled dialog adds nothing.
			if (!await view.ShowGraphCreatorDialog(model))
				return;

			// The cast holds because every choice offered came from the ReadingModel list above.
			var reading = ((ReadingModel)model.SelectedReading).Reading;
			var unitKind = reading.Unit.UnitKind;
			GraphModelBase graph;
			switch (this.kind)
			{
				case GraphKind.Bar:
					graph = await BarGraphModel.Create(this.data, new BarGraphSettings(this.data.SessionData, model.GraphName,
						unitKind, new[] { reading.ID }, new Scaling.FullScale(), new ReadingUnitSelectionAutomatic()), false);
					break;
				case GraphKind.Time:
					graph = await TimeGraphModel.Create(this.data, new TimeGraphSettings(this.data.SessionData, model.GraphName,
						unitKind, new[] { reading.ID }, new Scaling.FullScale(), new ReadingUnitSelectionAutomatic()), false);
					break;
				default:
					// Data-set graphs are created synchronously and start with no markers.
					graph = DataSetGraphModel.Create(this.data, new DataSetGraphSettings(this.data.SessionData, model.GraphName,
						unitKind, reading.ID, new Scaling.FullScale(), new ReadingUnitSelectionAutomatic(), new GraphMarkerSettings[0]), false);
					break;
			}

			await this.data.AddNewGraph(graph);
		}
	}
}
