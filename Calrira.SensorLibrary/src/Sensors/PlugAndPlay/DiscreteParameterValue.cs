/*
 * Describes one allowable choice of a discrete configuration: its name, its label, the text used
 * in a command and an optional decimal response error. It is immutable, and its hash is the name's
 * hash.
 */
using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay {
    public sealed class DiscreteParameterValue : IEquatable<DiscreteParameterValue> {
        public DiscreteParameterValue(
            String name,
            String label,
            String commandValue,
            Decimal? responseError
        ) {
            Name = name;
            Label = label;
            CommandValue = commandValue;
            ResponseError = responseError;
        }

        public String Name { get; }

        public String Label { get; }

        public String CommandValue { get; }

        public Decimal? ResponseError { get; }

        /// <summary>
        /// ResponseError uses the lifted decimal ==, so two nulls are equal and null against a
        /// value is unequal. Decimals compare numerically, which makes 1.0 and 1.00 equal.
        /// </summary>
        public Boolean Equals(DiscreteParameterValue other) {
            return other != null &&
                Name == other.Name &&
                Label == other.Label &&
                CommandValue == other.CommandValue &&
                ResponseError == other.ResponseError;
        }

        public override Boolean Equals(Object obj) {
            return Equals(obj as DiscreteParameterValue);
        }

        public override Int32 GetHashCode() {
            return Name.GetHashCode();
        }
    }
}
