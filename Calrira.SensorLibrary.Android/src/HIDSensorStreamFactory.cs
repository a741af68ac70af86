/*
 * Turns attached USB devices from one fixed vendor into HID sensor streams and reports when such
 * devices are detached. ConnectUSBDevice checks the vendor and permission, opens the device,
 * claims its first HID interface, picks its interrupt endpoints and raises DeviceConnected with
 * the new stream. A broadcast receiver, registered in Initialize and unregistered in Dispose,
 * turns detach intents into DeviceDisconnected events whose arguments match a stream by its
 * device. The factory does no initial scan and offers no connection-info factories.
 */
namespace Calrira.SensorLibrary.Android {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using global::Android.Content;
    using global::Android.Hardware.Usb;

    using Calrira.SensorLibrary.Errors;
    using Calrira.Utilities;

    public class HIDSensorStreamFactory : IAndroidSensorStreamFactory {
        private const int VendorID = USBCommon.VendorID;

        private readonly Context context;
        private readonly ILogHandler logHandler;
        private readonly UsbManager manager;

        /// <summary>
        /// Created in the constructor but delivers nothing until Initialize registers it for detach
        /// intents.
        /// </summary>
        private readonly BroadcastReceiverDeviceDisconnected disconnectedReceiver;

        /// <summary>
        /// Already completed, so awaiting it returns at once; devices only arrive through
        /// ConnectUSBDevice.
        /// </summary>
        public Task InitialScan {
            get;
        } = Task.FromResult(0);

        public IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories {
            get;
        } = new IConnectionInfoFactory[0];

        public HIDSensorStreamFactory(Context context, ILogHandler logHandler) {
            this.context = context;
            this.logHandler = logHandler;

            manager = (UsbManager)context.GetSystemService(Context.UsbService);
            disconnectedReceiver = new BroadcastReceiverDeviceDisconnected(this);
        }

        /// <summary>
        /// A device counts as HID if its own class is HID, or if its class defers to its interfaces
        /// and any interface is HID, as for a composite device whose class is PerInterface and
        /// which has one HID interface.
        /// </summary>
        static bool USBDeviceIsHID(UsbDevice device) => device.DeviceClass == UsbClass.Hid || (device.DeviceClass == UsbClass.PerInterface && USBCommon.Interfaces(device).Any(iface => iface.InterfaceClass == UsbClass.Hid));

        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

        public void Initialize() {
            context.RegisterReceiver(disconnectedReceiver, new IntentFilter(UsbManager.ActionUsbDeviceDetached));
        }

        public void Dispose() {
            context.UnregisterReceiver(disconnectedReceiver);
        }

        /// <summary>
        /// All the work runs synchronously and the returned task is already complete; true means a
        /// stream was built and handed to DeviceConnected subscribers, false means
        /// CreateHIDSensorStream rejected the device.
        /// </summary>
        public async Task<bool> ConnectUSBDevice(UsbDevice device) {
            var stream = CreateHIDSensorStream(device);
            if(stream.HasValue) {
                DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(stream.Value, null));
                return await Task.FromResult(true);
            } else {
                return await Task.FromResult(false);
            }
        }

        /// <summary>
        /// Keeps the parent factory so the detach handler can raise the parent's DeviceDisconnected
        /// event.
        /// </summary>
        private class BroadcastReceiverDeviceDisconnected: BroadcastReceiver {
            private readonly HIDSensorStreamFactory parent;

            public BroadcastReceiverDeviceDisconnected(HIDSensorStreamFactory parent) {
                this.parent = parent;
            }

            public override void OnReceive(Context context, Intent intent) {
                if(intent.Action == UsbManager.ActionUsbDeviceDetached) {
                    var device = intent.GetParcelableExtra("device") as UsbDevice;
                    // Uses the same vendor ID and HID test as the rest of the factory, so devices
                    // from other vendors or without HID interfaces raise no event.
                    if(device != null && device.VendorId == VendorID && HIDSensorStreamFactory.USBDeviceIsHID(device)) {
                        parent.DeviceDisconnected?.Invoke(parent, new USBDeviceDisconnectedEventArgs(device));
                    }
                }
            }
        }

        private class USBDeviceDisconnectedEventArgs: DeviceDisconnectedEventArgs {
            private readonly UsbDevice device;

            public USBDeviceDisconnectedEventArgs(UsbDevice device) {
                this.device = device;
            }

            /// <summary>
            /// Only streams of this factory's own stream type can match, and the match uses the
            /// Equals of the stored UsbDevice.
            /// </summary>
            public override bool MatchesDisconnectedDevice(SensorStream stream) {
                if(!(stream is AndroidHIDSensorStream androidStream)) {
                    return false;
                }
                return androidStream.device.Equals(device);
            }
        }

