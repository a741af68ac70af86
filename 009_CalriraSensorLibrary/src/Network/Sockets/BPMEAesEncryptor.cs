using System;
using System.Security.Cryptography;

namespace Calrira.SensorLibrary.Network.Sockets
{
    /// <summary>
    /// AES-128 in 8-bit cipher feedback mode, with the session id as the initial vector. Each
    /// direction keeps its own cipher state, so single command bytes can be sent and received.
    /// </summary>
    class BPMEAesEncryptor : IDisposable
    {
        private readonly Aes aes;
        private readonly ICryptoTransform encryptor;
        private readonly ICryptoTransform decryptor;

        public BPMEAesEncryptor(byte[] key, byte[] sessionId)
        {
            this.aes = Aes.Create();
            this.aes.Mode = CipherMode.CFB;
            this.aes.FeedbackSize = 8;
            this.aes.Padding = PaddingMode.None;
            this.encryptor = this.aes.CreateEncryptor(key, sessionId);
            this.decryptor = this.aes.CreateDecryptor(key, sessionId);
        }

        public byte[] Encrypt(byte[] data, int offset, int count)
        {
            var output = new byte[count];
            this.encryptor.TransformBlock(data, offset, count, output, 0);
            return output;
        }

        public void Decrypt(byte[] buffer, int offset, int count)
        {
            var output = new byte[count];
            this.decryptor.TransformBlock(buffer, offset, count, output, 0);
            Array.Copy(output, 0, buffer, offset, count);
        }

        public void Dispose()
        {
            this.encryptor.Dispose();
            this.decryptor.Dispose();
            this.aes.Dispose();
        }
    }
}
