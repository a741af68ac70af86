/*
 * Holds the choices for creating a graph: a name and one reading picked by index from a fixed
 * list. Reading names are copied once at construction. Changing the name or the index raises its
 * own change event and then recomputes IsValid, which raises a change of its own only when the
 * result differs.
 */
using Calrira.Utilities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BrilaNo.UIModel
{
	public class GraphCreatorModel : IGraphCreatorModel
	{
		public GraphCreatorModel(string graphName, IReadOnlyList<IReadingModel> readings, int selectedReadingIndex)
		{
			this.graphName          = graphName;
			this.readings           = readings;
			// ToList copies the names, so renaming a reading later does not change this list.
			ReadingNames            = readings.Select(reading => reading.Name).ToList().AsReadOnly();
			this.selectedReadingIndex = selectedReadingIndex;

			UpdateIsValid();
		}

		public string Title => Properties.Resources.CreateGraph;

		public bool IsValid
		{
			get { return isValid; }
			set
			{
				if (isValid != value)
				{
					isValid = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValid)));
				}
			}
		}

		public string GraphName
		{
			get { return graphName; }
			set
			{
				if (graphName != value)
				{
					graphName = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GraphName)));
					UpdateIsValid();
				}
			}
		}

		public IReadOnlyList<string> ReadingNames { get; }

		public int SelectedReadingIndex
		{
			get { return selectedReadingIndex; }
			set
			{
				if (selectedReadingIndex != value)
				{
					selectedReadingIndex = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedReadingIndex)));
					UpdateIsValid();
				}
			}
		}

		/// <summary>
		/// Indexes readings with no range check of its own; IsValid is what reports whether the
		/// index is in range.
		/// </summary>
		public IReadingModel SelectedReading => readings[SelectedReadingIndex];

		private void UpdateIsValid()
		{
			// For example, with three readings, the name "Temp" and index 2 give true; index 3 or
			// -1, or a name of only spaces, gives false.
			IsValid = !string.IsNullOrWhiteSpace(GraphName) &&
				SelectedReadingIndex >= 0 && SelectedReadingIndex < readings.Count;
		}

		private bool isValid;

		private string graphName;
		private readonly IReadOnlyList<IReadingModel> readings;
		private int selectedReadingIndex;

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
