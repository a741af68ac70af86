// Stand-in for RJCP.SerialPortStream (the package is not available here). It has only the members
// the desktop serial sensor scan uses, and hands every call on to System.IO.Ports.SerialPort.
using System;
using System.IO;

namespace RJCP.IO.Ports
{
    public enum Parity
    {
        None = System.IO.Ports.Parity.None
    }

    public enum StopBits
    {
        One = System.IO.Ports.StopBits.One
    }

    /// <summary>
    /// A serial port as a Stream. Reads and writes block up to ReadTimeout / WriteTimeout and then
    /// throw TimeoutException; the async methods run them off the calling thread.
    /// </summary>
    public class SerialPortStream : Stream
    {
        private readonly System.IO.Ports.SerialPort port;

        public SerialPortStream(string port, int baud, int data, Parity parity, StopBits stopbits)
        {
            this.port = new System.IO.Ports.SerialPort(port, baud, (System.IO.Ports.Parity)parity, data, (System.IO.Ports.StopBits)stopbits);
        }

        public static string[] GetPortNames()
        {
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        public string PortName => this.port.PortName;

        public void Open()
        {
            this.port.Open();
        }

        public override int ReadTimeout
        {
            get => this.port.ReadTimeout;
            set => this.port.ReadTimeout = value;
        }

        public override int WriteTimeout
        {
            get => this.port.WriteTimeout;
            set => this.port.WriteTimeout = value;
        }

        public override bool CanRead => this.port.IsOpen;

        public override bool CanWrite => this.port.IsOpen;

        public override bool CanSeek => false;

        public override bool CanTimeout => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return this.port.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.port.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            this.port.BaseStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.port.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
