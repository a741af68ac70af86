namespace BrilaNo.UIModel
{
    /// <summary>
    /// Abstraction for visiting an reading unit selection (VisitorPattern)
    /// </summary>
    /// <typeparam name="TResult">The return type of the Visit methods</typeparam>
    public interface IReadingUnitSelectionVisitor<out TResult>
    {
        /// <summary>
        /// Visit an automatic unit selection
        /// </summary>
        /// <param name="selection">The selection to visit</param>
        /// <returns>A TResult object</returns>
        TResult VisitAutomaticUnitSelection(ReadingUnitSelectionAutomatic selection);

        /// <summary>
        /// Visit a "selected" unit selection
        /// </summary>
        /// <param name="selection">The selection that has been visited</param>
        /// <returns>A TResult object</returns>
        TResult VisitSelectedUnit(ReadingUnitSelectedUnit selection);
    }
}
