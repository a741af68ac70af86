/*
 * Visitor for the two measurement kinds; the out modifier lets a visitor returning string serve
 * where an object-returning visitor is expected.
 */
namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    public interface IMeasurementVisitor<out TResult>
    {
        TResult VisitScalarMeasurement(ScalarMeasurement measurement);

        TResult VisitUniformSequenceMeasurement(UniformSequenceMeasurement measurement);
    }
}
