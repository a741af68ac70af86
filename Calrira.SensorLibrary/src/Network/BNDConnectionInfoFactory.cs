/*
 * Describes the BND connection type through a single URL field whose value must parse as an
 * absolute URI. Create builds a BNDConnectionInfo from a dictionary keyed by that field. The same
 * static field object serves as both the declared field and the lookup key.
 */
using Calrira.SensorLibrary.Network.CommonResources.Properties;
using System;
using System.Collections.Generic;
using Calrira.Utilities;

namespace Calrira.SensorLibrary.Network
{
    class BNDConnectionInfoFactory : IConnectionInfoFactory
    {
        public const string IDValue = "BNDConnection";
        internal static readonly IConnectionInfoField urlField = new UrlField();
        /// <summary>
        /// The one-element list exposes only urlField, so callers that fill values from this list
        /// supply exactly the key Create reads.
        /// </summary>
        public IReadOnlyList<IConnectionInfoField> Fields { get; } = new IConnectionInfoField[] { urlField }.AsReadOnly();

        public BNDConnectionInfoFactory(HTTPSensorStreamFactory streamFactory)
        {
            StreamFactory = streamFactory;
        }

        public string ID { get { return IDValue; } }

        public string Name { get { return Resources.BNDConection; } }

        public HTTPSensorStreamFactory StreamFactory { get; }

        ISensorStreamFactory IConnectionInfoFactory.StreamFactory { get { return StreamFactory; } }

        public IConnectionInfo Create(IReadOnlyDictionary<IConnectionInfoField, string> values)
        {
            // The indexer throws if the URL key is absent, and the value is not re-validated here.
            return new BNDConnectionInfo(
                this,
                values[urlField]);
        }

        sealed class UrlField : IConnectionInfoField
        {
            public string ID { get { return "Url"; } }

            public string Name { get { return Resources.BNDConnection_URL; } }

            public bool IsValidValue(string value)
            {
                try
                {
                    new Uri(value);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
