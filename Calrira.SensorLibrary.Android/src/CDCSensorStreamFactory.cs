/*
 * Opens USB CDC serial sensors on Android and exposes each as an identification sensor stream.
 * ConnectUSBDevice checks vendor ID and permission, claims the CDC data interface and finds its
 * bulk endpoints. It then sends a one-byte request, reads the device's identification reply and
 * raises DeviceConnected with the open stream. A broadcast receiver, registered in Initialize and
 * unregistered in Dispose, turns detach intents from the same vendor into DeviceDisconnected
 * events. Those event args match streams by device equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Hardware.Usb;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Errors;
using Calrira.Utilities;
using Java.Lang;
using Java.Lang.Reflect;
using static Calrira.SensorLibrary.SensorStream;

namespace Calrira.SensorLibrary.Android
{
    public class CDCSensorStreamFactory : IAndroidSensorStreamFactory
    {
        private readonly Context context;
        private readonly ILogHandler logHandler;
        private readonly UsbManager manager;
        private readonly BroadcastReceiverDeviceDisconnected disconnectedReceiver;

        /// <summary>
        /// Already completed: this factory runs no scan of its own and offers no connection info
        /// factories, so devices only arrive through ConnectUSBDevice.
        /// </summary>
        public Task InitialScan { get; } = Task.FromResult(0);
        public IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories { get; } = new IConnectionInfoFactory[0];

        public CDCSensorStreamFactory(Context context, ILogHandler logHandler)
        {
            this.context = context;
            this.logHandler = logHandler;
            // Used both for the permission check and to open the device connection in
            // CreateCDCSensorStream.
            manager = (UsbManager)context.GetSystemService(Context.UsbService);
            // Created here but only listens once Initialize registers it.
            disconnectedReceiver = new BroadcastReceiverDeviceDisconnected(this);
        }



        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

        public void Initialize()
        {
            // Only detach intents are filtered; attaching a device produces nothing here until
            // ConnectUSBDevice is called.
            context.RegisterReceiver(disconnectedReceiver, new IntentFilter(UsbManager.ActionUsbDeviceDetached));
        }

        public void Dispose()
        {
            // Android throws if the receiver was never registered, so this relies on Initialize
            // having run first.
            context.UnregisterReceiver(disconnectedReceiver);
        }

        /// <summary>
        /// Every failure, including I/O exceptions, comes back as false because
        /// CreateCDCSensorStream logs and swallows them. On success the event hands handlers a
        /// stream whose USB connection is already open.
        /// </summary>
        public async Task<bool> ConnectUSBDevice(UsbDevice device)
        {
            Option<AndroidCDCSensorStream> created = await CreateCDCSensorStream(device);

            if (created.HasValue)
            {
                DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(created.Value));
                return true;
            }
            else
            {
                return false;
            }
        }

        private const int UsbVendorId = USBCommon.VendorID;
        /// <summary>
        /// USB class codes: 0x02 is the communications device class and 10 (0x0A) is the CDC data
        /// interface class.
        /// </summary>
        private const int CDCDeviceClass = 0x02;
        private const int CDCControlInterfaceClass = 2;
        private const int CDCDataInterfaceClass = 10;

        private static bool USBDeviceIsCDC(UsbDevice device)
        {
            return device.DeviceClass == (UsbClass)CDCDeviceClass;
        }

        private class BroadcastReceiverDeviceDisconnected : BroadcastReceiver
        {
            private readonly CDCSensorStreamFactory parent;

            public BroadcastReceiverDeviceDisconnected(CDCSensorStreamFactory parent)
            {
                this.parent = parent;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                if (intent.Action == UsbManager.ActionUsbDeviceDetached)
                {
                    // The `as` cast gives null if the extra is missing or not a UsbDevice, and the
                    // null check below drops such intents.
                    UsbDevice device = intent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice;
                    // The same vendor filter is applied to detaches, so other USB
                    // devices raise no event.
                    if (device != null && device.VendorId == UsbVendorId)
                    {
                        parent.DeviceDisconnected?.Invoke(parent, new USBDeviceDisconnectedEventArgs(device));
                    }
                }
            }
        }

        private class USBDeviceDisconnectedEventArgs : DeviceDisconnectedEventArgs
        {
            private readonly UsbDevice device;

            public USBDeviceDisconnectedEventArgs(UsbDevice device)
            {
                this.device = device;
            }

            public override bool MatchesDisconnectedDevice(SensorStream stream)
            {
                // Only CDC streams from this factory can match; comparison uses UsbDevice.Equals
                // on the device captured at connect time.
                return stream is AndroidCDCSensorStream && ((AndroidCDCSensorStream) stream).device.Equals(device);
            }


        }


        /// <summary>
        /// Returns None on vendor mismatch, missing permission, no data interface, failed open or
        /// claim, any non-bulk endpoint, or a missing direction. Read or write errors are logged
        /// and also become None.
        /// </summary>
        private async Task<Option<AndroidCDCSensorStream>> CreateCDCSensorStream(UsbDevice device)
        {


            if (device.VendorId == UsbVendorId && manager.HasPermission(device))
            {
                // find the right interface

                UsbDeviceConnection connection = null;
                try
                {

                    // Only the data interface is looked up and claimed; the first interface with
                    // class 10 is used.
                    IEnumerable<UsbInterface> ifaces = USBCommon.Interfaces(device);


                    UsbInterface mDataInterface =
                        ifaces.FirstOrDefault(iface => iface.InterfaceClass == (UsbClass) CDCDataInterfaceClass);


                    if (mDataInterface == null)
                        return Option.None<AndroidCDCSensorStream>();

                    connection = manager.OpenDevice(device);
                    if (connection == null)
                        return Option.None<AndroidCDCSensorStream>();

                    // Passing true asks Android to force-claim, detaching any kernel driver bound
                    // to the interface.
                    if (!connection.ClaimInterface(mDataInterface, true))
                        return Option.None<AndroidCDCSensorStream>();

                    UsbEndpoint inEndpoint = null;
                    UsbEndpoint outEndpoint = null;

                    // One non-bulk endpoint rejects the whole device. If several endpoints share a
                    // direction, the last one seen wins.
                    foreach (UsbEndpoint endpoint in USBCommon.Endpoints(mDataInterface))
                    {
                        if (endpoint.Type != UsbAddressing.XferBulk)
                            return Option.None<AndroidCDCSensorStream>();


                        if (endpoint.Direction == UsbAddressing.Out)
                        {
                            outEndpoint = endpoint;
                        }
                        else
                        {
                            inEndpoint = endpoint;
                        }
                    }

                    if (inEndpoint == null || outEndpoint == null)
                        return Option.None<AndroidCDCSensorStream>();

                    // One byte with a 2000 ms timeout; a negative count means failure, which the
                    // catch below turns into None.
                    var written = await connection.BulkTransferAsync(outEndpoint, new byte[] {73}, 1, 2000);

                    if (written < 0)
                    {
                        logHandler.LogDebug("CDC Write had error");
                        throw new SensorIOException();
                    }

                    // Collection stops once 40 bytes are held or both CR (0x0d) and LF (0x0a)
                    // appear anywhere, in any order. Whole packets are appended, so the result can
                    // exceed 40. For example, with 64-byte packets one full read yields 64 bytes
                    // and ends the loop. Zero-length reads simply loop again.
                    List<byte> identification = new List<byte>(40);
                    byte[] recData = new byte[inEndpoint.MaxPacketSize];
                    while (identification.Count < 40 &&
                           !(identification.Contains(0x0d) && identification.Contains(0x0a)))
                    {
                        int rec = await connection.BulkTransferAsync(inEndpoint, recData, recData.Length, 2000);
                        if (rec < 0)
                        {
                            logHandler.LogDebug("CDC Read had error");
                            throw new SensorIOException();
                        }

                        identification.AddRange(recData.Take(rec));
                    }

                    // The identification stored is every received byte, including the terminators
                    // and anything after them.
                    AndroidCDCSensorStream stream = new AndroidCDCSensorStream(device, connection, outEndpoint, inEndpoint, identification.ToArray());
                    // Ownership of the connection passes to the stream. Clearing the local keeps
                    // the finally block from closing it, while every early return or exception
                    // still closes it.
                    connection = null;
                    return Option.Some(stream);
                }
                catch (System.Exception e)
                {
                    logHandler.LogException(e);
                    return Option.None<AndroidCDCSensorStream>();
                }
                finally
                {
                    connection?.Close();
                }
            }

            // Reached for other vendors or when the app lacks USB permission for the device.
            return Option.None<AndroidCDCSensorStream>();
        }

        private const int BaudRate = 9600;
        private const UsbAddressing LineCodingRequestType = (UsbAddressing)16777243;

        private static async Task CDCSetLineCoding(UsbDeviceConnection connection, UsbInterface usbInterface, int timeout)
        {
            // Seven-byte CDC line coding: baud rate little-endian, then stop bits, parity and data
            // bits. 9600 is 0x2580, giving bytes 0x80, 0x25, 0, 0.
            byte[] lineCoding = new byte[] {
                        (byte) ((BaudRate) & 0xff),    /* baud rate*/
            (byte) ((BaudRate >> 8) & 0xff),
            (byte) ((BaudRate >> 16) & 0xff),
            (byte) ((BaudRate >> 24) & 0xff),
            0,                    /* stop bits, 0=1 bits        */
                      0,                    /* parity, 0=none            */
            8

            };

            // Request 0x20 is the CDC SET_LINE_CODING request, addressed to the interface by its
            // Id; a negative result throws.
            int ret = await connection.ControlTransferAsync(LineCodingRequestType, 0x20, 0,
                usbInterface.Id, lineCoding, lineCoding.Length, timeout);
            if (ret < 0)
            {
                throw new SensorIOException();
            }
        }

        private class AndroidCDCSensorStream : IdentificationSensorStream
        {
            internal readonly UsbDevice device;
            private readonly UsbDeviceConnection connection;
            private readonly UsbEndpoint outEndpoint;
            private readonly UsbEndpoint inEndpoint;
            private bool isFinished;

            /// <summary>
            /// Used by Write; Read uses its own fixed 2000 ms timeout.
            /// </summary>
            private int timeout = 2000;

            public override byte[] Identification { get; }

            public AndroidCDCSensorStream(UsbDevice device, UsbDeviceConnection connection, UsbEndpoint outEndpoint, UsbEndpoint inEndpoint, byte[] identification)
            {
                this.device = device;
                this.connection = connection;
                this.outEndpoint = outEndpoint;
                this.inEndpoint = inEndpoint;
                this.Identification = identification;
            }

            public override int Timeout
            {
                get => timeout;
                set => timeout = value;
            }

            /// <summary>
            /// Compares the devices by equality. A stream of another type yields null, which never
            /// equals a non-null device.
            /// </summary>
            public override bool IsSameDevice(SensorStream other)
            {
                // Compares the devices by equality. A stream of another type yields null, which
                // never equals a non-null device.
                return Equals(other is AndroidCDCSensorStream ? ((AndroidCDCSensorStream) other).device : null, this.device);
            }

            public override string ConnectionDescription
            {
                // No description is given for USB CDC connections.
                get { return null; }
            }

            /// <summary>
            /// Reads whole packets until at least bytesToRead bytes have arrived and copies only
            /// what fits. For example, with bytesToRead 100 and 64-byte packets, the first read
            /// copies 64 and the second copies 36. dataRead then becomes 128 and the loop ends,
            /// dropping the other 28 bytes.
            /// </summary>
            public override async Task<byte[]> Read(int bytesToRead)
            {
                byte[] data = new byte[bytesToRead];
                int dataRead = 0;

                byte[] packet = new byte[inEndpoint.MaxPacketSize];
                while (dataRead < bytesToRead)
                {
                    int read = await connection.BulkTransferAsync(inEndpoint, packet, packet.Length, 2000);

                    if (read < 0)
                    {
                        throw new SensorIOException();
                    }

                    System.Array.Copy(packet, 0, data, dataRead, System.Math.Min(bytesToRead - dataRead, read));

                    dataRead += read;
                }

                return data;
            }

            public override async Task Write(byte[] data)
            {
                // The first chunk is sent from the start of the array; a write no larger than one
                // packet finishes here.
                int chunkLength = System.Math.Min(data.Length, outEndpoint.MaxPacketSize);

                int trans = await connection.BulkTransferAsync(outEndpoint, data, chunkLength, Timeout);

                if (trans < 0)
                {
                    throw new SensorIOException();
                }

                if (chunkLength < data.Length)
                {
                    int numberOfBytesWritten = chunkLength;

                    // The BulkTransfer overload with an offset only exists from API 18
                    // (JellyBeanMr2). Older versions copy each chunk into a new array instead.
                    if (global::Android.OS.Build.VERSION.SdkInt < global::Android.OS.BuildVersionCodes.JellyBeanMr2)
                    {
                        while (numberOfBytesWritten < data.Length)
                        {
                            // For example, 150 bytes with 64-byte packets go out as 64, 64 and 22.
                            // The count advances by chunk size, not by the bytes the transfer
                            // reports.
                            chunkLength = System.Math.Min(data.Length - numberOfBytesWritten, outEndpoint.MaxPacketSize);
                            byte[] chunk = data.Skip(numberOfBytesWritten).Take(chunkLength).ToArray();


                            int trans2 = await connection.BulkTransferAsync(outEndpoint, chunk, chunk.Length, Timeout);
                            if (trans2 < 0)
                            {
                                throw new SensorIOException();
                            }

                            numberOfBytesWritten += chunkLength;
                        }
                    }
                    else
                    {
                        while (numberOfBytesWritten < data.Length)
                        {
                            chunkLength = System.Math.Min(data.Length - numberOfBytesWritten, outEndpoint.MaxPacketSize);
                            // Same chunking as above, but it sends directly from the original
                            // array at the current offset.
                            int trans2 = await connection.BulkTransferAsync(outEndpoint, data, numberOfBytesWritten, chunkLength, Timeout);

                            if (trans2 < 0)
                            {
                                throw new SensorIOException();
                            }

                            numberOfBytesWritten += chunkLength;
                        }
                    }


                }
            }

            /// <summary>
            /// Closes the connection the stream took over in CreateCDCSensorStream; the stream
            /// cannot transfer after this.
            /// </summary>
            public override void Dispose()
            {
                connection.Close();
                isFinished = true;
            }


        }



    }
}
