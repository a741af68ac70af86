/*
 * Visitor over logging conditions, where a comparison is the only case.
 */
namespace Calrira.Sessions.Xml
{
    public interface ILoggingConditionVisitor<out TResult>
    {
        TResult VisitComparison(LoggingConditionComparison condition);
    }
}
