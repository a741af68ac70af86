/*
 * SensorManager listens to every stream factory's connect and disconnect events. It turns each new
 * stream into a Sensor by offering it to the sensor factories in order, tracks live sensors and
 * pending connections, and raises SensorAdded and SensorRemoved. Initialize must run first to
 * attach the handlers. InitialScan completes with a snapshot of sensors once all factories' scans
 * have finished and no connection is pending. Waiters pass a completion source, which is resolved
 * with the new or known sensor, or faulted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary.Errors;
using Calrira.Utilities;
namespace Calrira.SensorLibrary
{
    public sealed class SensorManager : ISensorManager, IDisposable
    {
        /// <summary>
        /// Set by Initialize after every factory's scan; read when a connection finishes, to decide
        /// whether it was the last one holding up InitialScan.
        /// </summary>
        private bool hasCompletedInitialScan = false;
        private readonly HashSet<Sensor> sensors = new HashSet<Sensor>();
        /// <summary>
        /// Connections whose sensor factories are still running; a second connect for the same
        /// device joins the entry here instead of starting again.
        /// </summary>
        private readonly ISet<ConnectingSensorStream> connectingStreams = new HashSet<ConnectingSensorStream>();
        /// <summary>
        /// Completed once, either by Initialize or by the last pending connection; both paths check
        /// IsCompleted first, since a second SetResult would throw.
        /// </summary>
        private readonly TaskCompletionSource<IEnumerable<Sensor>> initialScanPromise = new TaskCompletionSource<IEnumerable<Sensor>>();
        private readonly ILogHandler log;
        private readonly IEnumerable<ISensorStreamFactory> streamFactories;
        private readonly IEnumerable<ISensorFactory> sensorFactories;

        public SensorManager(ILogHandler log, IEnumerable<ISensorStreamFactory> streamFactories, IEnumerable<ISensorFactory> sensorFactories)
        {
            this.log = log;
            // Nulls are dropped and the rest copied to a list, so every later enumeration,
            // subscribe and unsubscribe sees the same factories.
            this.streamFactories = streamFactories.Where(factory => factory != null).ToList();
            this.sensorFactories = sensorFactories.Where(factory => factory != null).ToList();
        }

        public event EventHandler<SensorAddEventArgs> SensorAdded;
        public event EventHandler<SensorRemoveEventArgs> SensorRemoved;

        // This method creates a Sensor out of a connecting stream by testing it with our SensorFactories
        private async Task<Option<Sensor>> CreateSensorFromStream(ConnectingSensorStream connStream)
        {
            // The first factory returning a value wins; a throwing factory is logged and the next
            // one tried. HasDisconnected is checked before each factory, so a disconnect during an
            // await stops further attempts and yields None.
            SensorStream stream = connStream.Stream;
            foreach (var sensorFactory in sensorFactories)
            {
                if (connStream.HasDisconnected) {
                    break;
                }
                try
                {
                    Option<Sensor> sensorOption = await sensorFactory.CreateSensor(stream);
                    if (sensorOption.HasValue)
                        return Option.Some(sensorOption.Value);
                }
                catch (Exception ex)
                {
                    log.LogException(ex);
                }
            }
            return Option.None<Sensor>();
        }

        // This method is called whenever a device is connected.
        private async void StreamFactory_DeviceConnected(object sender, DeviceConnectedEventArgs e)
        {
            try
            {
                // If the device already has a live sensor, the caller gets that sensor and the
                // duplicate stream is disposed.
                Sensor existingSensor = sensors.FirstOrDefault(sensor => sensor.Stream.IsSameDevice(e.Stream));
                if (existingSensor != null)
                {
                    e.ConnectionCompleted?.SetResult(existingSensor);
                    try
                    {
                        e.Stream.Dispose();
                    }
                    catch (Exception ex)
                    {
                        log.LogException(ex);
                    }
                    return;
                }
                else
                {
                    ConnectingSensorStream existingConnectingStream = connectingStreams.FirstOrDefault(connStream => connStream.Stream.IsSameDevice(e.Stream));
                    if (existingConnectingStream != null)
                    {
                        // Don't process this stream further, but wait for the other in-process connection to complete
                        if (e.ConnectionCompleted != null)
                        {
                            // This waiter is resolved or faulted together with the first
                            // connection's own waiters.
                            existingConnectingStream.CompletionSources.Add(e.ConnectionCompleted);
                        }
                        try
                        {
                            e.Stream.Dispose();
                        }
                        catch (Exception ex)
                        {
                            log.LogException(ex);
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogException(ex);
            }

            // Wait for the sensor to be created
            var connectingStream = new ConnectingSensorStream(e.Stream);
            if (e.ConnectionCompleted != null)
            {
                connectingStream.CompletionSources.Add(e.ConnectionCompleted);
            }
            try
            {
                // Registered before the first await, so disconnects and duplicate connects
                // arriving meanwhile can find it.
                connectingStreams.Add(connectingStream);
                var sensorOption = await CreateSensorFromStream(connectingStream);
                if (sensorOption.HasValue)
                {
                    var newSensor = sensorOption.Value;
                    // A disconnect during creation discards the new sensor; the thrown exception
                    // reaches the catch below, which faults every waiter.
                    if (connectingStream.HasDisconnected)
                    {
                        newSensor.Dispose();
                        throw new DeviceDisconnectedException();
                    }
                    else
                    {
                        // Added before waiters are resolved, so a later connect for the same
                        // device finds this sensor.
                        sensors.Add(newSensor);
                        foreach (var completionSource in connectingStream.CompletionSources)
                        {
                            completionSource.SetResult(newSensor);
                        }
                        try
                        {
                            SensorAdded?.Invoke(this, new SensorAddEventArgs(newSensor));
                        }
                        catch (Exception ex)
                        {
                            log.LogException(ex);
                        }
                    }
                }
                else
                {
                    try
                    {
                        connectingStream.Stream.Dispose();
                    }
                    catch (Exception ex)
                    {
                        log.LogException(ex);
                    }
                    // Reached when no factory produced a sensor, including when the device left
                    // before any did; waiters then get DeviceUnsupportedException.
                    throw new DeviceUnsupportedException();
                }
            }
            catch (Exception ex)
            {
                foreach (var completionSource in connectingStream.CompletionSources)
                {
                    completionSource.SetException(ex);
                }
                log.LogException(ex);
            }
            finally
            {
                // Example: scans end with two connections pending, so Initialize leaves
                // InitialScan open; the first to finish leaves one entry, and the second leaves
                // none and completes it with the current sensors.
                connectingStreams.Remove(connectingStream);
                if (hasCompletedInitialScan && !initialScanPromise.Task.IsCompleted && connectingStreams.Count == 0)
                {
                    initialScanPromise.SetResult(sensors.ToList());
                }
            }
        }

        private void StreamFactory_DeviceDisconnected(object sender, DeviceDisconnectedEventArgs e)
        {
            // In-flight connections are only flagged here; the connect path notices the flag after
            // its awaits and gives up or disposes the result.
            foreach (var connStream in connectingStreams)
            {
                if (e.MatchesDisconnectedDevice(connStream.Stream)) {
                    connStream.HasDisconnected = true;
                }
            }
            
            // Each matching sensor raises SensorRemoved before it is disposed; a throwing handler
            // or Dispose is logged without stopping the removal.
            sensors.RemoveWhere(sensor =>
            {
                if (e.MatchesDisconnectedDevice(sensor.Stream))
                {
                    try {
                        SensorRemoved?.Invoke(this, new SensorRemoveEventArgs(sensor));
                    }
                    catch (Exception ex){
                        log.LogException(ex);
                    }
                    try {
                        sensor.Dispose();
                    }
                    catch (Exception ex) {
                        log.LogException(ex);
                    }
                    return true;
                }
                else {
                    return false;
                }
            });
        }

        /// <summary>
        /// Lazily flattened, so each enumeration asks the factories again.
        /// </summary>
        public IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories => streamFactories.SelectMany(streamFactory => streamFactory.ConnectionInfoFactories);
        /// <summary>
        /// Same task on every read; it is only ever completed with a list of sensors, never
        /// faulted.
        /// </summary>
        public Task<IEnumerable<Sensor>> InitialScan => initialScanPromise.Task;

        /// <summary>
        /// async void: callers cannot await it and should await InitialScan instead. Handlers are
        /// attached before the wait, so devices reported during the scan are tracked.
        /// </summary>
        public async void Initialize(){
            foreach (var streamFactory in streamFactories)
            {
                streamFactory.DeviceConnected += StreamFactory_DeviceConnected;
                streamFactory.DeviceDisconnected += StreamFactory_DeviceDisconnected;
            }
            await Task.WhenAll(streamFactories.Select(factory => factory.InitialScan));
            hasCompletedInitialScan = true;
            // Covers the case where no connection is pending when the scans end; otherwise the
            // last connection's finally block completes the promise.
            if (!initialScanPromise.Task.IsCompleted && connectingStreams.Count == 0)
            {
                initialScanPromise.SetResult(sensors.ToList());
            }
        }

        /// <summary>
        /// Handlers are detached first so no further events are handled; each sensor disposes its
        /// own stream, and pending streams are disposed directly.
        /// </summary>
        public void Dispose()
        {
            foreach (var streamFactory in streamFactories) {
                streamFactory.DeviceConnected -= StreamFactory_DeviceConnected;
                streamFactory.DeviceDisconnected -= StreamFactory_DeviceDisconnected;
            }
            foreach (var sensor in sensors)
            {
                sensor.Dispose();
            }
            sensors.Clear();
            foreach (var connectingStream in connectingStreams)
            {
                connectingStream.Stream.Dispose();
            }
            connectingStreams.Clear();
        }

        /// <summary>
        /// One in-progress connection: its stream, every waiter collected from duplicate connect
        /// events, and a flag set by the disconnect handler.
        /// </summary>
        private class ConnectingSensorStream
        {
            public ConnectingSensorStream(SensorStream stream){
                this.Stream = stream;
            }
            public SensorStream Stream { get; }
            public List<TaskCompletionSource<Sensor>> CompletionSources { get; } = new List<TaskCompletionSource<Sensor>>();
            public bool HasDisconnected { get; set; }
        }
    }
}
