/*
 * Describes a BPME connection as one hostname field and builds BPMEConnectionInfo entries from
 * field values. It also holds the BPMESocketStreamFactory that those entries later use to connect.
 * Callers read Fields to learn what to ask for, check each value with the field's IsValidValue,
 * then pass the values keyed by that same field object to Create.
 */
using Calrira.SensorLibrary.Network.CommonResources.Properties;
using System;
using System.Collections.Generic;
using Calrira.Utilities;

namespace Calrira.SensorLibrary.Network.Sockets
{
    class BPMEConnectionInfoFactory : IConnectionInfoFactory
    {
        public const string IDValue = "BPMEConnection";
        /// <summary>
        /// This single static instance is the dictionary key that both Create and
        /// BPMEConnectionInfo.ToFieldValues use. HostnameField does not override Equals, so lookups
        /// match only this exact object.
        /// </summary>
        internal static readonly IConnectionInfoField hostnameField = new HostnameField();
        public IReadOnlyList<IConnectionInfoField> Fields { get; } = new IConnectionInfoField[] { hostnameField }.AsReadOnly();

        public BPMEConnectionInfoFactory(BPMESocketStreamFactory streamFactory)
        {
            StreamFactory = streamFactory;
        }

        public string ID { get { return IDValue; } }

        public string Name { get { return Resources.BPMEConnection; } }

        public BPMESocketStreamFactory StreamFactory { get; }

        /// <summary>
        /// The public property returns the concrete type so BPMEConnectionInfo.Connect can call
        /// ConnectBPMESensorStream. This explicit member serves callers that only see
        /// IConnectionInfoFactory.
        /// </summary>
        ISensorStreamFactory IConnectionInfoFactory.StreamFactory { get { return StreamFactory; } }

        /// <summary>
        /// The hostname field must be present, or the indexer throws.
        /// </summary>
        public IConnectionInfo Create(IReadOnlyDictionary<IConnectionInfoField, string> values)
        {
            return new BPMEConnectionInfo(
                this,
                values[hostnameField]);
        }

        sealed class HostnameField : IConnectionInfoField
        {
            public string ID { get { return "Hostname"; } }

            public string Name { get { return Resources.BPMEConnection_Hostname; } }

            /// <summary>
            /// Accepts any DNS name or IPv4 or IPv6 address that Uri.CheckHostName recognises.
            /// </summary>
            public bool IsValidValue(string value)
            {
                // An empty or badly formed string gives Unknown and is rejected.
                return Uri.CheckHostName(value) != UriHostNameType.Unknown;
            }
        }
    }
}
