using System;
using System.Security.Cryptography;

namespace Calrira.SensorLibrary.Network.Sockets
{
    /// <summary>
    /// AES-128 in 8-bit cipher feedback mode, with the session id as the initial vector. Each
    /// direction keeps its own feedback register, so single command bytes can be sent and received.
    /// </summary>
    class BPMEAesEncryptor : IDisposable
    {
        private readonly Aes aes;
        private readonly byte[] sendRegister;
        private readonly byte[] receiveRegister;

        public BPMEAesEncryptor(byte[] key, byte[] sessionId)
        {
            this.aes = Aes.Create();
            this.aes.Key = key;
            this.sendRegister = (byte[])sessionId.Clone();
            this.receiveRegister = (byte[])sessionId.Clone();
        }

        public byte[] Encrypt(byte[] data, int offset, int count)
        {
            var output = new byte[count];
            for (int i = 0; i < count; i++)
            {
                output[i] = (byte)(data[offset + i] ^ NextKeyByte(this.sendRegister));
                Shift(this.sendRegister, output[i]);
            }
            return output;
        }

        public void Decrypt(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                byte cipherByte = buffer[i];
                buffer[i] ^= NextKeyByte(this.receiveRegister);
                Shift(this.receiveRegister, cipherByte);
            }
        }

        private byte NextKeyByte(byte[] register)
        {
            return this.aes.EncryptEcb(register, PaddingMode.None)[0];
        }

        /// <summary>
        /// The register drops its first byte and takes the cipher byte at its end.
        /// </summary>
        private static void Shift(byte[] register, byte cipherByte)
        {
            Array.Copy(register, 1, register, 0, register.Length - 1);
            register[register.Length - 1] = cipherByte;
        }

        public void Dispose()
        {
            this.aes.Dispose();
        }
    }
}
