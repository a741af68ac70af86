/*
 * Event data naming the sensor that SensorManager has just added.
 */
using System;
namespace Calrira.SensorLibrary
{
    public class SensorAddEventArgs : EventArgs
    {
        public SensorAddEventArgs(Sensor sensor)
        {
            this.Sensor = sensor;
        }
        public Sensor Sensor { get; }
    }
}
