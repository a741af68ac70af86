/*
 * Converts reading unit selections to and from their XML session forms, with each direction
 * written as a visitor over the selection kinds.
 */
using Calrira.Sessions.Xml;

namespace BrilaNo.UIModel
{
    internal sealed class UnitSelectionSerializer : IReadingUnitSelectionVisitor<UnitSelection>
    {
        public UnitSelection VisitAutomaticUnitSelection(ReadingUnitSelectionAutomatic selection)
        {
            return new UnitSelectionAutomaticUnit();
        }

        public UnitSelection VisitSelectedUnit(ReadingUnitSelectedUnit selection)
        {
            // Only the unit's ID value is written, not its unit kind, so reading back needs the
            // kind supplied separately.
            return new UnitSelectionUnit { Unit = selection.Unit.ID.ID };
        }
    }

    internal sealed class UnitSelectionDeserializer : IUnitSelectionVisitor<ReadingUnitSelection>
    {
        private readonly SensorLibrary.UnitKind unitKind;

        public UnitSelectionDeserializer(SensorLibrary.UnitKind unitKind)
        {
            this.unitKind = unitKind;
        }

        public ReadingUnitSelection VisitAutomaticUnit(UnitSelectionAutomaticUnit selection)
        {
            return new ReadingUnitSelectionAutomatic();
        }

        public ReadingUnitSelection VisitUnit(UnitSelectionUnit selection)
        {
            // Resolves the stored ID within the unit kind passed to the constructor, and whatever
            // FindUnit returns for that ID is wrapped as is.
            return new ReadingUnitSelectedUnit(unitKind.FindUnit(new SensorLibrary.UnitID(selection.Unit)));
        }
    }

}
