/*
 * Sensor owns its stream: disposing a sensor disposes the stream first, then runs the base
 * disposal.
 */
namespace Calrira.SensorLibrary
{
    public abstract class Sensor : SensorBase, ISensorStreamContainer
    {
        public abstract SensorStream Stream { get; }
        
        public override void Dispose()
        {
            Stream.Dispose();
            base.Dispose();
        }
    }
}
