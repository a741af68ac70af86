/*
 * Provides Android Bluetooth Low Energy sensor streams: it finds devices by scanning and turns a
 * chosen device into a GATT-backed sensor stream. Calling DeviceScanner.Scan runs one timed scan
 * through either the newer BluetoothLeScanner or the adapter's older LE scan calls, and each
 * result is raised as DeviceFound carrying a BluetoothDeviceInfo. Connect on that info opens a
 * GATT connection and waits first for the link and then for service discovery. It wraps the
 * services, characteristics and descriptors, then hands the stream to DeviceConnected handlers and
 * waits for them to complete a promise. Each GATT read or write parks a TaskCompletionSource on
 * the stream's shared GattCallback, and the Android callback later completes it.
 */
namespace Calrira.SensorLibrary.Android {

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using global::Android.Bluetooth.LE;
using global::Android.Bluetooth;
using global::Android.Content;
using global::Android.OS;
using Calrira.SensorLibrary.Errors;

using static Calrira.SensorLibrary.SensorStream;
using static SensorStream.GATTSensorStream;


/// <summary>
/// The constructor is private, so instances come only from Create. One factory owns a single scan
/// state and one DeviceScanner that every caller shares.
/// </summary>
public sealed class BLESensorStreamFactory : ISensorStreamFactory {

    // -------------------------------------------------------------------------
    #region fields and constructor
    // -------------------------------------------------------------------------

    private readonly Context context;
    private readonly BluetoothAdapter adapter;
    private readonly BluetoothLeScanner scanner;
    /// <summary>
    /// The constructor creates just one of these two callbacks, depending on whether a scanner
    /// exists. StartScan and StopScan test scanner for null in the same way, so they always use the
    /// callback that was created.
    /// </summary>
    private readonly BLEScanCallback leScanCallback;
    private readonly BLEScanCallbackOld leScanCallbackOld;

    private readonly BLEDeviceScanner deviceScanner;
    /// <summary>
    /// Both flags are cleared in RunBLEScan's finally block, which lets a later Scan call start a
    /// new pass.
    /// </summary>
    private bool isScanning = false;
    private bool shouldContinueScanning = false;
    /// <summary>
    /// Length of one scan pass in milliseconds, passed to Task.Delay, so a pass lasts 10 seconds
    /// unless a found device stops it earlier.
    /// </summary>
    private const int ScanTime = 10000;

    /// <summary>
    /// This factory offers no connection info factories; devices are reached only through
    /// DeviceScanner.
    /// </summary>
    public IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories { get; }
        = Enumerable.Empty<IConnectionInfoFactory>();

    /// <summary>
    /// A null scanner selects the older adapter callback. This happens both below API 21 and when
    /// the adapter returns no LE scanner.
    /// </summary>
    private BLESensorStreamFactory(Context context, BluetoothAdapter adapter, BluetoothLeScanner? scanner)
    {
        this.context = context;
        this.adapter = adapter;
        this.scanner = scanner;
        if (scanner != null)
        {
            leScanCallback = new BLEScanCallback(parent: this);
        }
        else
        {
            leScanCallbackOld = new BLEScanCallbackOld(parent: this);
        }
        deviceScanner = new BLEDeviceScanner(parent: this);
    }

    /// <summary>
    /// Returns null rather than throwing when BLE cannot be used, so callers must check the result.
    /// </summary>
    public static BLESensorStreamFactory? Create(Context context)
    {
        // Devices below JellyBeanMr2 get no factory.
        if (Build.VERSION.SdkInt < BuildVersionCodes.JellyBeanMr2)
        {
            return null;
        }
        // The cast to BluetoothManager uses ?. so that a missing Bluetooth service gives a null
        // adapter instead of an exception.
        var adapter = ((BluetoothManager?)context.GetSystemService("bluetooth"))?.Adapter;
        if (adapter == null)
        {
            return null;
        }

        // Below API level 21 the factory relies on the adapter's StartLeScan and StopLeScan calls.
        if ((int)Build.VERSION.SdkInt < 21)
        {
            return new BLESensorStreamFactory(context, adapter, null);
        }

        // Note: this function may return null
        var scanner = adapter.BluetoothLeScanner;

        // The scanner may still be null here; the constructor then falls back to the older
        // callback.
        return new BLESensorStreamFactory(context, adapter, scanner);
    }

    #endregion

    // -------------------------------------------------------------------------
    #region Events
    // -------------------------------------------------------------------------

    public event EventHandler<DeviceConnectedEventArgs>? DeviceConnected;
    public event EventHandler<DeviceDisconnectedEventArgs>? DeviceDisconnected;

