/*
 * Holds an option as a ChoiceID plus a name. Equality, hashing and both operators look only at the
 * ID, and the nested comparer applies the same rule in collections.
 */
using System;
using System.Collections.Generic;

namespace Calrira.SensorLibrary.Config
{
    public struct Choice : IEquatable<Choice>
    {
        public Choice(ChoiceID id, string name)
        {
            ID = id;
            Name = name;
        }

        public ChoiceID ID { get; }

        public string Name { get; }

        /// <summary>
        /// Name is ignored, so Choice(new ChoiceID("a"), "x") equals Choice(new ChoiceID("a"), "y")
        /// and both hash alike.
        /// </summary>
        public bool Equals(Choice other) => ID == other.ID;

        public override bool Equals(object obj)
        {
            if (obj is Choice c)
                return Equals(c);

            return false;
        }

        public override int GetHashCode() => ID.GetHashCode();

        public static bool operator ==(Choice a, Choice b) => a.Equals(b);
        public static bool operator !=(Choice a, Choice b) => !a.Equals(b);

        public class ChoiceComparer : IEqualityComparer<Choice>
        {
            public static ChoiceComparer Instance { get; } = new ChoiceComparer();

            public bool Equals(Choice x, Choice y) => x == y;

            public int GetHashCode(Choice obj) => obj.GetHashCode();
        }

    }
}
