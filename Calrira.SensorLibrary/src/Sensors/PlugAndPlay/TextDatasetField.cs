/*
 * Immutable description of one field in a text dataset, holding its name, type, element count and
 * two indexes, and compared by value across all five properties.
 */
using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    public sealed class TextDatasetField : IEquatable<TextDatasetField>
    {
        public TextDatasetField(string name, string type, int elementCount, int valueIndex, int statusIndex)
        {
            this.Name = name;
            this.Type = type;
            this.ElementCount = elementCount;
            this.ValueIndex = valueIndex;
            this.StatusIndex = statusIndex;
        }

        public string Name { get; }

        public string Type { get; }

        public int ElementCount { get; }

        public int ValueIndex { get; }

        public int StatusIndex { get; }

        /// <summary>
        /// A null argument yields false; otherwise all five properties must match, with Name and
        /// Type compared as ordinal strings.
        /// </summary>
        public bool Equals(TextDatasetField other)
            => other != null &&
               this.Name == other.Name &&
               this.Type == other.Type &&
               this.ElementCount == other.ElementCount &&
               this.ValueIndex == other.ValueIndex &&
               this.StatusIndex == other.StatusIndex;

        public override bool Equals(object obj)
            => this.Equals(obj as TextDatasetField);

        /// <summary>
        /// Hashes only Name, which stays consistent with Equals because equal fields always share a
        /// Name; Name must not be null here.
        /// </summary>
        public override int GetHashCode()
            => this.Name.GetHashCode();
    }
}
