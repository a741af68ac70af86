/*
 * Holds the editable settings of one bar graph in a session: its name, unit kind, readings,
 * scaling and unit selection. FromSession builds it from the XML session form and falls back to
 * defaults where parts are missing or name unknown units. The Update methods then change one value
 * at a time and save the session. Visit lets visitors such as GraphSerializer branch on the
 * concrete graph type.
 */
namespace BrilaNo.UIModel
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using BrilaNo.CommonResources;
    using Calrira.SensorLibrary;
    using Calrira.Sessions.Xml;
    using Calrira.Utilities;

    public sealed class BarGraphSettings : IGraphSettings
    {
        /// <summary>
        /// This session supplies the modification lock that guards every update, and its
        /// UpdateSessionData is called after each one.
        /// </summary>
        private readonly SessionData sessionData;

        /// <summary>
        /// The constructor copies the given readings into this backing list, so later changes to
        /// the caller's sequence don't reach the graph.
        /// </summary>
        private readonly List<ReadingID> readings = new List<ReadingID>();

        public BarGraphSettings(SessionData sessionData, string name, UnitKind unitKind, IEnumerable<ReadingID> readings, Scaling scale, ReadingUnitSelection unitSelection)
        {
            this.sessionData = sessionData;
            this.Name = name;
            this.UnitKind = unitKind;
            this.readings.AddRange(readings);
            this.Scale = scale;
            this.UnitSelection = unitSelection;

            // Readings wraps this same list rather than copying it, so changes made by
            // UpdateReadings show through without replacing the property.
            this.Readings = this.readings.AsReadOnly();
        }

        public static BarGraphSettings FromSession(SessionData sessionData, Sessions.Xml.BarGraphSettings settings)
        {
            // This lookup sits outside the try blocks below, so any exception it throws leaves
            // FromSession; GraphSettingManager then logs it and drops the graph.
            UnitKind unitKind = UnitKind.FindUnitKind(new UnitKindID(settings.UnitKindID));

            var readings = settings.Readings.Select(readingID => new ReadingID(readingID)).ToList();

            Scaling scale;

            try
            {
                // A missing Scale gives full scale. A saved scale naming a unit this unit kind
                // lacks is logged and also becomes full scale, so one bad unit doesn't lose the
                // whole graph.
                scale = settings.Scale?.Visit(new ScalingDeserializer(unitKind)) ?? new Scaling.FullScale();
            }
            catch (UnitNotFoundException ex)
            {
                sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(ex);

                scale = new Scaling.FullScale();
            }

            ReadingUnitSelection unitSelection;

            try
            {
                // Uses the same fallback as the scale, with automatic unit selection as the
                // default.
                unitSelection = settings.UnitSelection?.Visit(new UnitSelectionDeserializer(unitKind)) ?? new ReadingUnitSelectionAutomatic();
            }
            catch (UnitNotFoundException ex)
            {
                sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(ex);

                unitSelection = new ReadingUnitSelectionAutomatic();
            }

            // A saved graph with no name loads as "Bar Graph".
            return new BarGraphSettings(sessionData, settings.Name ?? "Bar Graph", unitKind, readings, scale, unitSelection);
        }

        public string Name { get; private set; }

        /// <summary>
        /// Each Update method changes its field under the session's modification lock and saves the
        /// session after the lock is released.
        /// </summary>
        public async Task UpdateName(string name)
        {
            using (await this.sessionData.ModificationLock())
            {
                this.Name = name;
            }

            await this.sessionData.UpdateSessionData();
        }


        public UnitKind UnitKind { get; }

        public IReadOnlyList<ReadingID> Readings { get; }

        public async Task UpdateReadings(IEnumerable<ReadingID> readings)
        {
            using (await this.sessionData.ModificationLock())
            {
                // The new sequence is copied before Clear. If the caller passes Readings itself,
                // or a lazy query over it, clearing first would leave nothing to add.
                var newReadings = readings.ToList();
                this.readings.Clear();
                this.readings.AddRange(newReadings);
            }

            await this.sessionData.UpdateSessionData();
        }

        public Scaling Scale { get; private set; }

        public async Task UpdateScale(Scaling scale)
        {
            using (await this.sessionData.ModificationLock())
            {
                this.Scale = scale;
            }

            await this.sessionData.UpdateSessionData();
        }


        public ReadingUnitSelection UnitSelection { get; private set; }

        public async Task UpdateUnitSelection(ReadingUnitSelection unitSelection)
        {
            using (await this.sessionData.ModificationLock())
            {
                this.UnitSelection = unitSelection;
            }

            await this.sessionData.UpdateSessionData();
        }

        /// <summary>
        /// Double dispatch: this calls the visitor's bar graph case.
        /// </summary>
        public TResult Visit<TResult>(IGraphSettingVisitor<TResult> visitor)
        {
            return visitor.VisitBarGraph(this);
        }
    }
}
