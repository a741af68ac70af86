/*
 * Hands a newly connected stream to handlers. It can also carry a completion source, which
 * SensorManager resolves with the resulting Sensor or faults on failure.
 */
using System;
using System.Threading.Tasks;
namespace Calrira.SensorLibrary
{
    public class DeviceConnectedEventArgs : EventArgs 
    {
        public DeviceConnectedEventArgs(SensorStream stream, TaskCompletionSource<Sensor> connectionCompleted = null)
        {
            Stream = stream;
            ConnectionCompleted = connectionCompleted;
        }

        public SensorStream Stream { get; }
        public TaskCompletionSource<Sensor> ConnectionCompleted { get; }
    }
}
