/*
 * Builds a Sensor from a stream, wrapped in an Option so that creation can yield no sensor.
 */
using System.Threading.Tasks;
using Calrira.Utilities;

namespace Calrira.SensorLibrary
{
    public interface ISensorFactory
    {
        Task<Option<Sensor>> CreateSensor(SensorStream stream);
    }
}
