/*
 * Holds an optional value as a sealed class Option<T>. An absent value is either the shared
 * NoneValue instance or a null reference, and the equality operator treats both forms alike so
 * callers can compare against null. The static Option class builds the instances.
 */
using System;
using System.Collections.Generic;

namespace Calrira.Utilities
{
    /// <summary>
    /// An optional value. A null reference of this type counts as None, so "opt != null" tells whether a value is present.
    /// </summary>
    public sealed class Option<T> : IEquatable<Option<T>>
    {
        /// <summary>
        /// Single None instance per T; Where, Select, SelectMany and None&lt;T&gt;() all hand back
        /// this reference when there is no value.
        /// </summary>
        internal static readonly Option<T> NoneValue = new Option<T>(false, default(T));

        private readonly T value;

        internal Option(bool hasValue, T value)
        {
            HasValue = hasValue;
            this.value = value;
        }

        public bool HasValue { get; }

        /// <summary>
        /// Reading Value on None throws; GetOrElse and ValueOrDefault are the non-throwing reads.
        /// </summary>
        public T Value => HasValue ? value : throw new InvalidOperationException("The option has no value.");

        public T GetOrElse(T other) => HasValue ? value : other;

        public T ValueOrDefault() => HasValue ? value : default(T);

        public Option<T> Where(Func<T, bool> predicate) => HasValue && predicate(value) ? this : NoneValue;

        public Option<TResult> Select<TResult>(Func<T, TResult> selector) =>
            HasValue ? Option.Some(selector(value)) : Option.None<TResult>();

        /// <summary>
        /// A selector that returns null is mapped to the shared None, so the result is never a null
        /// reference.
        /// </summary>
        public Option<TResult> SelectMany<TResult>(Func<T, Option<TResult>> selector) =>
            HasValue ? selector(value) ?? Option.None<TResult>() : Option.None<TResult>();

        public bool Equals(Option<T> other) => this == other;

        /// <summary>
        /// A null argument equals this instance only when this has no value, matching the rule that
        /// null counts as None.
        /// </summary>
        public override bool Equals(object obj) => obj is Option<T> other ? this == other : obj == null && !HasValue;

        /// <summary>
        /// Every None hashes to 0, which agrees with == treating all None forms as equal.
        /// </summary>
        public override int GetHashCode() => HasValue ? EqualityComparer<T>.Default.GetHashCode(value) : 0;

        public override string ToString() => HasValue ? $"Some({value})" : "None";

        public static bool operator ==(Option<T> a, Option<T> b)
        {
            bool aHas = !ReferenceEquals(a, null) && a.HasValue;
            bool bHas = !ReferenceEquals(b, null) && b.HasValue;
            // Example: a null a and NoneValue b both give false flags, so the result is true
            // without reading value; Some(2) against Some(2) compares the payloads with the
            // default comparer.
            return aHas == bHas && (!aHas || EqualityComparer<T>.Default.Equals(a.value, b.value));
        }

        public static bool operator !=(Option<T> a, Option<T> b) => !(a == b);
    }

    public static class Option
    {
        public static Option<T> Some<T>(T value) => new Option<T>(true, value);

        public static Option<T> None<T>() => Option<T>.NoneValue;

        /// <summary>Some for a non-null value, None for null.</summary>
        public static Option<T> Create<T>(T value) => value == null ? None<T>() : Some(value);
    }
}
