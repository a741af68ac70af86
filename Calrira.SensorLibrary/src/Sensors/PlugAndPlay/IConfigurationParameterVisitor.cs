/*
 * Declares a visitor over the three configuration parameter kinds, one method per kind, returning
 * a result of the visitor's chosen type.
 */
namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    public interface IConfigurationParameterVisitor<out TResult>
    {
        TResult VisitBooleanConfiguration(BooleanConfiguration config);

        TResult VisitDiscreteConfiguration(DiscreteConfiguration config);

        TResult VisitScalarConfiguration(ScalarConfiguration config);
    }
}
