/*
 * Holds small LINQ-style helpers used across the libraries. They wrap arrays as read-only lists,
 * search by predicate or equality, and fill fixed-size arrays from sequences. They also compute a
 * maximum and minimum in one pass, remove dictionary entries by predicate, and read weak
 * references.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Calrira.Utilities
{
    public static class ListExtensions
    {
        public static ReadOnlyCollection<T> AsReadOnly<T>(this T[] array) => Array.AsReadOnly(array);

        /// <summary>
        /// The source is copied to an array first, so later changes to it are not seen through the
        /// result.
        /// </summary>
        public static IReadOnlyList<T> ToReadOnlyList<T>(this IEnumerable<T> source) => source.ToArray().AsReadOnly();

        public static int IndexOf<T>(this IReadOnlyList<T> list, T item) => IndexOf(list, item, EqualityComparer<T>.Default);

        public static int IndexOf<T>(this IReadOnlyList<T> list, T item, IEqualityComparer<T> comparer) =>
            IndexWhere(list, element => comparer.Equals(element, item));

        /// <summary>Index of the first element that matches, or -1.</summary>
        public static int IndexWhere<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            // Makes one pass and stops at the first match. Element 0 matching gives 0, and no
            // match gives -1.
            int index = 0;
            foreach (T element in source)
            {
                if (predicate(element))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>Copies the source into dest; places the source does not reach get the fill value.</summary>
        public static void FillArray<T>(this IEnumerable<T> source, T[] dest, T fill) => FillArray(source, dest, index => fill);

        public static void FillArray<T>(this IEnumerable<T> source, T[] dest, Func<int, T> fillForIndex)
        {
            int index = 0;
            // Take stops at dest.Length, so a longer source never overflows dest. With 3 elements
            // and a dest of 5, slots 3 and 4 are filled.
            foreach (T element in source.Take(dest.Length))
            {
                dest[index++] = element;
            }
            for (; index < dest.Length; index++)
            {
                // The callback gets the slot's index, so fill values can depend on position.
                dest[index] = fillForIndex(index);
            }
        }

        /// <summary>
        /// Wraps one item as a one-element sequence for APIs that take an IEnumerable.
        /// </summary>
        public static IEnumerable<T> Yield<T>(this T item)
        {
            yield return item;
        }

        /// <summary>Item1 is the maximum, Item2 the minimum.</summary>
        public static Tuple<double, double> MaxMin(this IEnumerable<double> source)
        {
            // The infinite seeds lose to any real value. For {2, -1, 5}, the result is (5, -1).
            double max = double.NegativeInfinity, min = double.PositiveInfinity;
            bool any = false;
            foreach (double value in source)
            {
                any = true;
                // Math.Max and Math.Min return NaN if any value is NaN, so a NaN in the source
                // makes both results NaN.
                max = Math.Max(max, value);
                min = Math.Min(min, value);
            }
            // An empty source gives (NaN, NaN) rather than the infinite seeds.
            return any ? Tuple.Create(max, min) : Tuple.Create(double.NaN, double.NaN);
        }

        public static void RemoveMatching<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Func<KeyValuePair<TKey, TValue>, bool> predicate)
        {
            // ToList collects the matches first, so the dictionary is not changed while Where is
            // still enumerating it.
            foreach (var pair in dictionary.Where(predicate).ToList())
            {
                dictionary.Remove(pair.Key);
            }
        }

        /// <summary>
        /// Returns null both for a null reference and for a target that has been collected.
        /// </summary>
        public static T GetTargetOrDefault<T>(this WeakReference<T> reference) where T : class =>
            reference != null && reference.TryGetTarget(out T target) ? target : null;
    }
}