    #endregion

    // -------------------------------------------------------------------------
    #region Scanning
    // -------------------------------------------------------------------------

    public Task InitialScan => Task.FromResult(0);

    /// <summary>
    /// Used when a BluetoothLeScanner exists. It forwards only the device of each result and
    /// ignores the callback type.
    /// </summary>
    sealed class BLEScanCallback : ScanCallback {
        private readonly BLESensorStreamFactory parent;

        public BLEScanCallback(BLESensorStreamFactory parent)
        {
            this.parent = parent;
        }

        // Called when a scan result is ready.
        public override void OnScanResult([global::Android.Runtime.GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
        {
            parent.FoundDevice(result.Device);
        }
    }

    /// <summary>
    /// Deriving from Java.Lang.Object is what lets a C# class implement a Java callback interface.
    /// The RSSI and scan record are dropped.
    /// </summary>
    sealed class BLEScanCallbackOld : Java.Lang.Object, BluetoothAdapter.ILeScanCallback {
        private readonly BLESensorStreamFactory parent;

        public BLEScanCallbackOld(BLESensorStreamFactory parent)
        {
            this.parent = parent;
        }

        // Called when a scan result is ready.
        void BluetoothAdapter.ILeScanCallback.OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
        {
            parent.FoundDevice(device);
        }
    }

    /// <summary>
    /// The factory returns this object from DeviceScanner. Its Scan method delegates to the
    /// factory's scan loop, and Initialize and Dispose have no work to do.
    /// </summary>
    sealed class BLEDeviceScanner : IDeviceScanner {
        private readonly BLESensorStreamFactory parent;

        public BLEDeviceScanner(BLESensorStreamFactory parent)
        {
            this.parent = parent;
        }

        public event EventHandler<DeviceFoundEventArgs>? DeviceFound;

        public Task Scan()
        {
            return parent.RunBLEScan();
        }

        /// <summary>
        /// A device found while nothing is subscribed is dropped, not queued. The event carries a
        /// BluetoothDeviceInfo bound to this factory, so Connect can use the factory's context and
        /// events.
        /// </summary>
        public void HandleFoundDevice(BluetoothDevice device)
        {
            if (DeviceFound == null)
            {
                return;
            }
            DeviceFound(this, new DeviceFoundEventArgs(new BluetoothDeviceInfo(parent, device)));
        }
        public void Initialize() {}
        public void Dispose() {}
    }

    public IDeviceScanner DeviceScanner => deviceScanner;

    /// <summary>
    /// Returns at once while a pass is running, so overlapping Scan calls share that pass instead
    /// of starting a second scan.
    /// </summary>
    private async Task RunBLEScan()
    {
        if (isScanning)
        {
            return;
        }
        shouldContinueScanning = true;

        // The pass runs on the thread pool. The returned task completes only after the delay and
        // the final StopScan.
        await Task.Run(async () =>
        {
            isScanning = true;
            while (shouldContinueScanning)
            {
                try
                {
                    StartScan();
                    await Task.Delay(ScanTime).ConfigureAwait(false);
                    // If FoundDevice has already stopped the scan, this second stop call is made
                    // on a scan that is no longer running.
                    StopScan();
                }
                finally
                {
                    // Running in finally, these assignments clear both flags after the first pass
                    // whether it ends normally or throws. The while loop therefore runs its body
                    // once per call.
                    shouldContinueScanning = false;
                    isScanning = false;
                }
            }
        });
    }

    private void StartScan()
    {
        if (scanner != null)
        {
            scanner.StartScan(leScanCallback);
        }
        // For lower API
        else
        {
            adapter.StartLeScan(leScanCallbackOld);
        }
    }

    private void StopScan()
    {
        if (scanner != null)
        {
            scanner.StopScan(leScanCallback);
        }
        else
        {
            adapter.StopLeScan(leScanCallbackOld);
        }
    }

    public void Initialize() {}

    public void Dispose()
    {
    }

    /// <summary>
    /// The first reported device ends the scan before DeviceFound is raised. A pass therefore
    /// delivers at most the devices reported before this stop takes effect.
    /// </summary>
    private void FoundDevice(BluetoothDevice device)
    {
        // Stop scanning
        StopScan();
        deviceScanner.HandleFoundDevice(device);
    }

    #endregion

    // -------------------------------------------------------------------------
    #region Bluetooth device info
    // -------------------------------------------------------------------------

    sealed class BluetoothDeviceInfo : IRemoteDeviceInfo {

        public BLESensorStreamFactory Factory { get; }
        public BluetoothDevice Device { get; }

        public BluetoothDeviceInfo(BLESensorStreamFactory factory, BluetoothDevice device)
        {
            Factory = factory;
            Device  = device;
        }

        public string Message => Device.Name;

        /// <summary>
        /// A handler of DeviceConnected has to complete the promise. With no subscriber, or with
        /// one that never completes it, the returned task never finishes.
        /// </summary>
        public async Task<Sensor> Connect()
        {
            var stream = await BLESensorStream.Create(this);
            var promise = new TaskCompletionSource<Sensor>();
            // All module units must have been claimed before the channel streams are returned,
            // otherwise the promise will never be fulfilled.
            Factory.DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(stream, promise));
            return await promise.Task;
        }

        public bool IsSameDevice(IRemoteDeviceInfo other)
        {
            // Devices are compared by equality of their BluetoothDevice wrappers. Info from
            // another factory type never matches.
            return Equals((other as BluetoothDeviceInfo)?.Device, Device);
        }
    }



