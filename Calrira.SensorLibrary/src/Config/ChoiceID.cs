/*
 * Wraps a string key in its own value type, so equality, both operators and the hash all come from
 * that string.
 */
using System;

namespace Calrira.SensorLibrary.Config
{
    public struct ChoiceID : IEquatable<ChoiceID>
    {
        readonly string id;

        public ChoiceID(string id)
        {
            this.id = id;
        }

        public string ID => id;

        /// <summary>
        /// String == is ordinal and case-sensitive, so ChoiceID("A") != ChoiceID("a"), while two
        /// ids built from null are equal.
        /// </summary>
        public bool Equals(ChoiceID other) => ID == other.ID;

        public override bool Equals(object obj)
        {
            if (obj is ChoiceID c)
                return Equals(c);

            return false;
        }

        public override int GetHashCode() => ID.GetHashCode();

        public static bool operator ==(ChoiceID a, ChoiceID b) => a.Equals(b);
        public static bool operator !=(ChoiceID a, ChoiceID b) => !a.Equals(b);
    }
}
