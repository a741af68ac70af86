/*
 * Builds the fragment that shows a panel's content, with one visitor method per content kind.
 * Reading and config lists get the shared sensor view for running actions, and a reading table
 * gets only its table. Graphs are passed to a second visitor, which picks the graph fragment.
 */
using Android.App;
using BrilaNo.UIModel;

namespace BrilaNo.AndroidApp
{
	sealed class PanelFragmentFactory
		: IPanelContentModelVisitor<Fragment>
	{
		private readonly ActionQueueFragment sensorView;


		public PanelFragmentFactory(ActionQueueFragment sensorView)
		{
			this.sensorView = sensorView;
		}

		public Fragment VisitReadingList(IPanelContentModelReadingList readingList)
		{
			return new MeasurementListFragment(readingList, this.sensorView);
		}

		public Fragment VisitConfigList(IPanelContentModelConfigList configList)
		{
			return new SensorConfigurationFragment(configList, this.sensorView);
		}

		public Fragment VisitReadingTable(IPanelContentModelReadingTable readingTable)
		{
			return new ReadingTableFragment(readingTable.ReadingTable);
		}

		public Fragment VisitGraph(IPanelContentModelGraph graph)
		{
			return graph.Graph.Visit(new GraphFragmentFactory(this.sensorView)); //--No content entries here
		}
	}
}
