/*
 * Describes the CPM connection type as two fields, a free-form name and a hostname. It checks
 * values per field and builds a CPMConnectionInfo from a dictionary keyed by those fields. The
 * static field objects are shared with CPMConnectionInfo.ToFieldValues, which lets a connection
 * round-trip through field values.
 */
using Calrira.SensorLibrary.Network.CommonResources.Properties;
using System;
using System.Collections.Generic;
using Calrira.Utilities;

namespace Calrira.SensorLibrary.Network.Sockets
{
    class CPMConnectionInfoFactory : IConnectionInfoFactory
    {
        public const string IDValue = "CPMConnection";
        /// <summary>
        /// The nested field classes do not override Equals, so dictionary lookups compare these
        /// instances by reference and only these exact objects work as keys.
        /// </summary>
        internal static readonly IConnectionInfoField nameField = new NameField();
        internal static readonly IConnectionInfoField hostnameField = new HostnameField();
        /// <summary>
        /// Name comes before hostname; consumers that walk Fields see them in this order.
        /// </summary>
        public IReadOnlyList<IConnectionInfoField> Fields { get; } = new IConnectionInfoField[] { nameField, hostnameField }.AsReadOnly();

        public CPMConnectionInfoFactory(HTTPSensorStreamFactory streamFactory)
        {
            StreamFactory = streamFactory;
        }

        public string ID { get { return IDValue; } }

        public string Name { get { return Resources.CPMConnection; } }

        public HTTPSensorStreamFactory StreamFactory { get; }

        ISensorStreamFactory IConnectionInfoFactory.StreamFactory { get { return StreamFactory; } }

        public IConnectionInfo Create(IReadOnlyDictionary<IConnectionInfoField, string> values)
        {
            // Both keys are required, and a missing one makes the indexer throw.
            return new CPMConnectionInfo(
                this,
                values[nameField],
                values[hostnameField]);
        }

        sealed class NameField : IConnectionInfoField
        {
            public string ID { get { return "Name"; } }

            public string Name { get { return Resources.CPMConnection_Name; } }

            public bool IsValidValue(string value)
            {
                // Any name is accepted, including an empty string.
                return true;
            }
        }

        sealed class HostnameField : IConnectionInfoField
        {
            public string ID { get { return "Hostname"; } }

            public string Name { get { return Resources.CPMConnection_Hostname; } }

            public bool IsValidValue(string value)
            {
                return Uri.CheckHostName(value) != UriHostNameType.Unknown;
            }
        }
    }
}
