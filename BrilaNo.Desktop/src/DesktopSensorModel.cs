using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.UIModel;
using static BrilaNo.CommonResources.Properties.Resources;

namespace BrilaNo.Desktop
{
	/// <summary>
	/// The model of one sensor window: the shared sensor data, a menu bar built from its actions,
	/// modes and graphs, and the panel that shows either one graph or the reading table.
	/// </summary>
	internal sealed class DesktopSensorModel : IDesktopSensorModel
	{
		private readonly SensorModelData data;
		private readonly DesktopMenuBar menuBar = new DesktopMenuBar();
		private readonly DesktopMenu modesMenu = new DesktopMenu(SensorMode);
		private readonly DesktopMenu actionsMenu = new DesktopMenu(DeviceActions);
		private readonly DesktopMenu graphsMenu = new DesktopMenu(Graphs);
		private readonly DesktopMenu helpMenu = new DesktopMenu(HelpMenuHeader);
		private PanelContentModelBase viewPanel;

		public DesktopSensorModel(SensorModelData data)
		{
			this.data = data;
			// Title, Status, UpdatesEnabled and IsLogging are the data's own, so its changes are
			// passed on under the same names.
			data.PropertyChanged += (sender, e) => this.PropertyChanged?.Invoke(this, e);

			var fileMenu = new DesktopMenu(FileMenuHeader);
			fileMenu.Items.Add(new DesktopMenuItemUIAction(data.LoadPresetAction));
			fileMenu.Items.Add(new DesktopMenuItemUIAction(data.ShareReadingSnapshotAction));
			fileMenu.Items.Add(new DesktopSeparatorMenuItem());
			fileMenu.Items.Add(new DesktopMenuItemUIAction(data.StartLoggingAction));
			fileMenu.Items.Add(new DesktopMenuItemUIAction(data.StopLoggingAction));

			var toolsMenu = new DesktopMenu(ToolsMenuHeader);
			toolsMenu.Items.Add(new CheckBoxMenuItem(EnableUpdates, data, nameof(data.UpdatesEnabled),
				() => data.UpdatesEnabled, view => { data.UpdatesEnabled = !data.UpdatesEnabled; return Task.FromResult(0); }));
			toolsMenu.Items.Add(this.modesMenu);
			toolsMenu.Items.Add(this.actionsMenu);

			this.helpMenu.Items.Add(new DesktopMenuItemUIAction(data.ShowSensorInfoAction));

			foreach (var menu in new[] { fileMenu, toolsMenu, this.graphsMenu, this.helpMenu })
				this.menuBar.Menus.Add(menu);

			// Modes, device functions and graphs change as the device and the session change, so
			// their menus are rebuilt from the collections each time.
			data.Modes.CollectionChanged += (sender, e) => this.UpdateModesMenu();
			data.SensorActions.CollectionChanged += (sender, e) => this.UpdateActionsMenu();
			data.Graphs.CollectionChanged += this.Graphs_CollectionChanged;
			this.UpdateModesMenu();
			this.UpdateActionsMenu();
			this.UpdateGraphsMenu();

			this.ShowPanel(this.DefaultPanel());
		}

		#region IDesktopSensorModel Members

		public string Title => this.data.Title;

		public StatusModel Status => this.data.Status;

		public IDesktopMenuBar MenuBar => this.menuBar;

		public ObservableCollection<IReadingDataModel> Readings => this.data.ReadingsData;

		public ObservableCollection<IConfigModel> Configurations => this.data.Configurations;

		IReadOnlyList<IReadingDataModel> ISensorModel.Readings => this.data.ReadingsData;

		IReadOnlyList<IConfigModel> ISensorModel.Configurations => this.data.Configurations;

		public IPanelContentModel ViewPanel => this.viewPanel;

		public void ScreenClosed() => data.ScreenClosed();

		public Task MoveReadingDataTo(IReadingDataModel readingData, int newPosition) =>
			this.data.MoveReadingDataTo(readingData, newPosition);

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		/// <summary>
		/// The first graph, or the reading table when the sensor has no graph.
		/// </summary>
		private PanelContentModelBase DefaultPanel() =>
			this.data.Graphs.Count > 0
				? (PanelContentModelBase)new GraphPanel(this.data.Graphs[0])
				: new ReadingTablePanel(this.data.ReadingTable);

