/*
 * Visitor over the three measurement source kinds; each source's Visit override calls its matching
 * method, as TextDatasetSource does.
 */
namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    public interface IMeasurementSourceVisitor<out TResult>
    {
        TResult VisitBinaryDatasetSource(BinaryDatasetSource source);

        TResult VisitTextDatasetSource(TextDatasetSource source);

        TResult VisitSingleValueSource(SingleValueSource source);
    }
}
