/*
 * Wraps the device socket stream so every byte written is encrypted and every byte read is
 * decrypted by one shared BPMEAesEncryptor. Each direction advances its own feedback register one
 * byte at a time, so reads and writes can interleave. The byte order within a direction must match
 * the device's, because every byte changes the key bytes that follow. The wrapper owns both the
 * inner stream and the encryptor, and disposes them together.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Network.Sockets
{
    /// <summary>
    /// Encrypts what is written to, and decrypts what is read from, the device socket.
    /// </summary>
    class BPMEEncryptedDataStream : Stream
    {
        private readonly Stream stream;
        /// <summary>
        /// Sending and receiving state live here, so this object must not be shared with another
        /// stream.
        /// </summary>
        private readonly BPMEAesEncryptor aes;

        public BPMEEncryptedDataStream(Stream stream, BPMEAesEncryptor aes)
        {
            this.stream = stream;
            this.aes = aes;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        /// <summary>
        /// The inner stream is a socket, so it has no length or position.
        /// </summary>
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytes = this.stream.Read(buffer, offset, count);
            // Only the bytes actually read are decrypted. A read of 0 at end of stream leaves the
            // receive register unchanged, and a short read keeps it in step because the register
            // moves per byte.
            this.aes.Decrypt(buffer, offset, bytes);
            return bytes;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            int bytes = await this.stream.ReadAsync(buffer, offset, count, cancellationToken);
            this.aes.Decrypt(buffer, offset, bytes);
            return bytes;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Encrypt returns a new array of count bytes, so the caller's buffer is not altered
            // and the write starts at 0.
            this.stream.Write(this.aes.Encrypt(buffer, offset, count), 0, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Encryption runs before WriteAsync starts, so the send register advances when this is
            // called. Writes must therefore reach the socket in the order they were called.
            return this.stream.WriteAsync(this.aes.Encrypt(buffer, offset, count), 0, count, cancellationToken);
        }

        public override void Flush()
        {
            this.stream.Flush();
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
                // The stream owns both objects, so the socket and the AES instance are released
                // here.
                this.stream.Dispose();
                this.aes.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
