namespace BrilaNo.UIModel
{
    /// <summary>
    /// Visitor over logging conditions; comparison is currently the only kind.
    /// </summary>
    public interface ILoggingConditionVisitor<out TResult>
    {
        /// <summary>
        /// Visit a logging condition of kind comparison (implements the VisitorPattern)
        /// </summary>
        /// <param name="condition">The logging condition visited</param>
        /// <returns>A result</returns>
        TResult VisitComparison(LoggingConditionComparison condition);
    }
}
