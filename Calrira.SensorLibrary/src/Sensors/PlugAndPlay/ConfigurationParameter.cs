namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    /// <summary>
    /// A configuration parameter for a device. A device will have a number of configuration parameters.
    /// </summary>
    public abstract class ConfigurationParameter
    {
        /// <summary>
        /// Internal, so only types in this assembly can derive from it; the set of concrete kinds
        /// stays closed, which lets IConfigurationParameterVisitor list one Visit overload per
        /// kind.
        /// </summary>
        internal ConfigurationParameter(string name, string label, int executionTime, string query, string command)
        {
            // Every value is stored as given, with no check: null or empty name, label, query or
            // command strings and a negative execution time all pass through unchanged, so callers
            // must not assume any of them is set.
            Name = name;
            Label = label;
            ExecutionTime = executionTime;
            Query = query;
            Command = command;
        }



        /// <summary>
        /// Gets the name of this <see cref="ConfigurationParameter"/>.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the label of this <see cref="ConfigurationParameter"/>.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Gets the time that it takes to execute this <see cref="ConfigurationParameter"/>. This is useful in asyncronous execute continuations.
        /// </summary>
        public int ExecutionTime { get; }

        /// <summary>
        /// Gets the query of this <see cref="ConfigurationParameter"/>.
        /// </summary>
        public string Query { get; }

        /// <summary>
        /// Gets the command of this <see cref="ConfigurationParameter"/>.
        /// </summary>
        public string Command { get; }


        /// <summary>
        /// Implement visitor pattern on this <see cref="ConfigurationParameter"/>. Allows you to write a <see cref="IConfigurationParameterVisitor{TResult}" /> and pass it into this method. 
        /// Then depending on the conncrete type of the <see cref="ConfigurationParameter"/> that <i>calls</i> this method, the most specific overload of the visitor's Visit method will be called.
        /// </summary>
        /// <typeparam name="TResult">The return type of the visitor's Visit methods.</typeparam>
        /// <param name="visitor">An object implementing <see cref="IConfigurationParameterVisitor{TResult}"/>.</param>
        /// <returns>The result of the correct overload of the visitor's Visit method as defined by <paramref name="visitor" />.</returns>
        public abstract TResult Visit<TResult>(IConfigurationParameterVisitor<TResult> visitor);
    }
}
