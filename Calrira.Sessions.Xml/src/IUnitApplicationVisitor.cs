/*
 * Visitor that tells apart a unit application for a reading from one for a unit kind.
 */
namespace Calrira.Sessions.Xml
{
    public interface IUnitApplicationVisitor<out TResult>
    {
        TResult VisitReading(UnitApplicationReading application);
        TResult VisitUnitKind(UnitApplicationUnitKind application);
    }
}
