/*
 * Immutable timestamp format made of a decimal resolution and a flag for relative times, compared
 * by value.
 */
using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    public sealed class Timestamp : IEquatable<Timestamp>
    {
        public Timestamp(decimal resolution, bool isRelative)
        {
            this.Resolution = resolution;
            this.IsRelative = isRelative;
        }

        public bool IsRelative { get; }

        public decimal Resolution { get; }

        /// <summary>
        /// Decimal equality ignores trailing zeros, so resolutions 0.5m and 0.50m give equal
        /// timestamps, and their hashes match too.
        /// </summary>
        public bool Equals(Timestamp other)
            => other != null &&
               this.IsRelative == other.IsRelative &&
               this.Resolution == other.Resolution;

        public override bool Equals(object obj)
            => this.Equals(obj as Timestamp);

        public override int GetHashCode()
            => this.IsRelative.GetHashCode() + this.Resolution.GetHashCode();
    }
}
