/*
 * Pairs an item with a unit kind so the two can act together as a key in hash-based collections,
 * comparing the item with its own Equals.
 */
using Calrira.SensorLibrary;
using System;
using System.Collections.Generic;

namespace BrilaNo.UIModel
{
    public struct UnitKindPair<T> : IEquatable<UnitKindPair<T>>
        where T : IEquatable<T>
    {
        public UnitKindPair(T item, UnitKind unitKind)
        {
            this.Item = item;
            this.UnitKind = unitKind;
        }

        public T Item { get; }
        public UnitKind UnitKind { get; }

        public bool Equals(UnitKindPair<T> other) =>
            this.Item.Equals(other.Item) && this.UnitKind == other.UnitKind;
        /// <summary>
        /// Mixing in the unit kind's hash with a factor of 13 makes the same item under two unit
        /// kinds hash differently.
        /// </summary>
        public override int GetHashCode() => this.Item.GetHashCode() + 13 * this.UnitKind.GetHashCode();
    }

    public class UnitKindPairComparer<T> : IEqualityComparer<UnitKindPair<T>>
        where T : IEquatable<T>
    {
        /// <summary>
        /// One shared instance is enough, as the comparer keeps no state.
        /// </summary>
        public static UnitKindPairComparer<T> Instance { get; } = new UnitKindPairComparer<T>();

        public bool Equals(UnitKindPair<T> x, UnitKindPair<T> y) => x.Equals(y);
        public int GetHashCode(UnitKindPair<T> obj) => obj.GetHashCode();
    }
}
