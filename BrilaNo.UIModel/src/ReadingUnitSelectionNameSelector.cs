/*
 * Names a reading unit selection by passing it to one shared visitor, which returns the text for
 * that selection's kind.
 */
namespace BrilaNo.UIModel
{
    internal class ReadingUnitSelectionNameSelector : INameSelector<ReadingUnitSelection>
    {
        private readonly ReadingUnitSelectionNameVisitor nameVisitor = new ReadingUnitSelectionNameVisitor();

        #region INameSelector<ReadingUnitSelection> members

        public string GetName(ReadingUnitSelection item)
        {
            return item.Visit(nameVisitor);
        }

        #endregion
    }
}
