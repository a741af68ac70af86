/*
 * Strongly typed wrapper for a reading identifier string; instances with identical text work as
 * the same dictionary key because Equals and GetHashCode both use the string.
 */
namespace Calrira.SensorLibrary
{
    public struct ReadingID
        : System.IEquatable<ReadingID>
    {
        public ReadingID(string id)
        {
            this.id = id;
        }

        private readonly string id;
        public string ID => id;


        public bool Equals(ReadingID other)
        {
            return this.ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ReadingID readingID)) return false;
            return Equals(readingID);
        }

        public override int GetHashCode()
        {
            // Equal IDs share a string value and therefore a hash code, which keeps dictionary
            // lookups consistent with Equals.
            return ID.GetHashCode();
        }

        public static bool operator ==(ReadingID a, ReadingID b) =>
            a.Equals(b);

        public static bool operator !=(ReadingID a, ReadingID b) =>
            !a.Equals(b);
    }
}
