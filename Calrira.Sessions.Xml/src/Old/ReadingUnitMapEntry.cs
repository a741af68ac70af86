/*
 * Turns an XML entry that pairs a unit kind, and optionally a reading, with a unit choice into a
 * UnitSetting. It returns null when the unit kind or the choice is absent, so a bad entry yields
 * no setting.
 */
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml.Old
{
    public sealed class ReadingUnitMapEntry
    {
        [XmlElement("reading-id")]
        public string AppliedToReadingID { get; set; }

        [XmlElement("unit-kind-id")]
        public string UnitKindID { get; set; }

        /// <summary>
        /// XmlSerializer creates ReadingUnitSelectionUnit for a unit-id element, with the element
        /// text as the unit ID, or ReadingUnitSelectionAutomatic for an automatic-unit element;
        /// each then maps to its matching UnitSelection.
        /// </summary>
        [XmlElement("unit-id", typeof(ReadingUnitSelectionUnit))]
        [XmlElement("automatic-unit", typeof(ReadingUnitSelectionAutomatic))]
        public ReadingUnitSelection Selection { get; set; }

        public UnitSetting Upgrade()
        {
            // Invalid entry. Return null.
            if (UnitKindID == null || Selection == null)
            {
                return null;
            }

            UnitApplication appliedTo;
            // A reading ID narrows the application to that reading; without one, the application
            // carries only the unit kind.
            if (AppliedToReadingID != null)
            {
                appliedTo = new UnitApplicationReading
                {
                    ReadingID = AppliedToReadingID,
                    UnitKind = UnitKindID,
                };
            }
            else
            {
                appliedTo = new UnitApplicationUnitKind
                {
                    UnitKind = UnitKindID,
                };
            }

            UnitSelection unitSelection = Selection.Upgrade();

            // A null from the selection's own Upgrade also drops the whole entry.
            if (unitSelection == null) return null;

            return new UnitSetting
            {
                AppliedTo = appliedTo,
                Selection = unitSelection,
            };
        }
    }

    public abstract class ReadingUnitSelection
    {
        public abstract UnitSelection Upgrade();
    }

    public sealed class ReadingUnitSelectionUnit : ReadingUnitSelection
    {
        [XmlText]
        public string UnitID { get; set; }

        public override UnitSelection Upgrade() => new UnitSelectionUnit
        {
            Unit = UnitID,
        };
    }

    public sealed class ReadingUnitSelectionAutomatic : ReadingUnitSelection
    {
        public override UnitSelection Upgrade() => new UnitSelectionAutomaticUnit();
    }
}
