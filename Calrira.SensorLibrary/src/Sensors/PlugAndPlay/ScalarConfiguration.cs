using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    /// <summary>
    /// This class represents a configuration category.
    /// </summary>
    public sealed class ScalarConfiguration : ConfigurationParameter, IEquatable<ScalarConfiguration>
    {
        /// <summary>
        /// The default constructor.
        /// </summary>
        /// <param name="name">Name of the configuration category.</param>
        /// <param name="label">Label of the configuration category. The labels does not have to be unique.</param>
        /// <param name="executionTime">Expected time for getting the value in milliseconds.</param>
        /// <param name="query">Query used to get the value.</param>
        /// <param name="command">Command used to change the value.</param>
        /// <param name="unit">Unit ot measurement for the configuration constant.</param>
        /// <param name="value">Value for the configuration constant.</param>
        /// <param name="minimum">Minimum value for the configuration constant.</param>
        /// <param name="maximum">Maximum value for the configuration constant.</param>
        /// <param name="scalingFactor">Scaling factor for the measured value.</param>
        public ScalarConfiguration(string name, string label, int executionTime, string query, string command, string unit, decimal value, decimal minimum, decimal maximum, decimal scalingFactor)
            : base(name, label, executionTime, query, command)
        {
            // Values are stored as given. Nothing checks that Value lies between Minimum and
            // Maximum, or that Minimum does not exceed Maximum.
            Unit = unit;
            Value = value;
            Minimum = minimum;
            Maximum = maximum;
            ScalingFactor = scalingFactor;
        }

        /// <summary>
        /// Unit of measurement for the configuration constant.
        /// </summary>
        public string Unit { get; }

        /// <summary>
        /// Value for the configuration constant.
        /// </summary>
        public decimal Value { get; }

        /// <summary>
        /// Minimum value  for the configuration constant.
        /// </summary>
        public decimal Minimum { get; }

        /// <summary>
        /// Maximum value for the configuration constant.
        /// </summary>
        public decimal Maximum { get; }

        /// <summary>
        /// Scaling factor for the configuration value.
        /// </summary>
        public decimal ScalingFactor { get; }
        
        /// <summary>
        /// Visitor patter accept method.
        /// </summary>
        /// <typeparam name="TResult">Type of the return value for the visit method.</typeparam>
        /// <param name="visitor">Instance of the visitor.</param>
        /// <returns>Return value of the visit method.</returns>
        public override TResult Visit<TResult>(IConfigurationParameterVisitor<TResult> visitor)
        {
            // Double dispatch: the visitor receives the concrete type, so it can read Unit, the
            // limits and ScalingFactor without a cast.
            return visitor.VisitScalarConfiguration(this);
        }

        /// <summary>
        /// Override of the comparison operator.
        /// </summary>
        /// <param name="other">Another object of configuration constant type.</param>
        /// <returns>True if the input is equal to this object.</returns>
        public bool Equals(ScalarConfiguration other)
        {
            // Every field takes part, including those held by the base class. Strings compare
            // ordinally and case-sensitively. Decimals compare by value, so 1.0m equals 1.00m. A
            // null argument gives false.
            return other != null &&
                   Name == other.Name &&
                   Label == other.Label &&
                   ExecutionTime == other.ExecutionTime &&
                   Query == other.Query &&
                   Command == other.Command &&
                   Unit == other.Unit &&
                   Value == other.Value &&
                   Minimum == other.Minimum &&
                   Maximum == other.Maximum &&
                   ScalingFactor == other.ScalingFactor;
        }


        public override bool Equals(object obj)
        {
            // The as cast yields null for any other type, so such objects compare unequal.
            return Equals(obj as ScalarConfiguration);
        }

        /// <summary>
        /// Only Name is hashed. Equal objects always share a Name, so this stays consistent with
        /// Equals. Entries that differ only in other fields land in the same bucket. Name must not
        /// be null here.
        /// </summary>
        public override int GetHashCode()
            => Name.GetHashCode();
    }
}
