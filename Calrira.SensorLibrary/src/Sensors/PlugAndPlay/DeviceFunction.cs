/*
 * Describes one device function by its name, label, integer execution time and command text, as an
 * immutable value compared on all four members.
 */
using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay {
    public sealed class DeviceFunction : IEquatable<DeviceFunction> {
        public DeviceFunction(
            String name,
            String label,
            Int32 executionTime,
            String command
        ) {
            Name = name;
            Label = label;
            ExecutionTime = executionTime;
            Command = command;
        }

        public String Name { get; }

        public String Label { get; }

        public Int32 ExecutionTime { get; }

        public String Command { get; }

        public Boolean Equals(DeviceFunction other) {
            return other != null && Name == other.Name && Label == other.Label && ExecutionTime == other.ExecutionTime && Command == other.Command;
        }

        public override Boolean Equals(Object obj) {
            return Equals(obj as DeviceFunction);
        }

        /// <summary>
        /// Only Name feeds the hash, so two functions that share a name but differ in command land
        /// in the same bucket, and Equals tells them apart.
        /// </summary>
        public override Int32 GetHashCode() {
            return Name.GetHashCode();
        }
    }
}
