/*
 * Visitor that receives the concrete EditableConfig for each value type, giving callers typed
 * access to a Choice, decimal or string value and its matching metadata.
 */
namespace Calrira.SensorLibrary.Config
{
    public interface IEditableConfigVisitor<out T>
    {
        T VisitChoiceConfig(EditableConfig<Choice, ChoiceConfigMetadata> config);
        T VisitRangedConfig(EditableConfig<decimal, RangedConfigMetadata> config);
        T VisitStringConfig(EditableConfig<string, StringConfigMetadata> config);
    }
}
