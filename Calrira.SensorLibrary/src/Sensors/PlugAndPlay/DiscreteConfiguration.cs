/*
 * Models a configuration parameter that takes one of a fixed set of values. Alongside the base
 * members, it stores the name of the selected value and the ordered list of allowable values.
 * Visitors reach it through their discrete-configuration case. The selected name is kept as plain
 * text, and the constructor does not look it up in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay {
    public sealed class DiscreteConfiguration : ConfigurationParameter, IEquatable<DiscreteConfiguration> {
        public DiscreteConfiguration(
            String name,
            String label,
            Int32 executionTime,
            String query,
            String command,
            String selectedParameterName,
            IReadOnlyList<DiscreteParameterValue> allowableParameters
        ) : base(name, label, executionTime, query, command) {
            SelectedParameterName = selectedParameterName;
            AllowableParameters = allowableParameters;
        }

        public String SelectedParameterName { get; }

        public IReadOnlyList<DiscreteParameterValue> AllowableParameters { get; }

        public override TResult Visit<TResult>(IConfigurationParameterVisitor<TResult> visitor) {
            return visitor.VisitDiscreteConfiguration(this);
        }

        /// <summary>
        /// Equality requires the same base members, the same selected name, and the allowable
        /// values in identical order, each compared by DiscreteParameterValue equality.
        /// </summary>
        public Boolean Equals(DiscreteConfiguration other) {
            return other != null &&
                Name == other.Name &&
                Label == other.Label &&
                ExecutionTime == other.ExecutionTime &&
                Query == other.Query &&
                Command == other.Command &&
                SelectedParameterName == other.SelectedParameterName &&
                AllowableParameters.SequenceEqual(other.AllowableParameters);
        }

        public override Boolean Equals(Object obj) {
            return Equals(obj as DiscreteConfiguration);
        }

        public override Int32 GetHashCode() {
            return Name.GetHashCode();
        }
    }
}