    /// <summary>
    /// The stream exists only through Create, which returns it after connection and service
    /// discovery have both finished. Until then GATTServices is null.
    /// </summary>
    sealed class BLESensorStream : GATTSensorStream, IRemoteSensorStream {

        private readonly BLESensorStreamFactory factory;
        private readonly GattCallback callback;
        private readonly BluetoothGatt gatt;
        /// <summary>
        /// Stays null until Create has finished discovering services.
        /// </summary>
        private IReadOnlyList<IGATTService>? gattServices;

        private BLESensorStream(BluetoothDeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
            factory = deviceInfo.Factory;

            // ConnectedTask is in place before ConnectGatt starts, so a connection callback that
            // arrives immediately still finds a task to complete.
            callback = new GattCallback(this) {
                    ConnectedTask = new TaskCompletionSource()
                };
            // The parameter "autoconnect" is set to true to make sure that the connection
            // is reestablished in case it is ever lost.
            gatt = deviceInfo.Device.ConnectGatt(factory.context, true, callback);
        }

        /// <summary>
        /// Each wait is on a completion source that GattCallback fulfils. A failed discovery status
        /// turns into a SensorIOException thrown from the await.
        /// </summary>
        public static async Task<BLESensorStream> Create(BluetoothDeviceInfo deviceInfo)
        {
            var stream = new BLESensorStream(deviceInfo);

            // first, wait until the device is connected
            await stream.callback.ConnectedTask.Task;
            // Clearing the slot means later Connected events, such as autoconnect restoring a lost
            // link, no longer touch this task.
            stream.callback.ConnectedTask = null;

            // then, wait until we know the services
            stream.callback.ServicesDiscoveredTask = new TaskCompletionSource();
            // The slot is set before the request is sent so the discovery callback can find it. If
            // the request is refused, nothing is awaited and the method throws.
            if (!stream.gatt.DiscoverServices()) {
                throw new SensorIOException();
            }
            await stream.callback.ServicesDiscoveredTask.Task;
            stream.callback.ServicesDiscoveredTask = null;

            // and now create the gattServices object hierarchy
            stream.gattServices =
                (from service in stream.gatt.Services
                 select new GattService(stream, service)).ToList().AsReadOnly();
            return stream;
        }

        public override IReadOnlyList<IGATTService>? GATTServices => gattServices;

        /// <summary>
        /// Holds a single pending completion source for each kind of operation. A new request
        /// replaces the slot's previous source, so only one read, write or descriptor read of each
        /// kind can be tracked at a time.
        /// </summary>
        sealed class GattCallback : BluetoothGattCallback {
            #pragma warning disable SA1313 // hungarian notation

            private readonly BLESensorStream parent;

            public GattCallback(BLESensorStream parent)
            {
                this.parent = parent;
            }

            #region onCharacteristicRead

            public TaskCompletionSource? ReadCharacteristicTask { get; set; }

            // Called when reading a characteristic has finished.
            public override void OnCharacteristicRead(
                BluetoothGatt gatt, BluetoothGattCharacteristic characteristic,
                [global::Android.Runtime.GeneratedEnum] GattStatus status)
            {
                // Callbacks that arrive with no pending task, or after it has completed, are
                // ignored. A non-success status becomes a SensorIOException that contains the
                // status.
                if (ReadCharacteristicTask != null && !ReadCharacteristicTask.Task.IsCompleted) {
                   if (status == GattStatus.Success) {
                       ReadCharacteristicTask.SetResult();
                   } else {
                       ReadCharacteristicTask.SetException(
                          new SensorIOException($"BLE: {status}"));
                   }
                }
            }

            #endregion

            #region onCharacteristicWrite

            public TaskCompletionSource? WriteCharacteristicTask { get; set; }