		/// <summary>
		/// Swaps the panel and its menus; the panel menus stand just before the Help menu.
		/// </summary>
		private void ShowPanel(PanelContentModelBase panel)
		{
			if (this.viewPanel != null)
				foreach (var menu in this.viewPanel.Menus)
					this.menuBar.Menus.Remove(menu);

			this.viewPanel = panel;

			foreach (var menu in panel.Menus)
				this.menuBar.Menus.Insert(this.menuBar.Menus.IndexOf(this.helpMenu), menu);

			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.ViewPanel)));
		}

		private bool IsShown(IGraphModel graph) => (this.viewPanel as GraphPanel)?.Graph == graph;

		private void UpdateModesMenu()
		{
			this.modesMenu.Items.Clear();
			foreach (var mode in this.data.Modes)
				this.modesMenu.Items.Add(new CheckBoxMenuItem(mode.Name, mode, nameof(mode.IsSelected),
					() => mode.IsSelected, mode.SwitchTo));
			this.modesMenu.IsEnabled = this.modesMenu.Items.Count > 0;
		}

		private void UpdateActionsMenu()
		{
			this.actionsMenu.Items.Clear();
			foreach (var action in this.data.SensorActions)
				this.actionsMenu.Items.Add(new DesktopMenuItemUIAction(new UIAction(action.Name, action.Run)));
			this.actionsMenu.IsEnabled = this.actionsMenu.Items.Count > 0;
		}

		/// <summary>
		/// The reading table and one check box entry per graph choose the panel; below them the
		/// entries that add and delete graphs.
		/// </summary>
		private void UpdateGraphsMenu()
		{
			this.graphsMenu.Items.Clear();
			this.graphsMenu.Items.Add(new CheckBoxMenuItem(ReadingTable, this, nameof(this.ViewPanel),
				() => this.viewPanel is ReadingTablePanel,
				view => { this.ShowPanel(new ReadingTablePanel(this.data.ReadingTable)); return Task.FromResult(0); }));
			foreach (var graph in this.data.Graphs)
				this.graphsMenu.Items.Add(new CheckBoxMenuItem(graph.Name, this, nameof(this.ViewPanel),
					() => this.IsShown(graph),
					view => { this.ShowPanel(new GraphPanel(graph)); return Task.FromResult(0); }));
			this.graphsMenu.Items.Add(new DesktopSeparatorMenuItem());

			var newGraphMenu = new DesktopMenu(NewGraph);
			foreach (var kind in new[] { GraphKind.Bar, GraphKind.Time, GraphKind.DataSet })
				newGraphMenu.Items.Add(new DesktopMenuItemUIAction(new NewGraphAction(this.data, kind)));
			this.graphsMenu.Items.Add(newGraphMenu);
			this.graphsMenu.Items.Add(new DesktopMenuItemUIAction(new UIAction(DeleteGraph, this.DeleteGraphs)));
		}

		private void Graphs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			this.UpdateGraphsMenu();

			// A new graph is shown at once; a deleted one that was shown gives way to the default.
			if (e.Action == NotifyCollectionChangedAction.Add)
				this.ShowPanel(new GraphPanel((IGraphModel)e.NewItems[0]));
			else if (this.viewPanel is GraphPanel panel && !this.data.Graphs.Contains(panel.Graph))
				this.ShowPanel(this.DefaultPanel());
		}

		private async Task DeleteGraphs(ISensorView view)
		{
			var graphs = this.data.Graphs.Select(graph => Tuple.Create(graph, false)).ToList();
			var selected = await view.ShowMultipleChoiceSelector(DeleteGraph, graphs, new GraphNameSelector());

			if (selected.HasValue && selected.Value.Count > 0)
				await this.data.DeleteGraphs(selected.Value, view);
		}

		private sealed class GraphNameSelector : INameSelector<IGraphModel>
		{
			public string GetName(IGraphModel graph) => graph.Name;
		}

		/// <summary>
		/// A plain menu action made from a name and what it runs.
		/// </summary>
		private sealed class UIAction : IUIAction<ISensorView>
		{
			private readonly Func<ISensorView, Task> run;

			public UIAction(string name, Func<ISensorView, Task> run)
			{
				this.Name = name;
				this.run = run;
			}

			public string Name { get; }
			public string ShortName => this.Name;
			public Task Run(ISensorView view) => this.run(view);
		}

		/// <summary>
		/// A check box entry whose state is read from a model; it announces a change whenever the
		/// model announces the property the state depends on.
		/// </summary>
		private sealed class CheckBoxMenuItem : DesktopCheckBoxMenuItem
		{
			private readonly Func<bool> isChecked;
			private readonly Func<ISensorView, Task> run;

			public CheckBoxMenuItem(string text, INotifyPropertyChanged source, string property,
				Func<bool> isChecked, Func<ISensorView, Task> run)
			{
				this.Text = text;
				this.isChecked = isChecked;
				this.run = run;
				source.PropertyChanged += (sender, e) =>
				{
					if (e.PropertyName == property)
						this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsChecked)));
				};
			}

			public override string Text { get; }
			public override bool IsChecked => this.isChecked();
			public override event PropertyChangedEventHandler PropertyChanged;
			public override Task Run(ISensorView view) => this.run(view);
		}
	}
}
