// Compile-only stand-in of the Android platform (Java.* namespaces of the Android bindings).
// It holds only the types and members the Android app and libraries call, with trivial bodies,
// so that they compile on machines without the Android SDK. The app itself runs only on Android.
using System;
using System.Threading.Tasks;

namespace Java.Lang
{
    public interface ICharSequence
    {
    }

    public class Object : Android.Runtime.IJavaObject, IDisposable
    {
        public virtual bool Equals(Object obj) => ReferenceEquals(this, obj);
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => base.GetHashCode();
        public void Dispose() { }
    }

    public sealed class String : Object, ICharSequence
    {
        private readonly string value;
        public String(string value) { this.value = value; }
        public override string ToString() => this.value;
    }
}

namespace Java.Lang.Reflect
{
    internal static class NamespaceAnchor { }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { this.AbsolutePath = path; }
        public string AbsolutePath { get; }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        public UUID(long mostSigBits, long leastSigBits) { this.MostSignificantBits = mostSigBits; this.LeastSignificantBits = leastSigBits; }
        public long MostSignificantBits { get; }
        public long LeastSignificantBits { get; }
    }
}

namespace Java.Net
{
    public class InetAddress : Java.Lang.Object
    {
        private readonly byte[] address;
        private InetAddress(byte[] address) { this.address = address; }
        public static InetAddress GetByAddress(byte[] addr) => new InetAddress(addr);
        /// <summary>
        /// Decimal bytes joined by dots, like Android for IPv4 but not for IPv6, which Android
        /// writes as hexadecimal groups.
        /// </summary>
        public string HostAddress => string.Join(".", this.address);
    }

    public sealed class DatagramPacket : Java.Lang.Object
    {
        private readonly byte[] buf;
        public DatagramPacket(byte[] buf, int length) { this.buf = buf; this.Length = length; }
        public DatagramPacket(byte[] buf, int offset, int length, InetAddress address, int port) { this.buf = buf; this.Length = length; this.Address = address; }
        public InetAddress Address { get; }
        public int Length { get; }
        public byte[] GetData() => this.buf;
    }

    public class DatagramSocket : Java.Lang.Object
    {
        public bool Broadcast { get; set; }
        public int SoTimeout { get; set; }
        public Task SendAsync(DatagramPacket p) => Task.CompletedTask;
        /// <summary>
        /// Finishes at once here and leaves the packet's buffer untouched, whereas on Android it
        /// waits for a datagram, or up to SoTimeout.
        /// </summary>
        public Task ReceiveAsync(DatagramPacket p) => Task.CompletedTask;
        public void Close() { }
    }
}

namespace Java.Interop
{
    public static class JavaObjectExtensions
    {
        public static T JavaCast<T>(this Android.Runtime.IJavaObject instance) where T : class => (T)(object)instance;
    }
}
