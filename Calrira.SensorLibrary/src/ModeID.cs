/*
 * Gives sensor mode identifiers a distinct value type around a string, with equality, hashing and
 * the == and != operators all routed through the typed Equals.
 */
namespace Calrira.SensorLibrary
{
    public struct ModeID
        : System.IEquatable<ModeID>
    {
        public ModeID(string id)
        {
            this.id = id;
        }

        private readonly string id;
        public string ID => id;


        public bool Equals(ModeID other)
        {
            return this.ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            // Null or any other boxed type, including another ID struct holding the same text,
            // yields false.
            if (!(obj is ModeID modeId)) return false;
            return Equals(modeId);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public static bool operator ==(ModeID a, ModeID b) =>
            a.Equals(b);

        public static bool operator !=(ModeID a, ModeID b) =>
            !a.Equals(b);
    }
}
