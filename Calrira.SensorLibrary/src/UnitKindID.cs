/*
 * Holds a unit-kind identifier string in a value type compared by string value, with the same
 * structure as UnitID. Because it is a separate type, a kind ID never equals a unit ID.
 */
using System;

namespace Calrira.SensorLibrary
{
    public struct UnitKindID : IEquatable<UnitKindID>
    {
        /// <summary>
        /// Null for default(UnitKindID); equality and hashing still work because the string
        /// comparison and the null check accept null.
        /// </summary>
        readonly string id;

        public UnitKindID(string id)
        {
            this.id = id;
        }

        public string ID
        {
            get
            {
                return id;
            }
        }

        public bool Equals(UnitKindID other)
        {
            return ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            // Anything other than a boxed UnitKindID gives null, so Equals returns false instead
            // of throwing.
            var other = obj as UnitKindID?;
            if (other == null)
            {
                return false;
            }
            return Equals(other.Value);
        }

        public override int GetHashCode()
        {
            // Keeps hash codes consistent with Equals: equal strings, or two nulls, give equal
            // hashes.
            return ID == null ? 0 : ID.GetHashCode();
        }

        public static bool operator ==(UnitKindID a, UnitKindID b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(UnitKindID a, UnitKindID b)
        {
            return !a.Equals(b);
        }
    }
}
