// Compile-only stand-in of the Android platform (Android.Hardware.Usb, Android.Bluetooth and
// Android.Bluetooth.LE namespaces of the Android bindings).
// It holds only the types and members the Android app and libraries call, with trivial bodies,
// so that they compile on machines without the Android SDK. The app itself runs only on Android.
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;

namespace Android.Hardware.Usb
{
    public enum UsbClass
    {
        PerInterface = 0,
        Hid = 3,
    }

    public enum UsbAddressing
    {
        Out = 0,
        XferBulk = 2,
        XferInterrupt = 3,
        In = 128,
    }

    public class UsbManager : Java.Lang.Object
    {
        public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        public const string ExtraDevice = "device";
        /// <summary>
        /// Permission is always refused and no device can be opened in this stub, unlike Android,
        /// which returns the granted state and a live connection.
        /// </summary>
        public bool HasPermission(UsbDevice device) => false;
        public UsbDeviceConnection OpenDevice(UsbDevice device) => null;
    }

    public sealed class UsbDevice : Java.Lang.Object, IParcelable
    {
        public int VendorId { get; }
        public int ProductId { get; }
        public UsbClass DeviceClass { get; }
        public int InterfaceCount { get; }
        public UsbInterface GetInterface(int index) => null;
    }

    public class UsbInterface : Java.Lang.Object
    {
        public int Id { get; }
        public UsbClass InterfaceClass { get; }
        public UsbClass InterfaceSubclass { get; }
        public int EndpointCount { get; }
        public UsbEndpoint GetEndpoint(int index) => null;
    }

    public class UsbEndpoint : Java.Lang.Object
    {
        public UsbAddressing Type { get; }
        public UsbAddressing Direction { get; }
        public int MaxPacketSize { get; }
        public int EndpointNumber { get; }
    }

    public class UsbDeviceConnection : Java.Lang.Object
    {
        public string Serial { get; }
        public bool ClaimInterface(UsbInterface intf, bool force) => false;
        public void Close() { }
        /// <summary>
        /// Always completes with -1, which Android uses to mean a failed transfer, so every
        /// transfer appears to fail.
        /// </summary>
        public Task<int> BulkTransferAsync(UsbEndpoint endpoint, byte[] buffer, int length, int timeout) => Task.FromResult(-1);
        public Task<int> BulkTransferAsync(UsbEndpoint endpoint, byte[] buffer, int offset, int length, int timeout) => Task.FromResult(-1);
        public Task<int> ControlTransferAsync(UsbAddressing requestType, int request, int value, int index, byte[] buffer, int length, int timeout) => Task.FromResult(-1);
    }
}

namespace Android.Bluetooth
{
    using Android.Bluetooth.LE;

    public enum GattStatus
    {
        Success = 0,
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connected = 2,
    }

    public sealed class BluetoothManager : Java.Lang.Object
    {
        public BluetoothAdapter Adapter { get; }
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public BluetoothLeScanner BluetoothLeScanner { get; }
        public bool StartLeScan(ILeScanCallback callback) => false;
        public void StopLeScan(ILeScanCallback callback) { }

        public interface ILeScanCallback : Android.Runtime.IJavaObject
        {
            void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord);
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        public string Name { get; }
        /// <summary>
        /// Returns an empty gatt object and never calls the callback, unlike Android, which
        /// connects and reports state changes through it.
        /// </summary>
        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback) => new BluetoothGatt();
    }

    public sealed class BluetoothGatt : Java.Lang.Object
    {
        public IList<BluetoothGattService> Services { get; } = new List<BluetoothGattService>();
        /// <summary>
        /// Always false here, so service discovery never starts and OnServicesDiscovered is never
        /// raised.
        /// </summary>
        public bool DiscoverServices() => false;
        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic) => false;
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic) => false;
        public bool ReadDescriptor(BluetoothGattDescriptor descriptor) => false;
        public void Disconnect() { }
        public void Close() { }
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) { }
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) { }
    }

    public class BluetoothGattService : Java.Lang.Object
    {
        public Java.Util.UUID Uuid { get; }
        public IList<BluetoothGattCharacteristic> Characteristics { get; } = new List<BluetoothGattCharacteristic>();
    }

    public class BluetoothGattCharacteristic : Java.Lang.Object
    {
        private byte[] value;
        public Java.Util.UUID Uuid { get; }
        public IList<BluetoothGattDescriptor> Descriptors { get; } = new List<BluetoothGattDescriptor>();
        public byte[] GetValue() => this.value;
        public bool SetValue(byte[] value) { this.value = value; return true; }
    }

    public class BluetoothGattDescriptor : Java.Lang.Object
    {
        public Java.Util.UUID Uuid { get; }
        public byte[] GetValue() => null;
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanCallbackType
    {
        AllMatches = 1,
    }

    public sealed class ScanResult : Java.Lang.Object
    {
        public BluetoothDevice Device { get; }
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
    }

    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        public void StartScan(ScanCallback callback) { }
        public void StopScan(ScanCallback callback) { }
    }
}
