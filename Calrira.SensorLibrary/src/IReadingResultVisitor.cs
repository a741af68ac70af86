/*
 * Two visitor forms over the three ReadingResult kinds: the generic one returns a T from each
 * visit, and the non-generic one returns nothing, so it suits visits done only for their side
 * effects.
 */
namespace Calrira.SensorLibrary
{
    public interface IReadingResultVisitor<out T>
    {
        T VisitDoubleResult(ReadingResult.DoubleResult result);
        T VisitDoubleArrayResult(ReadingResult.DoubleArrayResult result);
        T VisitStringResult(ReadingResult.StringResult result);
    }

    public interface IReadingResultVisitor
    {
        void VisitDoubleResult(ReadingResult.DoubleResult result);
        void VisitDoubleArrayResult(ReadingResult.DoubleArrayResult result);
        void VisitStringResult(ReadingResult.StringResult result);
    }
}
