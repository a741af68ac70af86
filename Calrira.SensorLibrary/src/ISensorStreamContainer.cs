/*
 * Anything that holds a SensorStream and exposes it through Stream.
 */
namespace Calrira.SensorLibrary
{
    public interface ISensorStreamContainer
    {
        SensorStream Stream { get; }
    }
}
