/*
 * Holds the settings of a graph over one array reading, built either from stored session XML by
 * FromSession or directly by callers such as the new-graph action. Each Update method replaces its
 * value while holding the owning session's modification lock. It then writes the whole session
 * through UpdateSessionData. Visit routes the settings to the visitor's data-set case.
 */
namespace BrilaNo.UIModel
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Calrira.SensorLibrary;

    /// <summary>
    /// Settings of a data-set graph: one array reading, its scale and unit, and its markers.
    /// </summary>
    public sealed class DataSetGraphSettings : IGraphSettingsWithMarkers
    {
        /// <summary>
        /// The owning session: its lock guards every edit here, and its UpdateSessionData stores
        /// them.
        /// </summary>
        private readonly SessionData sessionData;

        /// <summary>
        /// Backing list of Markers; UpdateMarkers refills it in place, so the read-only view made
        /// once in the constructor stays current.
        /// </summary>
        private readonly List<GraphMarkerSettings> markers = new List<GraphMarkerSettings>();

        public DataSetGraphSettings(SessionData sessionData, string name, UnitKind unitKind, ReadingID reading, Scaling scale, ReadingUnitSelection unitSelection, IEnumerable<GraphMarkerSettings> markers)
        {
            this.sessionData = sessionData;
            this.Name = name;
            this.UnitKind = unitKind;
            this.Reading = reading;
            this.Scale = scale;
            this.UnitSelection = unitSelection;
            this.markers.AddRange(markers);

            // A view over the private list, as in BarGraphSettings.
            this.Markers = this.markers.AsReadOnly();
        }

        /// <summary>
        /// As in BarGraphSettings: an unknown unit kind throws to the manager, which drops the
        /// graph; an unknown scale or unit falls back to full scale or automatic.
        /// </summary>
        public static DataSetGraphSettings FromSession(SessionData sessionData, Sessions.Xml.DataSetGraphSettings settings)
        {
            // Resolved first because both deserializers below need the unit kind to find their
            // units, and because a failure here is outside both try blocks.
            UnitKind unitKind = UnitKind.FindUnitKind(new UnitKindID(settings.UnitKindID));

            Scaling scale;
            try
            {
                // A missing Scale element gives full scale through the null checks without
                // reaching the catch; the catch handles only a stored unit this unit kind does not
                // know.
                scale = settings.Scale?.Visit(new ScalingDeserializer(unitKind)) ?? new Scaling.FullScale();
            }
            catch (UnitNotFoundException ex)
            {
                // Logged rather than rethrown, so one unknown unit keeps the graph with a default
                // scale.
                sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(ex);

                scale = new Scaling.FullScale();
            }

            ReadingUnitSelection unitSelection;
            try
            {
                // Same pattern as the scale: no stored selection means automatic units.
                unitSelection = settings.UnitSelection?.Visit(new UnitSelectionDeserializer(unitKind)) ?? new ReadingUnitSelectionAutomatic();
            }
            catch (UnitNotFoundException ex)
            {
                sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(ex);

                unitSelection = new ReadingUnitSelectionAutomatic();
            }

            // A missing marker list gives an empty sequence; Select is lazy and is enumerated
            // once, by the constructor's AddRange.
            var markers = (settings.Markers ?? new List<Sessions.Xml.GraphMarker>()).Select(GraphMarkerSettings.FromSession);

            // An absent name becomes "Data Set Graph"; the reading ID is wrapped as stored and not
            // checked against the sensor.
            return new DataSetGraphSettings(sessionData, settings.Name ?? "Data Set Graph", unitKind, new ReadingID(settings.Reading), scale, unitSelection, markers);
        }

        public string Name { get; private set; }

        public UnitKind UnitKind { get; }

        public ReadingID Reading { get; }

        public Scaling Scale { get; private set; }

        public ReadingUnitSelection UnitSelection { get; private set; }

        public IReadOnlyList<GraphMarkerSettings> Markers { get; }

        /// <summary>
        /// Each Update method changes its field under the session's modification lock and then
        /// saves the session.
        /// </summary>
        public async Task UpdateName(string name)
        {
            using (await this.sessionData.ModificationLock())
            {
                this.Name = name;
            }

            // The save runs after the lock is released; UpdateSessionData takes no lock itself.
            await this.sessionData.UpdateSessionData();
        }

        public async Task UpdateScale(Scaling scale)
        {
            using (await this.sessionData.ModificationLock())
            {
                this.Scale = scale;
            }

            await this.sessionData.UpdateSessionData();
        }

        public async Task UpdateUnitSelection(ReadingUnitSelection unitSelection)
        {
            using (await this.sessionData.ModificationLock())
            {
                this.UnitSelection = unitSelection;
            }

            await this.sessionData.UpdateSessionData();
        }

        public async Task UpdateMarkers(IEnumerable<GraphMarkerSettings> markers)
        {
            using (await this.sessionData.ModificationLock())
            {
                // Clear runs before the argument is enumerated, so a lazy sequence built over
                // Markers itself would come out empty.
                this.markers.Clear();
                this.markers.AddRange(markers);
            }

            await this.sessionData.UpdateSessionData();
        }

        public TResult Visit<TResult>(IGraphSettingVisitor<TResult> visitor)
        {
            // Double dispatch: the visitor chooses its behaviour by its data-set method, with no
            // type test.
            return visitor.VisitDataSetGraph(this);
        }
    }
}
