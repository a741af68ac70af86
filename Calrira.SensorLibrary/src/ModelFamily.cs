/*
 * Model family identified only by Name: equality, the operators and hashing all compare the stored
 * name, which has a leading "pnp:" prefix removed at construction.
 */
using System;
namespace Calrira.SensorLibrary
{
    public sealed class ModelFamily : IEquatable<ModelFamily>
    {
        public ModelFamily(string name)
        {
            // The check is case-sensitive and only at the start, e.g. "pnp:abc" becomes "abc"
            // while "PNP:abc" is kept whole; name must not be null.
            if (name.StartsWith("pnp:"))
            {
                name = name.Substring(4);
            }

            Name = name;
        }
        public string Name { get; }

        public override bool Equals(object obj)
        {
            if (!(obj is ModelFamily model))
                return false;

            return Equals(model);
        }
        public bool Equals(ModelFamily other)
        {
            return !(other is null) && this.Name == other.Name;
        }
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
        public static bool operator ==(ModelFamily a, ModelFamily b)
        {
            // Two nulls are equal; a null and a non-null are not.
            return a is null ? b is null : a.Equals(b);
        }
        public static bool operator !=(ModelFamily a, ModelFamily b)
        {
            return a is null ? !(b is null) : !a.Equals(b);
        }
    }
}
