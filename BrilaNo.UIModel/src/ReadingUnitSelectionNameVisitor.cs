/*
 * Gives the display name of a unit selection: automatic selection shows a resource string, and a
 * chosen unit shows its long name.
 */
using BrilaNo.UIModel.Properties;
namespace BrilaNo.UIModel
{
    internal class ReadingUnitSelectionNameVisitor : IReadingUnitSelectionVisitor<string>
    {
        #region IReadingUnitSelectionVisitor<string> members

        public string VisitAutomaticUnitSelection(ReadingUnitSelectionAutomatic selection)
        {
            return Resources.AutomaticUnit;
        }

        public string VisitSelectedUnit(ReadingUnitSelectedUnit selection)
        {
            return selection.Unit.LongName;
        }

        #endregion
    }
}
