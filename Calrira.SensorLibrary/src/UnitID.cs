/*
 * Wraps a string identifier in a value type whose equality, hash code and == / != operators all
 * compare that string by value. Two instances built from equal strings are interchangeable as
 * dictionary keys.
 */
using System;

namespace Calrira.SensorLibrary
{
    public struct UnitID : IEquatable<UnitID>
    {
        /// <summary>
        /// Null for default(UnitID) or when built from null; every member below handles that case.
        /// </summary>
        readonly string id;

        public UnitID(string id)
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

        public bool Equals(UnitID other)
        {
            return ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            // A boxed value of any other type, including a UnitKindID holding the same string,
            // yields null here and so compares unequal.
            var other = obj as UnitID?;
            if (other == null)
            {
                return false;
            }
            return Equals(other.Value);
        }

        public override int GetHashCode()
        {
            // A null ID hashes to 0, which agrees with Equals treating two null IDs as equal.
            return ID == null ? 0 : ID.GetHashCode();
        }

        public static bool operator ==(UnitID a, UnitID b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(UnitID a, UnitID b)
        {
            return !a.Equals(b);
        }
    }
}
