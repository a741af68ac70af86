/*
 * Wraps a configuration key string in a value type separate from ChoiceID, so equality, both
 * operators and the hash all come from the string.
 */
using System;

namespace Calrira.SensorLibrary.Config
{
    public struct ConfigID : IEquatable<ConfigID>
    {
        readonly string id;

        public ConfigID(string id)
        {
            this.id = id;
        }

        public string ID => id;

        /// <summary>
        /// String == is ordinal and case-sensitive, so ConfigID("Rate") != ConfigID("rate"), while
        /// two null-backed ids are equal.
        /// </summary>
        public bool Equals(ConfigID other) => ID == other.ID;

        public override bool Equals(object obj)
        {
            if (obj is ConfigID c)
                return Equals(c);

            return false;
        }

        public override int GetHashCode() => ID.GetHashCode();

        public static bool operator ==(ConfigID a, ConfigID b) => a.Equals(b);
        public static bool operator !=(ConfigID a, ConfigID b) => !a.Equals(b);
    }
}
