/*
 * Adapts the shared sensor data to the Android sensor screen. Most members pass straight through
 * to SensorModelData. What this class adds is the drawer list and the choice of panel for each
 * side. The drawer list is rebuilt from scratch whenever the graph collection changes. Pressing an
 * entry goes through ShowPanel, which picks a side and raises CloseDrawer. The class forwards four
 * of the data's property changes and raises its own only when a panel object really changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.CommonResources.Properties;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;

namespace BrilaNo.AndroidApp.UIModel {
	/// <summary>
	/// The sensor screen of the Android app over the platform-neutral sensor data. The drawer lists
	/// the readings, the configuration, the reading table, one entry per graph and, under a "new
	/// graph" header, one entry per graph kind; a pressed entry is shown in the right panel when
	/// there is one, else in the left. The reading list always goes to the left panel.
	/// </summary>
	internal sealed class AndroidSensorModel : IAndroidSensorModel {
		private readonly SensorModelData data;
		/// <summary>
		/// The three fixed panels are made once, so ShowPanel and the setters can recognise them by
		/// reference.
		/// </summary>
		private readonly ReadingListPanel readingListPanel;
		private readonly ConfigListPanel configListPanel;
		private readonly ReadingTablePanel readingTablePanel;
		/// <summary>
		/// leftPanel starts at the reading list, and every later value is a non-null panel;
		/// rightPanel is null while no right panel is shown.
		/// </summary>
		private IPanelContentModel leftPanel;
		private IPanelContentModel rightPanel;
		private bool showRightPanel;

		public AndroidSensorModel(SensorModelData data) {
			this.data = data;
			readingListPanel = new ReadingListPanel(data);
			configListPanel = new ConfigListPanel(data);
			readingTablePanel = new ReadingTablePanel(data);
			leftPanel = readingListPanel;
			data.PropertyChanged += Data_PropertyChanged;
			data.Graphs.CollectionChanged += Graphs_CollectionChanged;
			// Fills the drawer now, because UpdateDrawerEntries otherwise runs only when the
			// graphs change.
			UpdateDrawerEntries();
		}

		public IReadOnlyList<IReadingDataModel> Readings => data.ReadingsData;
		public IReadOnlyList<IConfigModel> Configurations => data.Configurations;
		public void ScreenClosed() => data.ScreenClosed();
		public string Title => data.Title;
		public StatusModel Status => data.Status;
		public bool IsLogging => data.IsLogging;

		public bool UpdatesEnabled {
			get => data.UpdatesEnabled;
			set => data.UpdatesEnabled = value;
		}

		public IUIAction<ISensorView> ShowSensorInfoAction => data.ShowSensorInfoAction;
		public IUIAction<ISensorView> ShareReadingSnapshotAction => data.ShareReadingSnapshotAction;
		public IUIAction<ISensorView> StartLoggingAction => data.StartLoggingAction;
		public IUIAction<ISensorView> StopLoggingAction => data.StopLoggingAction;
		public IUIAction<ISensorView> LoadPresetAction => data.LoadPresetAction;
		public ObservableCollection<ISensorActionModel> SensorActions => data.SensorActions;
		public ObservableCollection<ISensorModeModel> Modes => data.Modes;
		/// <summary>
		/// Rebuilding raises a Reset for Clear and then one Add per entry, so a bound view sees
		/// each step.
		/// </summary>
		public ObservableCollection<IDrawerEntry> DrawerEntries { get; } = new ObservableCollection<IDrawerEntry>();

		public event EventHandler CloseDrawer;
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Set by the view: false when the screen has no right panel, which then shows nothing.
		/// </summary>
		public bool ShowRightPanel {
			get => showRightPanel;
			set {
				showRightPanel = value;
				// Turning on keeps the current right panel, which is null after the panel was off,
				// so the configuration list shows. Example: true gives the configuration list,
				// false gives null, and true again gives the configuration list again.
				RightPanel = value ? (rightPanel ?? configListPanel) : null;
			}
		}

		public IPanelContentModel LeftPanel {
			get => leftPanel;
			private set {
				// No event for the same object. Pressing a fixed entry twice raises once, but a
				// graph entry after a rebuild carries a new GraphPanel and raises again.
				if (leftPanel != value) {
					leftPanel = value;
					OnPropertyChanged(nameof(LeftPanel));
				}
			}
		}

		public IPanelContentModel RightPanel {
			get => rightPanel;
			private set {
				if (rightPanel != value) {
					rightPanel = value;
					OnPropertyChanged(nameof(RightPanel));
				}
			}
		}

		public IDrawerListMultiSelectModel CreateDrawerMultiSelectModel() => new DrawerMultiSelectModel(this);

		private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e) {
			// These names are also the names of this class's pass-through properties, so each one
			// is forwarded as it is.
			switch (e.PropertyName) {
			case nameof(SensorModelData.Title):
			case nameof(SensorModelData.Status):
			case nameof(SensorModelData.UpdatesEnabled):
			case nameof(SensorModelData.IsLogging):
				OnPropertyChanged(e.PropertyName);
				break;
			}
		}

		private void Graphs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			// The drawer is rebuilt first; the checks below then test panels against the data's
			// current graphs with Contains.
			UpdateDrawerEntries();
			// A panel showing a deleted graph goes back to the readings or the configuration.
			if (LeftPanel is GraphPanel left && !data.Graphs.Contains(left.Graph)) {
				LeftPanel = readingListPanel;
			}
			// RightPanel is null while the right panel is hidden, so this test then fails and
			// nothing changes.
			if (RightPanel is GraphPanel right && !data.Graphs.Contains(right.Graph)) {
				RightPanel = configListPanel;
			}
		}

		private void UpdateDrawerEntries() {
			// Every entry is made anew, each graph entry with a fresh GraphPanel; the two header
			// entries are disabled and only split the list.
			DrawerEntries.Clear();
			DrawerEntries.Add(new PanelEntry(this, Resources.Readings, readingListPanel));
			DrawerEntries.Add(new PanelEntry(this, Resources.Configuration, configListPanel));
			DrawerEntries.Add(new PanelEntry(this, Resources.ReadingTable, readingTablePanel));
			DrawerEntries.Add(new HeaderEntry(Resources.Graphs));
			foreach (var graph in data.Graphs) {
				DrawerEntries.Add(new GraphEntry(this, graph));
			}
			DrawerEntries.Add(new HeaderEntry(Resources.NewGraph));
			// The three graph kinds are offered in this fixed order, each with its own
			// NewGraphAction over the data.
			foreach (var kind in new[] { GraphKind.Bar, GraphKind.Time, GraphKind.DataSet }) {
				DrawerEntries.Add(new NewGraphEntry(this, new NewGraphAction(data, kind)));
			}
		}

		private void ShowPanel(IPanelContentModel panel) {
			// Example: with a right panel, pressing Configuration or a graph sets RightPanel,
			// while pressing Readings still sets LeftPanel.
			if (ShowRightPanel && panel != readingListPanel) {
				RightPanel = panel;
			} else {
				LeftPanel = panel;
			}
			// Raised even when the chosen panel was already shown.
			CloseDrawer?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Runs a new-graph action and shows the graph it adds.
		/// </summary>
		private async Task CreateGraph(ISensorView view, NewGraphAction action) {
			// Closed first, before the action is awaited.
			CloseDrawer?.Invoke(this, EventArgs.Empty);
			var count = data.Graphs.Count;
			await action.Run(view);
			// A graph is shown only if the count grew, so an action that adds nothing leaves the
			// panels alone. Example: with 2 graphs before and 3 after, the last graph in the
			// collection is shown.
			if (data.Graphs.Count > count) {
				ShowPanel(Panel(data.Graphs.Last()));
			}
		}

		/// <summary>
		/// Each call makes a new object, so two panels for the same graph are never equal by
		/// reference.
		/// </summary>
		private static IPanelContentModel Panel(IGraphModel graph) => new GraphPanel(graph);

		#region drawer entries

		private sealed class HeaderEntry : IDrawerEntry {
			public HeaderEntry(string name) {
				Name = name;
			}

			public string Name { get; }
			/// <summary>
			/// Headers are disabled, and pressing one does nothing.
			/// </summary>
			public bool IsHeader => true;
			public bool IsEnabled => false;
			public Task OnPress(ISensorView view) => Task.CompletedTask;
		}

		private class PanelEntry : IDrawerEntry {
			private readonly AndroidSensorModel parent;
			private readonly IPanelContentModel panel;

			public PanelEntry(AndroidSensorModel parent, string name, IPanelContentModel panel) {
				this.parent = parent;
				this.panel = panel;
				Name = name;
			}

			public string Name { get; }
			public bool IsHeader => false;
			public bool IsEnabled => true;

			/// <summary>
			/// The panel switch is synchronous, so the task is already complete.
			/// </summary>
			public Task OnPress(ISensorView view) {
				parent.ShowPanel(panel);
				return Task.CompletedTask;
			}
		}

		private sealed class GraphEntry : PanelEntry, IGraphDrawerEntry {
			public GraphEntry(AndroidSensorModel parent, IGraphModel graph)
				: base(parent, graph.Name, Panel(graph)) {
				// The graph is kept so the multi-select model can tell which selected entries are
				// graphs to delete.
				Graph = graph;
			}

			public IGraphModel Graph { get; }
		}

		private sealed class NewGraphEntry : IDrawerEntry {
			private readonly AndroidSensorModel parent;
			private readonly NewGraphAction action;

			public NewGraphEntry(AndroidSensorModel parent, NewGraphAction action) {
				this.parent = parent;
				this.action = action;
			}

			public string Name => action.Name;
			public bool IsHeader => false;
			public bool IsEnabled => true;
			/// <summary>
			/// Returns the whole creation, so the caller can await the graph being shown.
			/// </summary>
			public Task OnPress(ISensorView view) => parent.CreateGraph(view, action);
		}

		#endregion

		#region panels

		private sealed class ReadingListPanel : IPanelContentModelReadingList {
			private readonly SensorModelData data;

			public ReadingListPanel(SensorModelData data) {
				this.data = data;
			}

			public ObservableCollection<IReadingDataModel> ReadingsData => data.ReadingsData;
			public Task MoveReadingDataTo(IReadingDataModel readingData, int newPosition) => data.MoveReadingDataTo(readingData, newPosition);
			/// <summary>
			/// Each panel calls the visitor method for its own kind, so callers choose by kind
			/// without type tests.
			/// </summary>
			public TResult Visit<TResult>(IPanelContentModelVisitor<TResult> visitor) => visitor.VisitReadingList(this);
		}

		private sealed class ConfigListPanel : IPanelContentModelConfigList {
			private readonly SensorModelData data;

			public ConfigListPanel(SensorModelData data) {
				this.data = data;
			}

			public ObservableCollection<IConfigModel> Configurations => data.Configurations;
			public TResult Visit<TResult>(IPanelContentModelVisitor<TResult> visitor) => visitor.VisitConfigList(this);
		}

		private sealed class ReadingTablePanel : IPanelContentModelReadingTable {
			private readonly SensorModelData data;

			public ReadingTablePanel(SensorModelData data) {
				this.data = data;
			}

			public IReadingTableModel ReadingTable => data.ReadingTable;
			public TResult Visit<TResult>(IPanelContentModelVisitor<TResult> visitor) => visitor.VisitReadingTable(this);
		}

		private sealed class GraphPanel : IPanelContentModelGraph {
			public GraphPanel(IGraphModel graph) {
				Graph = graph;
			}

			public IGraphModel Graph { get; }
			public TResult Visit<TResult>(IPanelContentModelVisitor<TResult> visitor) => visitor.VisitGraph(this);
		}

		#endregion

		/// <summary>
		/// Graphs selected in the drawer, to be deleted together. Other entries can be selected
		/// but are not deleted.
		/// </summary>
		private sealed class DrawerMultiSelectModel : IDrawerListMultiSelectModel, IUIAction<ISensorView> {
			private readonly AndroidSensorModel parent;
			/// <summary>
			/// A set, so selecting the same entry twice counts once.
			/// </summary>
			private readonly HashSet<IDrawerEntry> selected = new HashSet<IDrawerEntry>();

			public DrawerMultiSelectModel(AndroidSensorModel parent) {
				this.parent = parent;
			}

			/// <summary>
			/// Counts every selected entry. Example: two graph entries and one panel entry give 3,
			/// though only the two graphs would be deleted.
			/// </summary>
			public string Title => string.Format(Resources.NSelected, selected.Count);
			/// <summary>
			/// True as soon as any selected entry is a graph entry.
			/// </summary>
			public bool DeleteActionEnabled => selected.OfType<IGraphDrawerEntry>().Any();
			public IUIAction<ISensorView> DeleteAction => this;
			string IUIAction<ISensorView>.Name => Resources.DeleteGraph;
			string IUIAction<ISensorView>.ShortName => Resources.DeleteGraph;

			public event PropertyChangedEventHandler PropertyChanged;
			public event EventHandler SelectionFinished;

			public void SetDrawerEntrySelected(IDrawerEntry entry, bool isSelected) {
				// The enabled state is read before and after the change, so its event fires only
				// when it flips. Example: selecting the first graph raises both Title and
				// DeleteActionEnabled; a second graph raises only Title.
				var deleteWasEnabled = DeleteActionEnabled;
				if (isSelected ? selected.Add(entry) : selected.Remove(entry)) {
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
				}
				if (deleteWasEnabled != DeleteActionEnabled) {
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DeleteActionEnabled)));
				}
			}

			async Task IUIAction<ISensorView>.Run(ISensorView view) {
				// Copied into a list before SelectionFinished is raised, so the deletion uses the
				// selection as it stood.
				var graphs = selected.OfType<IGraphDrawerEntry>().Select(entry => entry.Graph).ToList();
				SelectionFinished?.Invoke(this, EventArgs.Empty);
				// Any change this makes to data.Graphs runs Graphs_CollectionChanged, which
				// rebuilds the drawer and moves panels off deleted graphs.
				await parent.data.DeleteGraphs(graphs, view);
			}
		}
	}
}
