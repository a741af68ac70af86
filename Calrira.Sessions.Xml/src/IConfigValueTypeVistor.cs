/*
 * Visitor with one method for each config value kind (choice, ranged, string); the out modifier
 * makes its result type covariant.
 */
namespace Calrira.Sessions.Xml
{
    public interface IConfigValueTypeVistor<out TResult>
    {
        TResult VisitChoiceValue(ConfigValueTypeChoice configValueTypeChoice);
        TResult VisitRangedValue(ConfigValueTypeRanged configValueTypeRanged);
        TResult VisitStringValue(ConfigValueTypeString configValueTypeString);
    }
}
