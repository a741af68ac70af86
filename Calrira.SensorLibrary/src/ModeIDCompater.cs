/*
 * Equality comparer for ModeID that delegates to its == operator and GetHashCode, exposed as one
 * shared instance for dictionaries and sets.
 */
using System.Collections.Generic;
namespace Calrira.SensorLibrary
{
    public class ModeIDCompater : IEqualityComparer<ModeID>
    {
        public static ModeIDCompater Instance { get; } = new ModeIDCompater();
        public bool Equals(ModeID x, ModeID y)
        {
            return x == y;
        }

        public int GetHashCode(ModeID obj)
        {
            return obj.GetHashCode();
        }
    }
}
