/*
 * Turns attached USB devices from one vendor that expose a USBTMC (class 254, subclass 3)
 * interface into SCPI sensor streams, and reports their arrival and removal through events. A
 * caller passes a UsbDevice to ConnectUSBDevice, and CreateTMCSensorStream checks the vendor,
 * permission, interface and endpoints before it opens and claims the interface. The finished
 * stream is handed out through DeviceConnected. Initialize registers a receiver for USB detach
 * intents, which raises DeviceDisconnected for matching devices until Dispose unregisters it. Each
 * stream wraps bulk messages in a 12-byte header with a rotating tag and uses class control
 * requests for the status byte and for clearing the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Usb;
using Android.Runtime;

using Calrira.SensorLibrary.Errors;
using Calrira.Utilities;

namespace Calrira.SensorLibrary.Android
{
    /// <summary>
    /// Does no scanning of its own: devices reach it only through ConnectUSBDevice, and removals
    /// arrive through the registered broadcast receiver.
    /// </summary>
    public class TMCSensorStreamFactory : IAndroidSensorStreamFactory
    {
        /// <summary>
        /// Already completed, because there is no initial scan to wait for.
        /// </summary>
        public Task InitialScan { get; } = Task.FromResult(0);
        /// <summary>
        /// Empty: this factory supplies no connection info factories.
        /// </summary>
        public IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories { get; } = new IConnectionInfoFactory[0];

        private readonly Context context;
        private readonly ILogHandler logHandler;

        /// <summary>
        /// The system USB service, used for permission checks and for opening devices.
        /// </summary>
        private readonly UsbManager manager;
        /// <summary>
        /// Built once so that Initialize and Dispose register and unregister the same receiver
        /// instance.
        /// </summary>
        private readonly BroadcastReceiverDeviceDisconnected disconnectedReceiver;

        public TMCSensorStreamFactory(Context context, ILogHandler logHandler)
        {
            this.context = context;
            this.logHandler = logHandler;

            manager = (UsbManager)context.GetSystemService(Context.UsbService);
            disconnectedReceiver = new BroadcastReceiverDeviceDisconnected(this);
        }

        private const int TMCVendorId = USBCommon.VendorID;

        /// <summary>
        /// The interface filter in both CreateTMCSensorStream and USBDeviceIsTMC needs this class
        /// together with the subclass below.
        /// </summary>
        private const UsbClass UsbTmcClass = (UsbClass)254;
        private const UsbClass UsbTmcSubClassUSB488 = (UsbClass)3;

        private const byte UsbTransferTypeMask = 0x3;
        private const byte UsbTransferTypeControl = 0x0;
        private const byte UsbTransferTypeBulk = 0x2;
        private const byte UsbTransferTypeInterrupt = 0x3;

        private const byte UsbEndpointDirectionMask = 0x80;
        private const byte UsbEndpointDirectionOut = 0x00;
        private const byte UsbEndpointDirectionIn = 0x80;

        /// <summary>
        /// bmRequestType bits: direction in bit 7, type in bits 6-5, recipient in bits 4-0; the
        /// combinations below OR one value from each group.
        /// </summary>
        private const byte BMRequestTypeDirectionHostToDevice = 0b0 << 7;
        private const byte BMRequestTypeDirectionDeviceToHost = 0b1 << 7;

        private const byte BMRequestTypeTypeStandard = 0b00 << 5;
        private const byte BMRequestTypeTypeClass = 0b01 << 5;
        private const byte BMRequestTypeTypeVendor = 0b10 << 5;

        private const byte BMRequestTypeRecipientDevice = 0b00000;
        private const byte BMRequestTypeRecipientInterface = 0b00001;
        private const byte BMRequestTypeRecipientEndpoint = 0b00010;
        private const byte BMRequestTypeRecipientOther = 0b00011;

        /// <summary>
        /// Device-to-host, class, interface recipient: 0x80 | 0x20 | 0x01 = 0xA1, used for every
        /// TMC class request sent here.
        /// </summary>
        private const byte BMRequestTMCCommands = BMRequestTypeDirectionDeviceToHost
                                                  | BMRequestTypeTypeClass
                                                  | BMRequestTypeRecipientInterface;

        /// <summary>
        /// Host-to-device, standard, endpoint recipient: 0x00 | 0x00 | 0x02 = 0x02, as used by the
        /// standard CLEAR_FEATURE request.
        /// </summary>
        private const byte BMRequestClearFeature = BMRequestTypeDirectionHostToDevice
                                                   | BMRequestTypeTypeStandard
                                                   | BMRequestTypeRecipientEndpoint;

        /// <summary>
        /// 0b1000_0000 is 128, the class request code sent by ReadStatusByte.
        /// </summary>
        private const byte BRequestReadStatusByte = 0b1000_0000;

        private const byte BRequestInitiateClear = 5;
        private const byte BRequestCheckClearStatus = 6;
        private const byte BRequestClearFeature = 1;

        private const byte StatusSuccess = 0x01;
        /// <summary>
        /// Feature selector passed as wValue of CLEAR_FEATURE to clear a halted endpoint.
        /// </summary>
        private const ushort StandardFeatureSELEndpointHalt = 0;

        /// <summary>
        /// Must run before detach events can be reported; Dispose unregisters the same receiver, so
        /// the two calls pair up.
        /// </summary>
        public void Initialize()
        {
            context.RegisterReceiver(disconnectedReceiver, new IntentFilter(UsbManager.ActionUsbDeviceDetached));
        }

        /// <summary>
        /// Returns true only after DeviceConnected has been raised with the new stream; any failed
        /// check in CreateTMCSensorStream gives false with no event.
        /// </summary>
        public async Task<bool> ConnectUSBDevice(UsbDevice device)
        {
            var tmcSensorStream = CreateTMCSensorStream(device);

            if (tmcSensorStream.HasValue)
            {
                DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(tmcSensorStream.Value));
                return await Task.FromResult(true);
            }
            else
            {
                return await Task.FromResult(false);
            }
        }

        /// <summary>
        /// Checks run from cheapest to costliest: vendor id, permission, TMC interface, endpoints,
        /// then opening the device and claiming the interface. Any miss returns None, and
        /// exceptions from the USB calls are logged and also turn into None.
        /// </summary>
        private Option<AndroidTMCSensorStream> CreateTMCSensorStream(UsbDevice device)
        {
            if (device.VendorId != TMCVendorId)
            {
                return Option.None<AndroidTMCSensorStream>();
            }

            // Without a granted permission OpenDevice cannot be used, so the device is skipped
            // instead of prompting.
            if (!manager.HasPermission(device))
            {
                return Option.None<AndroidTMCSensorStream>();
            }

            try
            {
                // Only the first interface with class 254 and subclass 3 is used; other interfaces
                // on the device are ignored.
                var iface = USBCommon.Interfaces(device).FirstOrDefault(i => i.InterfaceClass == UsbTmcClass && i.InterfaceSubclass == UsbTmcSubClassUSB488);
                if (iface == null)
                {
                    return Option.None<AndroidTMCSensorStream>();
                }

                // All three endpoints must be found: bulk out for commands, bulk in for replies,
                // and interrupt in for the status byte.
                UsbEndpoint outEndpoint = null;
                UsbEndpoint inEndpoint = null;
                UsbEndpoint interruptEndpoint = null;

                // If an interface lists more than one endpoint of a kind, the last one listed
                // wins.
                foreach (var ep in USBCommon.Endpoints(iface))
                {
                    if (ep.Type == UsbAddressing.XferInterrupt && ep.Direction == UsbAddressing.In)
                    {
                        interruptEndpoint = ep;
                    }
                    else if (ep.Type == UsbAddressing.XferBulk)
                    {
                        if (ep.Direction == UsbAddressing.Out)
                        {
                            outEndpoint = ep;
                        }
                        else
                        {
                            inEndpoint = ep;
                        }
                    }
                }

                if (outEndpoint == null || inEndpoint == null || interruptEndpoint == null)
                {
                    return Option.None<AndroidTMCSensorStream>();
                }

                // OpenDevice can return null, which is handled like any other failed check.
                var conn = manager.OpenDevice(device);
                if (conn == null)
                {
                    return Option.None<AndroidTMCSensorStream>();
                }

                // The true argument forces the claim, disconnecting a kernel driver if one holds
                // the interface.
                if (!conn.ClaimInterface(iface, true))
                {
                    return Option.None<AndroidTMCSensorStream>();
                }

                return Option.Some(new AndroidTMCSensorStream(device, conn, iface, outEndpoint, inEndpoint, interruptEndpoint));
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so callers only ever see a None result.
                logHandler.LogException(e);
                return Option.None<AndroidTMCSensorStream>();
            }
        }

        /// <summary>
        /// Raised by ConnectUSBDevice on the caller's thread, and only for successfully created
        /// streams.
        /// </summary>
        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        /// <summary>
        /// Raised from the broadcast receiver's OnReceive whenever a detached device passes its
        /// vendor and interface checks.
        /// </summary>
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

        /// <summary>
        /// Unregisters the detach receiver; streams already handed out keep their own connections
        /// and must be disposed separately.
        /// </summary>
        public void Dispose()
        {
            context.UnregisterReceiver(disconnectedReceiver);
        }

        /// <summary>
        /// Reports detach broadcasts back to the owning factory; it raises the event itself but
        /// does not close any stream.
        /// </summary>
        private class BroadcastReceiverDeviceDisconnected : BroadcastReceiver
        {
            private readonly TMCSensorStreamFactory parent;

            public BroadcastReceiverDeviceDisconnected(TMCSensorStreamFactory parent)
            {
                this.parent = parent;
            }

            /// <summary>
            /// The device is taken from the intent extra, and only devices with the TMC vendor id
            /// and a USBTMC interface raise the event.
            /// </summary>
            public override void OnReceive(Context context, Intent intent)
            {
                if (intent.Action == UsbManager.ActionUsbDeviceDetached)
                {
                    if (intent.GetParcelableExtra(UsbManager.ExtraDevice) is UsbDevice device
                        && device.VendorId == TMCVendorId
                        && USBDeviceIsTMC(device))
                    {
                        parent.DeviceDisconnected
                              ?.Invoke(parent, new USBDeviceDisconnectedEventArgs(device));
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same class and subclass test as CreateTMCSensorStream, so detach events match
        /// the devices that connect could accept.
        /// </summary>
        private static bool USBDeviceIsTMC(UsbDevice device)
        {
            return USBCommon.Interfaces(device).Any(iface => iface.InterfaceClass == UsbTmcClass && iface.InterfaceSubclass == UsbTmcSubClassUSB488);
        }

        /// <summary>
        /// Lets subscribers find which of their streams belongs to the detached device.
        /// </summary>
        private class USBDeviceDisconnectedEventArgs : DeviceDisconnectedEventArgs
        {
            private readonly UsbDevice device;

            public USBDeviceDisconnectedEventArgs(UsbDevice device)
            {
                this.device = device;
            }

            /// <summary>
            /// Matches by UsbDevice equality, the same comparison used by IsSameDevice on the
            /// stream.
            /// </summary>
            public override bool MatchesDisconnectedDevice(SensorStream stream)
            {
                if (!(stream is AndroidTMCSensorStream usbStream)) return false;

                // Checks that both are the same USB device.
                return usbStream.device.Equals(device);
            }
        }

        /// <summary>
        /// One open USBTMC session. Read, Write, ReadStatusByte and ClearDevice each throw
        /// DeviceFinishedException once Dispose has run.
        /// </summary>
        private class AndroidTMCSensorStream : SensorStream.SCPISensorStream
        {
            internal readonly UsbDevice device;
            private readonly UsbDeviceConnection connection;
            private readonly UsbInterface usbInterface;
            private readonly UsbEndpoint outEndpoint;
            private readonly UsbEndpoint inEndpoint;
            private readonly UsbEndpoint interruptEndpoint;

            /// <summary>
            /// Set by Dispose; the public operations check it before touching the connection.
            /// </summary>
            private bool isFinished;

            /// <summary>
            /// Milliseconds, applied to every bulk and control transfer this stream makes.
            /// </summary>
            private int timeout = 2000;

            public override int Timeout { get => timeout; set => timeout = value; }

            /// <summary>
            /// Tags start at different values. outCounter is shared by Write and Read, so each bulk
            /// message gets the next tag in turn.
            /// </summary>
            private byte outCounter = 0x01;
            private byte setupCounter = 0x02;

            public AndroidTMCSensorStream(UsbDevice device,
                                          UsbDeviceConnection connection,
                                          UsbInterface usbInterface,
                                          UsbEndpoint outEndpoint,
                                          UsbEndpoint inEndpoint,
                                          UsbEndpoint interruptEndpoint)
            {
                this.device = device;
                this.connection = connection;
                this.usbInterface = usbInterface;
                this.outEndpoint = outEndpoint;
                this.inEndpoint = inEndpoint;
                this.interruptEndpoint = interruptEndpoint;
            }

            /// <summary>
            /// Returns the current tag and advances it through 1..255, skipping 0: 0xFF wraps to 1.
            /// BuildResponseRequestPackage writes the tag and its bitwise complement into the
            /// header.
            /// </summary>
            private byte NextOutCounter()
            {
                var counter = outCounter;
                outCounter = outCounter == 0xFF ? (byte)1 : (byte)(outCounter + 1);
                return counter;
            }

            private byte NextSetupCounter()
            {
                var counter = setupCounter;
                // This tag is used as wValue for READ_STATUS_BYTE, so it stays within 2..127. The
                // sequence runs 2, 3, …, 127, 2, …
                setupCounter = setupCounter >= 0x7F ? (byte)2 : (byte)(setupCounter + 1);
                return counter;
            }

            /// <summary>
            /// A fresh buffer of one max packet size is allocated on each call, so a large reply is
            /// received one packet at a time.
            /// </summary>
            public override async Task<byte[]> Read()
            {
                if (isFinished) throw new DeviceFinishedException();

                var buff = new byte[inEndpoint.MaxPacketSize];

                return await ReadInternal(buff);
            }

            /// <summary>
            /// Sends a request-for-response header on the bulk out endpoint and then reads the
            /// reply. The reply's own 12-byte header gives the payload length, and the first
            /// packet's remaining bytes plus any later packets are copied into the result.
            /// </summary>
            private async Task<byte[]> ReadInternal(byte[] buff)
            {
                // Sent as the maximum response size, and also the upper bound accepted for the
                // length the device reports.
                const int maxResponseSize = 16 * 1024;
                byte[] reqBuffer = BuildResponseRequestPackage(maxResponseSize);
                var transferredOut = await connection.BulkTransferAsync(outEndpoint, reqBuffer, reqBuffer.Length, timeout);

                if (transferredOut < 0)
                {
                    throw new SensorIOException("Could not request input packet.");
                }

                var transferredIn = await connection.BulkTransferAsync(inEndpoint, buff, buff.Length, timeout);

                if (transferredIn < 0)
                {
                    throw new SensorIOException("Could not read data from device.");
                }

                // The reply must hold at least the 12-byte header before any fields can be parsed.
                if (transferredIn < 12)
                {
                    throw new SensorIOException("Input packet is too small.");
                }

                int transferSize;
                byte[] res;
                int currentTransfer;
                using (var reader = new BinaryReader(new MemoryStream(buff)))
                {
                    // The header fields are read past without checking that the tag matches the
                    // request.
                    reader.ReadByte(); // MsgID
                    reader.ReadByte(); // LastBTag
                    reader.ReadByte(); // ~bTag
                    reader.ReadByte(); // |> Reserved

                    // Little-endian payload length, in bytes 4-7 of the header.
                    transferSize = reader.ReadInt32();
                    if (transferSize < 0 || transferSize > maxResponseSize)
                    {
                        throw new SensorIOException("Invalid transfer size in input packet.");
                    }
                    res = new byte[transferSize];

                    reader.ReadByte(); // TransferAttributes
                    reader.ReadByte(); // |> Reserved
                    reader.ReadByte(); // |> Reserved
                    reader.ReadByte(); // |> Reserved

                    // The first packet carries payload after the 12 header bytes. For example,
                    // with a 64-byte packet and a 100-byte reply, this copies min(100, 52) = 52
                    // bytes.
                    currentTransfer = Math.Min(transferSize, transferredIn - 12);
                    reader.Read(res, 0, currentTransfer);
                }

                // Continuing that example, the next 48-byte packet copies min(48, 100 - 52) = 48
                // bytes, raising currentTransfer to 100 and ending the loop.
                while (currentTransfer < transferSize)
                {
                    transferredIn = await connection.BulkTransferAsync(inEndpoint, buff, buff.Length, timeout);

                    if (transferredIn < 0)
                    {
                        throw new SensorIOException("Could not read data from device.");
                    }

                    // A zero-length packet before the full payload has arrived counts as a short
                    // reply rather than looping forever.
                    if (transferredIn == 0)
                    {
                        throw new SensorIOException("Input packet is too small.");
                    }

                    Array.Copy(buff, 0, res, currentTransfer, Math.Min(transferredIn, transferSize - currentTransfer));
                    currentTransfer = currentTransfer + transferredIn;
                }

                return res;
            }

            /// <summary>
            /// Builds the 12-byte request-for-response header: message id 2, the tag and its
            /// complement, a reserved byte, the little-endian maximum size, and four zero bytes.
            /// </summary>
            private byte[] BuildResponseRequestPackage(uint maxResSize)
            {
                var buffer = new byte[12];
                var counter = NextOutCounter();
                using (var writer = new BinaryWriter(new MemoryStream(buffer)))
                {
                    writer.Write((byte)(2));
                    writer.Write(counter);
                    writer.Write((byte)(~counter));
                    writer.Write((byte)(0));
                    writer.Write(maxResSize);
                    writer.Write((byte)(0));
                    writer.Write((byte)(0));
                    writer.Write((byte)(0));
                    writer.Write((byte)(0));
                }

                return buffer;
            }

            /// <summary>
            /// Sends the whole message as one bulk transfer with a single header; a negative result
            /// or a short transfer both throw.
            /// </summary>
            public override async Task Write(byte[] data)
            {
                if (isFinished) throw new DeviceFinishedException();

                var breq = BuildOutDataPacket(data);

                var transferred = await connection.BulkTransferAsync(outEndpoint, breq, breq.Length, timeout);
                if (transferred < 0)
                {
                    throw new SensorIOException("Could not write data to device.");
                }

                if (transferred != breq.Length)
                {
                    throw new SensorIOException("Data not transfered.");
                }
            }

            /// <summary>
            /// Header layout matches BuildResponseRequestPackage, but with message id 1, the
            /// unpadded data length, and the end-of-message attribute bit set.
            /// </summary>
            private byte[] BuildOutDataPacket(byte[] data)
            {
                // Odd lengths get one trailing zero byte. For 5 data bytes the buffer is 12 + 5 +
                // 1 = 18 bytes, while the header still states 5.
                var padding = data.Length % 2;
                var buffer = new byte[12 + data.Length + padding];
                var counter = NextOutCounter();

                using (var writer = new BinaryWriter(new MemoryStream(buffer)))
                {
                    writer.Write((byte)(1));
                    writer.Write(counter);
                    writer.Write((byte)(~counter));
                    writer.Write((byte)(0));
                    writer.Write(data.Length);
                    writer.Write((byte)(1));
                    writer.Write((byte)(0));
                    writer.Write((byte)(0));
                    writer.Write((byte)(0));
                    writer.Write(data);
                }

                return buffer;
            }

            /// <summary>
            /// Sends the status-byte class request with the next setup tag as wValue and the
            /// interface id as wIndex. It then reads a 2-byte notification from the interrupt
            /// endpoint and returns its second byte.
            /// </summary>
            public override async Task<byte> ReadStatusByte()
            {
                if (isFinished) throw new DeviceFinishedException();

                // The control reply is only checked for a negative result; its contents are not
                // read.
                var buff = new byte[3];

                var response = await connection.ControlTransferAsync(
                    requestType: (UsbAddressing)BMRequestTMCCommands,
                    request: BRequestReadStatusByte,
                    value: NextSetupCounter(),
                    index: usbInterface.Id,
                    buffer: buff,
                    length: buff.Length,
                    timeout: timeout
                );

                if (response < 0)
                {
                    throw new SensorIOException("Could not send status byte request.");
                }

                buff = new byte[2];
                var transferred = await connection.BulkTransferAsync(interruptEndpoint, buff, buff.Length, timeout);

                if (transferred < 0)
                {
                    throw new SensorIOException("Could not read status byte.");
                }

                // Byte 0 of the interrupt notification is not compared with the tag that was sent.
                return buff[1];
            }

            /// <summary>
            /// Runs three control requests in order: initiate clear, one clear-status check, then
            /// clearing the halt on the bulk out endpoint. Only a negative transfer result throws;
            /// the status bytes returned by the device are not inspected.
            /// </summary>
            public override async Task ClearDevice()
            {
                if (isFinished) throw new DeviceFinishedException();

                var buff = new byte[1];
                var response = await connection.ControlTransferAsync(
                    requestType: (UsbAddressing)BMRequestTMCCommands,
                    request: BRequestInitiateClear,
                    value: 0,
                    index: usbInterface.Id,
                    buffer: buff,
                    length: buff.Length,
                    timeout: timeout
                );

                if (response < 0)
                {
                    throw new SensorIOException("Could not clear device.");
                }

                buff = new byte[2];

                response = await connection.ControlTransferAsync(
                    requestType: (UsbAddressing)BMRequestTMCCommands,
                    request: BRequestCheckClearStatus,
                    value: 0,
                    index: usbInterface.Id,
                    buffer: buff,
                    length: buff.Length,
                    timeout: timeout
                );
                if (response < 0)
                {
                    throw new SensorIOException("Could not clear device.");
                }

                // CLEAR_FEATURE carries no data stage, so an empty buffer with length 0 is sent.
                buff = Array.Empty<byte>();
                response = await connection.ControlTransferAsync(
                    requestType: (UsbAddressing)BMRequestClearFeature,
                    request: BRequestClearFeature,
                    value: StandardFeatureSELEndpointHalt,
                    index: outEndpoint.EndpointNumber,
                    buffer: buff,
                    length: buff.Length,
                    timeout: timeout
                );
                if (response < 0)
                {
                    throw new SensorIOException("Could not clear device.");
                }
            }

            /// <summary>
            /// Streams count as the same device only if both are TMC streams wrapping equal
            /// UsbDevice objects.
            /// </summary>
            public override bool IsSameDevice(SensorStream other)
            {
                return (other is AndroidTMCSensorStream androidOther) && androidOther.device.Equals(this.device);
            }

            /// <summary>
            /// Closing the connection releases the device; isFinished then makes every later
            /// operation on this stream throw.
            /// </summary>
            public override void Dispose()
            {
                connection.Close();
                isFinished = true;
            }
        }
    }
}
