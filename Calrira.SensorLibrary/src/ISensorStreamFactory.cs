/*
 * Reports devices connecting and disconnecting through events; InitialScan is a task that
 * completes when the first scan finishes, Initialize is a separate setup call, and the factory is
 * disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary
{
    public interface ISensorStreamFactory : IDisposable
    {
        event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;
        Task InitialScan { get; }
        IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories { get; }
        void Initialize();
    }
}
