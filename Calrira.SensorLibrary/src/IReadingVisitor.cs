/*
 * Visitor over the three Reading kinds (double, double array and string), where each visit returns
 * a TResult.
 */
namespace Calrira.SensorLibrary
{
    public interface IReadingVisitor<out TResult>
    {
        TResult VisitDoubleReading(Reading.DoubleReading reading);
        TResult VisitDoubleArrayReading(Reading.DoubleArrayReading reading);
        TResult VisitStringReading(Reading.StringReading reading);
    }
}
