using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// A fixed display unit chosen by the user.
    /// </summary>
    public sealed class ReadingUnitSelectedUnit : ReadingUnitSelection
    {
        public ReadingUnitSelectedUnit(NumUnit unit)
        {
            Unit = unit;
        }

        public NumUnit Unit { get; }

        public override TResult Visit<TResult>(IReadingUnitSelectionVisitor<TResult> visitor)
        {
            return visitor.VisitSelectedUnit(this);
        }

        /// <summary>
        /// Selections of the same unit are equal, so a stored selection is found again in a list
        /// of freshly built choices.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ReadingUnitSelectedUnit;
            return other != null && Equals(Unit, other.Unit);
        }

        public override int GetHashCode()
        {
            return Unit == null ? 0 : Unit.GetHashCode();
        }
    }
}
