/*
 * Visitor that tells apart an automatically chosen unit from an explicitly selected unit.
 */
namespace Calrira.Sessions.Xml
{
    public interface IUnitSelectionVisitor<out TResult>
    {
        TResult VisitAutomaticUnit(UnitSelectionAutomaticUnit selection);
        TResult VisitUnit(UnitSelectionUnit selection);
    }
}
