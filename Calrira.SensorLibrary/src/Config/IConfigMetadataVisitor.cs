/*
 * Visitor over the three metadata kinds (ranged, choice, string), where each method returns a T
 * chosen by the implementer.
 */
namespace Calrira.SensorLibrary.Config
{
    public interface IConfigMetadataVisitor<out T>
    {
        T VisitRangedConfigMetadata(RangedConfigMetadata metadata);
        T VisitChoiceConfigMetadata(ChoiceConfigMetadata metadata);
        T VisitStringConfigMetadata(StringConfigMetadata metadata);
    }
}
