/*
 * Defines the transport abstractions that sensors talk through: a closed family of stream kinds
 * for HID, identification-based raw byte I/O, SCPI, HTTP and Bluetooth GATT. Each kind adds its
 * own read and write calls on top of a shared timeout and disposal contract. SCPI streams build
 * text commands, queries and length-prefixed block reads on raw Read and Write. GATT streams
 * expose services, characteristics and descriptors, plus helpers for decoding their byte values.
 */
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary {

    public class SensorRemoveEventArgs : EventArgs {
        public Sensor Sensor { get; }

        public SensorRemoveEventArgs(Sensor sensor) {
            Sensor = sensor;
        }
    }

    public abstract class SensorStream : IDisposable {
        public abstract int Timeout { get; set; }

        public abstract void Dispose();
        public abstract bool IsSameDevice(SensorStream other);

        /// <summary>
        /// The constructor is private, so only the stream kinds nested in this class can derive
        /// from it, and every stream is one of them.
        /// </summary>
        private SensorStream() {
        }

        public abstract class HIDSensorStream : SensorStream {
            public abstract ushort VendorID { get; }
            public abstract ushort ProductID { get; }
            public abstract Utilities.Option<string> SerialNumber { get; }

            public abstract Task<byte[]> Read();
            public abstract Task Write(byte[] data, byte padding);
        }

        public abstract class IdentificationSensorStream : SensorStream {
            public abstract byte[] Identification { get; }
            public abstract string ConnectionDescription { get; }

            public abstract Task<byte[]> Read(int bytesToRead);
            public abstract Task Write(byte[] data);
        }

        public abstract class SCPISensorStream : SensorStream {
            public abstract Task<byte[]> Read();
            public abstract Task Write(byte[] data);

            public abstract Task<byte> ReadStatusByte();
            public abstract Task ClearDevice();

            public async Task SendCommand(string cmd) {
                // The newline terminator is appended only when missing, so callers may pass
                // commands with or without it.
                if (!cmd.EndsWith("\n")) {
                    cmd += "\n";
                }

                await Write(Encoding.UTF8.GetBytes(cmd));
            }

            public async Task<string> ReadString() {
                var bytes = await Read();
                return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }

            public async Task<string> Query(string cmd) {
                // The reply is taken from the next Read after the write.
                await SendCommand(cmd);
                return await ReadString();
            }

            public async Task<byte[]> ReadBlockData() {
                //read
                byte[] bytes = await Read();

                // extract length of string into int
                int digit = Math.Max(bytes[1] - '0', 0); // read in byte is ASCII encoded, convert to number
                // The header is a marker byte, then one digit giving how many length digits
                // follow, then the length itself. For "#15hello", digit is 1 and the length text
                // is "5", so the result skips 3 bytes and takes 5, giving "hello".
                int lengthOfMessage = int.Parse(Encoding.UTF8.GetString(bytes, 2, digit), System.Globalization.CultureInfo.InvariantCulture); // str to int

                //sometimes, we recieve more bytes than advertised, sometimes we recieve less

                // create new array that has header removed from respons and also removes excess bytes that we didn't request
                return bytes.Skip(2 + digit).Take(lengthOfMessage).ToArray();
            }

            public async Task<byte[]> QueryBlockData(string cmd) {
                await SendCommand(cmd);
                return await ReadBlockData();
            }

            // reads in a block that is a string.
            // in contrast to reading a block which is binary
            public async Task<string> ReadBlockString() {
                // it is stored as \[DIGIT][COUNT][DATA] 
                byte[] bytes = await Read();

                // data is the last `count` bytes
                int digit = Math.Max(bytes[1] - '0', 0); // read in byte is ASCII encoded, convert to number
                // Unlike ReadBlockData, this skips the length field without using it and returns
                // everything after the header. For "#15hello" that is "hello", and any trailing
                // bytes would be kept.
                return Encoding.UTF8.GetString(bytes, 2 + digit, bytes.Length - 2 - digit);
            }

            public async Task<string> QueryBlockString(string cmd) {
                await SendCommand(cmd);
                return await ReadBlockString();
            }
        }

        public abstract class HTTPSensorStream : SensorStream {
            public enum HTTPProtocol {
                CPM,
                CalriraNetworkDevice,
            }

            /// <summary>
            /// Tells which of the two HTTP dialects the device speaks.
            /// </summary>
            public abstract HTTPProtocol Protocol { get; }
            public abstract Uri BaseUrl { get; }

            public abstract Task<string> GET(string path);
            public abstract Task<string> POST(string path, string body);
        }

        public abstract class GATTSensorStream : SensorStream {
            public interface IGATTDescriptor {
                Guid UUID { get; }

                Task<byte[]> ReadValue();
            }
            public interface IGATTCharacteristic {
                Guid UUID { get; }
                IReadOnlyList<IGATTDescriptor> Descriptors { get; }

                Task<byte[]> ReadValue();

                Task WriteValue(byte[] value);
            }
            public interface IGATTService {
                Guid UUID { get; }
                IReadOnlyList<IGATTCharacteristic> Characteristics { get; }
            }

            public abstract IReadOnlyList<IGATTService> GATTServices { get; }

            public static float ParseFloatValue(byte[] data, int startIndex = 0) {
                // Fewer than four bytes from startIndex yields NaN rather than an exception.
                if (data.Length < startIndex + 4) {
                    return float.NaN;
                }

                // Assembles the four bytes little-endian: 00 00 80 3F becomes 0x3F800000, which
                // UIntToFloat reads as 1.0.
                return UIntToFloat((uint)(data[startIndex] | (data[startIndex + 1] << 8) | (data[startIndex + 2] << 16) | (data[startIndex + 3] << 24)));
            }

            public static float UIntToFloat(uint value) {
                unsafe {
                    // Reinterprets the 32 bits as an IEEE 754 single-precision float without
                    // numeric conversion; this needs the project to allow unsafe code.
                    return *(float*)&value;
                }
            }

            public static string ParseStringValue(byte[] data) {
                // Decodes the whole array as UTF-8, with no length limit or terminator handling.
                return Encoding.UTF8.GetString(data);
            }
        }
    }
}