            // Called when writing a characteristic has finished.
            public override void OnCharacteristicWrite(
                BluetoothGatt gatt, BluetoothGattCharacteristic characteristic,
                [global::Android.Runtime.GeneratedEnum] GattStatus status)
            {
                if (WriteCharacteristicTask != null && !WriteCharacteristicTask.Task.IsCompleted) {
                   if (status == GattStatus.Success) {
                       WriteCharacteristicTask.SetResult();
                   } else {
                       WriteCharacteristicTask.SetException(
                          new SensorIOException($"BLE: {status}"));
                   }
                }
            }
            #endregion

            #region onDescriptorRead

            public TaskCompletionSource? ReadDescriptorTask { get; set; }

            // Called when reading a descriptor has finished.
            public override void OnDescriptorRead(
                BluetoothGatt gatt, BluetoothGattDescriptor descriptor,
                [global::Android.Runtime.GeneratedEnum] GattStatus status)
            {
                if (ReadDescriptorTask != null && !ReadDescriptorTask.Task.IsCompleted) {
                   if (status == GattStatus.Success) {
                       ReadDescriptorTask.SetResult();
                   } else {
                       ReadDescriptorTask.SetException(
                          new SensorIOException($"BLE: {status}"));
                   }
                }
            }

            #endregion

            #region onConnectionStateChange

            public TaskCompletionSource? ConnectedTask { get; set; }

            // Called when the connection state has changed
            public override void OnConnectionStateChange(
                BluetoothGatt gatt,
                [global::Android.Runtime.GeneratedEnum] GattStatus status,
                [global::Android.Runtime.GeneratedEnum] ProfileState newState)
            {
                // Only the Connected state acts on a task. Any other state leaves the pending
                // tasks untouched.
                switch (newState) {
                case ProfileState.Connected:
                    if (ConnectedTask != null && !ConnectedTask.Task.IsCompleted) {
                        ConnectedTask.SetResult();
                    }
                    break;
                // A lost link is left to the autoconnect asked for in the constructor, which
                // restores it; the connection is closed only by Dispose or Disconnect(), and
                // DeviceDisconnected is raised only by Disconnect().
                case ProfileState.Disconnected:
                    break;
                }
            }

            #endregion

            #region onServicesDiscovered

            public TaskCompletionSource? ServicesDiscoveredTask { get; set; }

            // Called when the (services of the) device has been discovered
            public override void OnServicesDiscovered(
                BluetoothGatt gatt,
                [global::Android.Runtime.GeneratedEnum] GattStatus status)
            {
                // A discovery callback that arrives after Create has cleared this slot is ignored.
                if (ServicesDiscoveredTask != null && !ServicesDiscoveredTask.Task.IsCompleted) {
                    if (status == GattStatus.Success) {
                        ServicesDiscoveredTask.SetResult();
                    } else {
                        ServicesDiscoveredTask.SetException(
                            new SensorIOException($"BLE: {status}"));
                    }
                }
            }

            #endregion
        }

        sealed class GattService : IGATTService {

            public GattService(BLESensorStream parent, BluetoothGattService service)
            {
                // The GattService wrappers and their characteristic and descriptor wrappers are
                // built once here. They reflect the services known at discovery time.
                UUID = UuidToGuid(service.Uuid);
                Characteristics = (from ch in service.Characteristics
                                   select new GattCharacteristic(parent, ch))
                    .ToList().AsReadOnly();
            }

            public Guid UUID { get; }
            public IReadOnlyList<IGATTCharacteristic> Characteristics { get; }
        }

        sealed class GattCharacteristic : IGATTCharacteristic {

            private readonly BLESensorStream parent;
            private readonly BluetoothGattCharacteristic characteristic;

            public GattCharacteristic(BLESensorStream parent, BluetoothGattCharacteristic characteristic)
            {
                this.parent = parent;
                this.characteristic = characteristic;
                UUID = UuidToGuid(characteristic.Uuid);
                Descriptors = (from desc in characteristic.Descriptors
                               select new GattDescriptor(parent, desc))
                    .ToList().AsReadOnly();
            }

            public Guid UUID { get; }
            public IReadOnlyList<IGATTDescriptor> Descriptors { get; }

