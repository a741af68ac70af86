/*
 * Defines the Android view-model contracts for one sensor screen: its title, status, actions,
 * modes, a left drawer of entries and two side panels. Each panel exposes an IPanelContentModel of
 * one of four kinds (reading list, config list, reading table, graph). A view finds out which kind
 * it has by passing an IPanelContentModelVisitor to Visit, which calls back the visitor method for
 * that kind.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BrilaNo.AndroidApp;
using BrilaNo.CommonResources;
using BrilaNo.CommonResources.Properties;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Sensors;

namespace BrilaNo.AndroidApp {
	/// <summary>
	/// A row in the left drawer. OnPress is asynchronous and receives the current view to act on.
	/// </summary>
	public interface IDrawerEntry {
		string Name { get; }
		bool IsHeader { get; }
		bool IsEnabled { get; }
		Task OnPress(ISensorView view);
	}

	/// <summary>
	/// A drawer entry tied to a graph, so code holding the entry can reach the graph it stands for.
	/// </summary>
	internal interface IGraphDrawerEntry : IDrawerEntry {
		IGraphModel Graph { get; }
	}

	public interface IAndroidSensorModel : ISensorModel, INotifyPropertyChanged {
		// In Qt application, the title is in the view class, but for Android it's easier to put it here
		string Title { get; }
		StatusModel Status { get; }
		bool UpdatesEnabled { get; set; }
		bool IsLogging { get; }

		IUIAction<ISensorView> ShowSensorInfoAction { get; }
		IUIAction<ISensorView> ShareReadingSnapshotAction { get; }
		IUIAction<ISensorView> StartLoggingAction { get; }
		IUIAction<ISensorView> StopLoggingAction { get; }
		IUIAction<ISensorView> LoadPresetAction { get; }

		ObservableCollection<ISensorActionModel> SensorActions { get; }
		ObservableCollection<ISensorModeModel> Modes { get; }

		// event to close the drawer when user selects a function from this sensor
		event EventHandler CloseDrawer;

		// contents of left drawer
		ObservableCollection<IDrawerEntry> DrawerEntries { get; }

		/// <summary>
		/// Settable so the view can show or hide the right panel; LeftPanel and RightPanel give the
		/// content each panel displays.
		/// </summary>
		bool ShowRightPanel { get; set; }

		IPanelContentModel LeftPanel { get; }
		IPanelContentModel RightPanel { get; }

		/// <summary>
		/// Creates a separate selection model for picking several drawer entries, for example to
		/// delete them together through its DeleteAction.
		/// </summary>
		IDrawerListMultiSelectModel CreateDrawerMultiSelectModel();
	}

	public interface IPanelContentModel {
		TResult Visit<TResult>(IPanelContentModelVisitor<TResult> visitor);
	}

	public interface IPanelContentModelConfigList : IPanelContentModel {
		ObservableCollection<IConfigModel> Configurations { get; }
	}

	public interface IPanelContentModelGraph : IPanelContentModel {
		IGraphModel Graph { get; }
	}

	public interface IPanelContentModelReadingList : IPanelContentModel {
		ObservableCollection<IReadingDataModel> ReadingsData { get; }
		
		/// <summary>
		/// Moves an entry to a new index in ReadingsData; it is asynchronous, so await it before
		/// relying on the new order.
		/// </summary>
		Task MoveReadingDataTo(IReadingDataModel readingData, int newPosition);
	}

	public interface IPanelContentModelReadingTable : IPanelContentModel {
		IReadingTableModel ReadingTable { get; }
	}

	public interface IDrawerListMultiSelectModel : INotifyPropertyChanged {
		string Title { get; }
		void SetDrawerEntrySelected(IDrawerEntry entry, bool selected);
		bool DeleteActionEnabled { get; }
		IUIAction<ISensorView> DeleteAction { get; }
		event EventHandler SelectionFinished;
	}

	/// <summary>
	/// TResult is covariant (out), so a visitor that returns a derived type can be used where a
	/// base result type is expected.
	/// </summary>
	public interface IPanelContentModelVisitor<out TResult> {
		TResult VisitReadingList(IPanelContentModelReadingList readingList);
		TResult VisitConfigList(IPanelContentModelConfigList configList);
		TResult VisitReadingTable(IPanelContentModelReadingTable readingTable);
		TResult VisitGraph(IPanelContentModelGraph graph);
	}
}
