/*
 * Wraps a device-function identifier string in its own value type, so it cannot be mixed up with
 * the other ID kinds; equality and hashing defer to the wrapped string.
 */
namespace Calrira.SensorLibrary
{
    public struct DeviceFunctionID
        : System.IEquatable<DeviceFunctionID>
    {
        public DeviceFunctionID(string id)
        {
            this.id = id;
        }

        private readonly string id;
        public string ID => id;


        public bool Equals(DeviceFunctionID other)
        {
            // This is an ordinal, case-sensitive string comparison, and two default instances,
            // both holding null, compare equal.
            return this.ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is DeviceFunctionID deviceFunctionId)) return false;
            return Equals(deviceFunctionId);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public static bool operator ==(DeviceFunctionID a, DeviceFunctionID b) =>
            a.Equals(b);

        public static bool operator !=(DeviceFunctionID a, DeviceFunctionID b) =>
            !a.Equals(b);
    }
}
