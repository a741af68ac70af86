/*
 * Stores which display unit each reading should use and works out that unit for each value shown.
 * The constructor fills two selection maps from session entries through a visitor: entries aimed
 * at one reading go to one map, and entries aimed at a whole unit kind go to the other. Updates
 * take the session's modification lock, change the maps and save the session before the lock is
 * released. A unit lookup checks the reading's own selection first, then the unit kind's default,
 * and otherwise infers a unit from the value, keeping the last inferred unit as a hint. ToSession
 * turns both maps back into session entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.CommonResources;
using Calrira.SensorLibrary;
using Calrira.Sessions.Xml;
using Calrira.Utilities;
using Nito.AsyncEx;

namespace BrilaNo.UIModel
{
    public class ReadingUnitSettingStore
    {
        private readonly SessionData sessionData;

        public ReadingUnitSettingStore(SessionData sessionData, List<UnitSetting> unitSettings)
        {
            this.sessionData = sessionData;
            // Field initializers run before this body, so all three maps already exist when
            // loading starts.
            LoadSession(unitSettings);
        }

        private void LoadSession(List<UnitSetting> unitSettings)
        {
            // The cache of inferred units is reset along with both selection maps, so no unit
            // inferred before a reload is used as a hint afterwards.
            defaultUnitSettings.Clear();
            readingUnitSettings.Clear();
            previousUnitCache.Clear();
            foreach (var unitSetting in unitSettings)
            {
                // Entries with no target or no selection are skipped without logging.
                if (unitSetting.AppliedTo == null || unitSetting.Selection == null)
                {
                    continue;
                }
                // The visitor picks the target map from the entry's concrete type and fills it
                // directly through the parent reference.
                unitSetting.AppliedTo.Visit(
                    new SessionApplicationVisitor(this, unitSetting.Selection));
            }
        }

        /// <summary>
        /// Updates a single reading's unit setting.
        /// </summary>
        /// <param name="reading">Reading to update. Unit setting will only apply to this reading.</param>
        /// <param name="unitSetting">The new unit setting.</param>
        /// <returns>A task that will complete when the unit setting is updated.</returns>
        public async Task UpdateReadingUnitSetting(Reading reading, ReadingUnitSetting unitSetting)
        {
            // The session's modification lock is held while the maps change, so one update cannot
            // interleave with another that takes the same lock. The session is then saved.
            using (await sessionData.ModificationLock())
            {
                // The key includes the reading's current unit kind, so one reading ID can keep
                // separate selections for different unit kinds.
                var readingIDUnitKindPair = new ReadingIDUnitKindPair(reading.ID, reading.Unit.UnitKind);
                // Dropping the cached unit makes the next automatic inference for this reading
                // start without a hint.
                previousUnitCache.Remove(readingIDUnitKindPair);
                readingUnitSettings.Remove(readingIDUnitKindPair);
                // A default setting only needs the removal above: with no entry, lookups fall back
                // to the unit kind default or to automatic.
                if (!unitSetting.IsDefault)
                {
                    previousUnitCache.Remove(new ReadingIDUnitKindPair(reading.ID, reading.Unit.UnitKind));
                    readingUnitSettings[new ReadingIDUnitKindPair(reading.ID, reading.Unit.UnitKind)] = unitSetting.Selection;
                }
                // The save runs while the lock is still held, so the saved session reflects this
                // change.
                await sessionData.UpdateSessionData();
            }
        }

        /// <summary>
        /// Updates a reading' unit setting for all readings matching the unit kind, and the default unit setting for that unit kind.
        /// </summary>
        /// <param name="unitKind">Unit kind to update unit settings for.</param>
        /// <param name="readings">Readings to update. Unit setting will only apply to these readings.</param>
        /// <param name="unitSetting">The new unit setting</param>
        /// <returns>A task that will complete when the unit setting is updated.</returns>
        public async Task UpdateReadingUnitSettingForAll(UnitKind unitKind, IEnumerable<Reading> readings, ReadingUnitSetting unitSetting)
        {
            // Same lock as the single-reading update, so the two kinds of update do not
            // interleave.
            using (await sessionData.ModificationLock())
            {
                // Clear all matching unit settings
                readingUnitSettings.RemoveMatching(matchingReadingUnitSetting => Equals(matchingReadingUnitSetting.Key.UnitKind, unitKind));

                // Clearing the unit kind default means readings of this kind fall back to
                // automatic inference.
                if (unitSetting.IsDefault)
                {
                    defaultUnitSettings.Remove(unitKind);
                }
                else
                {
                    // Apply the default unit setting
                    defaultUnitSettings[unitKind] = unitSetting.Selection;

                    // Add selections for each matching reading
                    foreach (var reading in readings.Where(reading => Equals(reading.Unit.UnitKind, unitKind)))
                    {
                        // Each passed reading of this kind gets an explicit entry equal to the new
                        // default. Readings that were not passed have no entry and fall back to
                        // the default map, which gives the same selection.
                        readingUnitSettings[new ReadingIDUnitKindPair(reading.ID, unitKind)] = unitSetting.Selection;
                    }
                }
                await sessionData.UpdateSessionData();
            }
        }

        /// <summary>
        /// Gets the unit setting for a given reading.
        /// </summary>
        /// <param name="reading">Reading to get unit setting for.</param>
        /// <returns>Unit setting of the reading.</returns>
        public ReadingUnitSetting GetReadingUnitSetting(Reading reading)
        {
            ReadingUnitSelection result;
            // A reading-specific entry wins and is reported with IsDefault false. This is how the
            // UI can tell an override from an inherited setting.
            if (readingUnitSettings.TryGetValue(new ReadingIDUnitKindPair(reading.ID, reading.Unit.UnitKind), out result))
            {
                return new ReadingUnitSetting(result, false);
            }
            // With no reading entry, the unit kind default is used, and with no default, automatic
            // selection is used. Both are reported with IsDefault true.
            if (!defaultUnitSettings.TryGetValue(reading.Unit.UnitKind, out result))
            {
                result = new ReadingUnitSelectionAutomatic();
            }
            return new ReadingUnitSetting(result, true);
        }

        /// <summary>
        /// Gets the unit for a reading and value.
        /// </summary>
        /// <param name="reading">Reading to get unit of.</param>
        /// <param name="value">Value that will be used with the unit.</param>
        /// <returns>Unit of the reading and value.</returns>
        public NumUnit GetReadingUnit(Reading reading, double value)
        {
            ReadingUnitSelection selection;
            // Same order as GetReadingUnitSetting. The default map is only consulted when the
            // reading has no entry of its own.
            if (!readingUnitSettings.TryGetValue(new ReadingIDUnitKindPair(reading.ID, reading.Unit.UnitKind), out selection)
                && !defaultUnitSettings.TryGetValue(reading.Unit.UnitKind, out selection))
            {
                selection = new ReadingUnitSelectionAutomatic();
            }
            // An automatic selection infers a unit from the value, while a selected unit is
            // returned as it is.
            return selection.Visit(new GetReadingUnit_SelectionVisitor(this, reading, value));
        }

        /// <summary>
        /// Infers a unit for one reading. When a unit was inferred for this reading and unit kind
        /// before, it is passed to the unit kind's inference as a third argument. Every call stores
        /// its result as the hint for the next call.
        /// </summary>
        private NumUnit InferUnit(Reading reading, double value)
        {
            NumUnit result;
            if (previousUnitCache.TryGetValue(new ReadingIDUnitKindPair(reading.ID, reading.Unit.UnitKind), out result))
            {
                result = reading.Unit.UnitKind.InferUnit(value, reading.Unit, result);
            }
            else
            {
                result = reading.Unit.UnitKind.InferUnit(value, reading.Unit);
            }
            previousUnitCache[new ReadingIDUnitKindPair(reading.ID, reading.Unit.UnitKind)] = result;
            return result;
        }

        /// <summary>
        /// Serializes the unit selections as session unit settings.
        /// </summary>
        /// <param name="sensor">Sensor to get supported readings from.</param>
        /// <returns>Session unit settings containing the unit selections.</returns>
        public List<UnitSetting> ToSession(SensorBase sensor)
        {
            var result = new List<UnitSetting>();
            var serializer = new UnitSelectionSerializer();
            foreach (var unitKindSetting in defaultUnitSettings)
            {
                var unitSetting = new UnitSetting();
                // Defaults are written keyed only by the unit kind's ID string.
                unitSetting.AppliedTo = new UnitApplicationUnitKind { UnitKind = unitKindSetting.Key.ID.ID };
                unitSetting.Selection = unitKindSetting.Value.Visit(serializer);
                result.Add(unitSetting);
            }
            foreach (var readingUnit in readingUnitSettings)
            {
                // A reading entry is written only if some mode of the sensor lists a reading with
                // the same ID. Other entries stay in memory but are left out of the result.
                if (!sensor.Modes.SelectMany(mode => mode.Readings).Any(reading => reading.ID == readingUnit.Key.ReadingID))
                {
                    // Because sensors can have unit settings in session file that aren't used directly with the sensor.
                    // Ex.) VPM-300 contains BFieldMagnitude3D_mG_3, BFieldMagnitude3D_mG_3_NoCrest, and BFieldMagnitude3D_mG_3_TotalAvg,
                    // but only BFieldMagnitude3D_mG_3_TotalAvg will be used by the VPM-300.
                    continue;
                }
                var unitSetting = new UnitSetting();
                // Both the reading ID and the unit kind ID are written, so loading can rebuild the
                // same pair key.
                unitSetting.AppliedTo = new UnitApplicationReading { ReadingID = readingUnit.Key.ReadingID.ID, UnitKind = readingUnit.Key.UnitKind.ID.ID };
                unitSetting.Selection = readingUnit.Value.Visit(serializer);
                result.Add(unitSetting);
            }
            return result;
        }

        /// <summary>
        /// Unit kind to selection, used when a reading has no entry of its own.
        /// </summary>
        private readonly Dictionary<UnitKind, ReadingUnitSelection> defaultUnitSettings = new Dictionary<UnitKind, ReadingUnitSelection>();

        /// <summary>
        /// Selections per reading and unit kind. The comparer only forwards to the struct's own
        /// equality and hash.
        /// </summary>
        private readonly Dictionary<ReadingIDUnitKindPair, ReadingUnitSelection> readingUnitSettings 
            = new Dictionary<ReadingIDUnitKindPair, ReadingUnitSelection>(ReadingIDUnitKindPairComparer.Instance);

        /// <summary>
        /// Last unit inferred for each reading and unit kind. It is written only by InferUnit,
        /// cleared per reading by UpdateReadingUnitSetting and cleared entirely by LoadSession.
        /// </summary>
        private readonly Dictionary<ReadingIDUnitKindPair, NumUnit> previousUnitCache
            = new Dictionary<ReadingIDUnitKindPair, NumUnit>(ReadingIDUnitKindPairComparer.Instance);

        /// <summary>
        /// Key combining a reading ID and a unit kind. Two keys are equal only when both parts are
        /// equal.
        /// </summary>
        private struct ReadingIDUnitKindPair : IEquatable<ReadingIDUnitKindPair>
        {
            public ReadingIDUnitKindPair(ReadingID readingID, UnitKind unitKind) : this()
            {
                ReadingID = readingID;
                UnitKind = unitKind;
            }

            public ReadingID ReadingID { get; }
            public UnitKind UnitKind { get; }

            public override bool Equals(object obj)
            {
                // The `as` cast to a nullable gives null both for a null object and for any other
                // type, so either case returns false.
                var other = obj as ReadingIDUnitKindPair?;
                if (other == null)
                {
                    return false;
                }
                return Equals(other.Value);
            }

            public bool Equals(ReadingIDUnitKindPair other)
            {
                // Uses the == operators of ReadingID and UnitKind.
                return ReadingID == other.ReadingID && UnitKind == other.UnitKind;
            }

            public override int GetHashCode()
            {
                // Mixes both hashes. For example, hashes of 5 and 2 give 5 * 3 + 2 = 17.
                return ReadingID.GetHashCode() * 3 + UnitKind.GetHashCode();
            }
        }

        private class ReadingIDUnitKindPairComparer : IEqualityComparer<ReadingIDUnitKindPair>
        {
            /// <summary>
            /// Single shared instance used by both pair-keyed maps.
            /// </summary>
            public static ReadingIDUnitKindPairComparer Instance = new ReadingIDUnitKindPairComparer();

            public bool Equals(ReadingIDUnitKindPair x, ReadingIDUnitKindPair y)
            {
                return x.Equals(y);
            }

            public int GetHashCode(ReadingIDUnitKindPair obj)
            {
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// Used only for its side effects on the parent's maps. Every visit method returns null.
        /// </summary>
        private class SessionApplicationVisitor : IUnitApplicationVisitor<object>
        {
            private readonly ReadingUnitSettingStore parent;
            private readonly UnitSelection selection;

            public SessionApplicationVisitor(ReadingUnitSettingStore parent, UnitSelection selection)
            {
                this.parent = parent;
                this.selection = selection;
            }

            public object VisitReading(UnitApplicationReading application)
            {
                // A reading-targeted entry needs both a unit kind and a reading ID, otherwise it
                // is ignored.
                if (application.UnitKind == null || application.ReadingID == null)
                {
                    // Basic Validation
                    return null;
                }
                UnitKind unitKind;
                try
                {
                    // An unknown unit kind ID throws UnitNotFoundException. The error is logged
                    // through the session manager and the entry is skipped instead of failing the
                    // whole load.
                    unitKind = UnitKind.FindUnitKind(new UnitKindID(application.UnitKind));
                }
                catch (UnitNotFoundException error)
                {
                    parent.sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(error);
                    return null;
                }
                ReadingUnitSelection selection;
                try
                {
                    // The selection can only be deserialized once the unit kind is known. A null
                    // result or an unknown unit skips the entry.
                    selection = GetUnitSelection(unitKind);
                    if (selection == null)
                    {
                        // unable to figure out selection
                        return null;
                    }
                }
                catch (UnitNotFoundException error)
                {
                    parent.sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(error);
                    return null;
                }

                // Add, unlike the indexer, throws on a key that is already present, so two session
                // entries for the same reading and unit kind would throw out of the constructor.
                parent.readingUnitSettings.Add(
                    new ReadingIDUnitKindPair(new ReadingID(application.ReadingID), unitKind),
                    selection);
                return null;
            }

            public object VisitUnitKind(UnitApplicationUnitKind application)
            {
                if (application.UnitKind == null)
                {
                    // Basic Validation
                    return null;
                }
                UnitKind unitKind;
                try
                {
                    unitKind = UnitKind.FindUnitKind(new UnitKindID(application.UnitKind));
                }
                catch (UnitNotFoundException error)
                {
                    parent.sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(error);
                    return null;
                }
                ReadingUnitSelection selection;
                try
                {
                    selection = GetUnitSelection(unitKind);
                    if (selection == null)
                    {
                        // unable to figure out selection
                        return null;
                    }
                }
                catch (UnitNotFoundException error)
                {
                    parent.sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(error);
                    return null;
                }

                // As above, a second default for the same unit kind would make Add throw.
                parent.defaultUnitSettings.Add(unitKind, selection);
                return null;
            }

            /// <summary>
            /// The deserializer is built with the unit kind so the stored selection can be resolved
            /// against that kind's units.
            /// </summary>
            private ReadingUnitSelection GetUnitSelection(UnitKind unitKind)
            {
                return selection.Visit(new UnitSelectionDeserializer(unitKind));
            }
        }
        /// <summary>
        /// Carries the reading and value into the selection's Visit call so the automatic case can
        /// reach the parent's InferUnit.
        /// </summary>
        private struct GetReadingUnit_SelectionVisitor : IReadingUnitSelectionVisitor<NumUnit>
        {
            private readonly ReadingUnitSettingStore parent;
            private readonly Reading reading;
            private readonly double value;

            public GetReadingUnit_SelectionVisitor(ReadingUnitSettingStore parent, Reading reading, double value)
            {
                this.parent = parent;
                this.reading = reading;
                this.value = value;
            }

            public NumUnit VisitAutomaticUnitSelection(ReadingUnitSelectionAutomatic selection)
            {
                // Updates the parent's cache of inferred units as a side effect.
                return parent.InferUnit(reading, value);
            }

            public NumUnit VisitSelectedUnit(ReadingUnitSelectedUnit selection)
            {
                // A fixed selection ignores the value and never touches the cache.
                return selection.Unit;
            }
        }
    }
}
