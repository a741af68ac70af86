/*
 * Models a configuration parameter whose value is an on/off flag, adding Enabled to the name,
 * label, execution time, query and command held by the base class. Visitors reach it through their
 * Boolean-configuration case.
 */
using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay {
    public sealed class BooleanConfiguration : ConfigurationParameter, IEquatable<BooleanConfiguration> {
        public BooleanConfiguration(
            String name,
            String label,
            Int32 executionTime,
            String query,
            String command,
            Boolean enabled) : base(name, label, executionTime, query, command) {
            Enabled = enabled;
        }

        public Boolean Enabled { get; }

        public override TResult Visit<TResult>(IConfigurationParameterVisitor<TResult> visitor) {
            return visitor.VisitBooleanConfiguration(this);
        }

        /// <summary>
        /// Equality checks the five base members and the flag. A parameter of another subclass with
        /// identical base members is still unequal, because Equals(Object) casts with as and gets
        /// null.
        /// </summary>
        public Boolean Equals(BooleanConfiguration other) {
            return other != null &&
                Name == other.Name &&
                Label == other.Label &&
                ExecutionTime == other.ExecutionTime &&
                Query == other.Query &&
                Command == other.Command &&
                Enabled == other.Enabled;
        }

        public override Boolean Equals(Object obj) {
            return Equals(obj as BooleanConfiguration);
        }

        public override Int32 GetHashCode() {
            return Name.GetHashCode();
        }
    }
}