        /// <summary>
        /// Returns None for a wrong vendor, missing permission, no HID interface, a failed open or
        /// claim, unusable endpoints, or any thrown exception, which is logged first.
        /// </summary>
        private Option<AndroidHIDSensorStream> CreateHIDSensorStream(UsbDevice device) {
            if(device.VendorId != VendorID || !manager.HasPermission(device)) {
                return Option.None<AndroidHIDSensorStream>();
            }

            try {
                // Only the first HID interface is used, even when the device has several.
                var iface = USBCommon.Interfaces(device).FirstOrDefault(i => i.InterfaceClass == UsbClass.Hid);
                if(iface == null) {
                    return Option.None<AndroidHIDSensorStream>();
                }

                var connection = manager.OpenDevice(device);
                if(connection == null) {
                    return Option.None<AndroidHIDSensorStream>();
                }

                // Passing true forces the claim, detaching a kernel driver from the interface if
                // one holds it.
                if(!connection.ClaimInterface(iface, true)) {
                    connection.Close();
                    return Option.None<AndroidHIDSensorStream>();
                }

                UsbEndpoint outEndpoint = null, inEndpoint = null;
                // Any endpoint that is not an interrupt endpoint rejects the whole interface; if
                // two endpoints share a direction, the later one replaces the earlier.
                foreach(var endp in USBCommon.Endpoints(iface)) {
                    if(endp.Type != UsbAddressing.XferInterrupt) {
                        connection.Close();
                        return Option.None<AndroidHIDSensorStream>();
                    }
                    if(endp.Direction == UsbAddressing.Out) {
                        outEndpoint = endp;
                    } else {
                        inEndpoint = endp;
                    }
                }

                if(outEndpoint == null || inEndpoint == null) {
                    connection.Close();
                    return Option.None<AndroidHIDSensorStream>();
                }

                return Option.Some(new AndroidHIDSensorStream(device, connection, outEndpoint, inEndpoint));
            } catch(Exception ex) {
                logHandler.LogException(ex);
                return Option.None<AndroidHIDSensorStream>();
            }
        }

        private class AndroidHIDSensorStream: SensorStream.HIDSensorStream {
            internal readonly UsbDevice device;
            private readonly UsbDeviceConnection connection;
            private readonly UsbEndpoint outEndpoint;
            private readonly UsbEndpoint inEndpoint;

            private bool isFinished;

            /// <summary>
            /// Milliseconds, passed to every read and write transfer.
            /// </summary>
            private int timeout = 2000;

            public AndroidHIDSensorStream(UsbDevice device, UsbDeviceConnection connection, UsbEndpoint outEndpoint, UsbEndpoint inEndpoint) {
                this.device = device;
                this.connection = connection;
                this.outEndpoint = outEndpoint;
                this.inEndpoint = inEndpoint;
            }

            public override ushort VendorID {
                get {
                    return (ushort)device.VendorId;
                }
            }

            public override ushort ProductID {
                get {
                    return (ushort)device.ProductId;
                }
            }

            public override Option<string> SerialNumber {
                get {
                    // Read from the open connection each time the property is used.
                    return Option.Create(connection.Serial);
                }
            }

            public override int Timeout {
                get {
                    return timeout;
                }
                set {
                    timeout = value;
                }
            }

            public override async Task<byte[]> Read() {
                if(isFinished) {
                    throw new DeviceFinishedException();
                }

                // Sized to one packet; with a maximum packet size of 64, a 10-byte transfer
                // returns a new 10-byte array, while a full 64-byte transfer returns the buffer
                // itself.
                var buffer = new byte[inEndpoint.MaxPacketSize];
                var length = await connection.BulkTransferAsync(inEndpoint, buffer, buffer.Length, timeout);
                // A negative count from the transfer means it failed or timed out.
                if(length < 0) {
                    throw new SensorIOException("Could not read data from device.");
                }

                if(length < buffer.Length) {
                    return buffer.Take(length).ToArray();
                }

                return buffer;
            }

            public override async Task Write(byte[] data, byte padding) {
                if(isFinished) {
                    throw new DeviceFinishedException();
                }

                // Drops only a single leading zero byte, so a report of 00 05 07 is sent as 05 07.
                if(data.Length > 0 && data[0] == 0) {
                    data = data.Skip(1).ToArray();
                }

                // Pads short data to one byte under the packet size: with a packet size of 64, 10
                // bytes become 63, a 63-byte report is unchanged, and data of 64 bytes or more is
                // sent as is.
                if(data.Length < outEndpoint.MaxPacketSize) {
                    data = data.Concat(Enumerable.Repeat(padding, outEndpoint.MaxPacketSize - 1 - data.Length)).ToArray();
                }

                int length = await connection.BulkTransferAsync(outEndpoint, data, data.Length, timeout);
                if(length < 0) {
                    throw new SensorIOException("Could not write data to device.");
                }
            }

            public override bool IsSameDevice(SensorStream other) {
                // Compares the devices by equality; streams of other types never match.
                return Equals((other as AndroidHIDSensorStream)?.device, device);
            }

            /// <summary>
            /// After this, Read and Write throw DeviceFinishedException instead of using the closed
            /// connection.
            /// </summary>
            public override void Dispose() {
                connection.Close();
                isFinished = true;
            }
        }
    }
}
