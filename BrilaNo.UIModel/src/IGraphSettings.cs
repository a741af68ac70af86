namespace BrilaNo.UIModel
{
    /// <summary>
    /// A graph settings object that supports implements the Visitor Pattern
    /// </summary>
    public interface IGraphSettings 
    {
        /// <summary>
        /// Dispatches to the visitor method for this settings type and returns its result.
        /// </summary>
        TResult Visit<TResult>(IGraphSettingVisitor<TResult> visitor);
    }
}