            /// <summary>
            /// The slot is filled before ReadCharacteristic is called so the read callback can
            /// complete it. When Android refuses the request, the task fails at once and no
            /// callback is expected.
            /// </summary>
            Task UpdateValue()
            {
                var promise = new TaskCompletionSource();
                parent.callback.ReadCharacteristicTask = promise;
                if (!parent.gatt.ReadCharacteristic(characteristic)) {
                    promise.SetException(new SensorIOException());
                }
                return promise.Task;
            }
            public async Task<byte[]> ReadValue() {
                await UpdateValue();
                // The read callback updates the characteristic's cached value, so reading it after
                // the await yields the newly read bytes.
                return characteristic.GetValue();
            }
            public Task WriteValue(byte[] value) {
                var promise = new TaskCompletionSource();
                parent.callback.WriteCharacteristicTask = promise;
                // If SetValue fails, the || short-circuits, so nothing is sent and the task fails
                // immediately. Otherwise the write callback completes the task.
                if (!characteristic.SetValue(value) ||
                    !parent.gatt.WriteCharacteristic(characteristic)) {
                    promise.SetException(new SensorIOException());
                }
                return promise.Task;
            }
        }

        sealed class GattDescriptor : IGATTDescriptor {

            private readonly BLESensorStream parent;
            private readonly BluetoothGattDescriptor descriptor;

            public GattDescriptor(BLESensorStream parent, BluetoothGattDescriptor descriptor)
            {
                this.parent = parent;
                this.descriptor = descriptor;
                UUID = UuidToGuid(descriptor.Uuid);
            }

            public Guid UUID { get; }

            /// <summary>
            /// Works like the characteristic read, but goes through the ReadDescriptorTask slot and
            /// the descriptor read callback.
            /// </summary>
            Task UpdateValue()
            {
                var promise = new TaskCompletionSource();
                parent.callback.ReadDescriptorTask = promise;
                if (!parent.gatt.ReadDescriptor(descriptor)) {
                    promise.SetException(new SensorIOException());
                }
                return promise.Task;
            }
            public async Task<byte[]> ReadValue() {
                await UpdateValue();
                return descriptor.GetValue();
            }
        }

        /// <summary>
        /// Always reports 0 and ignores assignments; these streams have no configurable timeout.
        /// </summary>
        public override int Timeout {
            get => 0;
            set { }
        }

        SensorStream IRemoteSensorStream.AsSensorStream => this;

        public IRemoteDeviceInfo DeviceInfo { get; }

        /// <summary>
        /// Closes the connection without raising DeviceDisconnected.
        /// </summary>
        public override void Dispose()
        {
            gatt.Disconnect();
            gatt.Close();
        }

        /// <summary>
        /// The event is raised before the connection closes, so handlers still see the stream as it
        /// was when they match it.
        /// </summary>
        public void Disconnect()
        {
            factory.DeviceDisconnected?.Invoke(
                factory, new BLEDeviceDisconnectedEventArgs(this));
            gatt.Disconnect();
            gatt.Close();
        }

        /// <summary>
        /// Compares the BluetoothGatt references. For a stream of another type the cast yields
        /// null, which does not match this stream's connection.
        /// </summary>
        public override bool IsSameDevice(SensorStream other)
        {
            return (other as BLESensorStream)?.gatt == gatt;
        }

        /// <summary>
        /// A Java UUID holds its 128 bits as two signed longs, and this method rebuilds them in
        /// Guid field order. The casts truncate to the low bits. For example, msb
        /// 0x123456789ABCDEF0 gives 0x12345678, 0x9ABC and 0xDEF0 for the first three fields. An
        /// lsb of 0x0011223344556677 gives bytes 00 through 77 from most to least significant. The
        /// Guid string is then 12345678-9abc-def0-0011-223344556677, which matches the Java string
        /// form.
        /// </summary>
        private static Guid UuidToGuid(Java.Util.UUID uuid)
        {
            var msb = (ulong)uuid.MostSignificantBits;
            var lsb = (ulong)uuid.LeastSignificantBits;
            return new Guid(
                (int)(msb >> 32),
                (short)(msb >> 16),
                (short)(msb),
                (byte)(lsb >> 56),
                (byte)(lsb >> 48),
                (byte)(lsb >> 40),
                (byte)(lsb >> 32),
                (byte)(lsb >> 24),
                (byte)(lsb >> 16),
                (byte)(lsb >> 8),
                (byte)(lsb >> 0)
            );
        }
    }

    /// <summary>
    /// Lets a DeviceDisconnected listener test each of its streams against the closed one through
    /// MatchesDisconnectedDevice.
    /// </summary>
    private class BLEDeviceDisconnectedEventArgs : DeviceDisconnectedEventArgs {
        private readonly BLESensorStream stream;

        public BLEDeviceDisconnectedEventArgs(BLESensorStream stream)
        {
            this.stream = stream;
        }

        public override bool MatchesDisconnectedDevice(SensorStream other)
        {
            return stream.IsSameDevice(other);
        }
    }

    #endregion
}

}
