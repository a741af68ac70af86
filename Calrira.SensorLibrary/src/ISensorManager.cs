/*
 * Tracks sensors and raises SensorAdded and SensorRemoved as they change; InitialScan is a task
 * whose result is the sensors from the first scan, and the manager is disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary
{
    public interface ISensorManager : IDisposable
    {
        event EventHandler<SensorAddEventArgs> SensorAdded;
        event EventHandler<SensorRemoveEventArgs> SensorRemoved;
        void Initialize();
        Task<IEnumerable<Sensor>> InitialScan { get; }
        IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories { get; }
    }
}
