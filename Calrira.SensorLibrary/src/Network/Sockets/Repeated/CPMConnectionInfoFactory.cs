/*
 * Describes the CPM connection type as two fields, a free-form name and a hostname, and builds
 * CPMConnectionInfo objects from values entered for them. Create looks up both values by the same
 * static field instances listed in Fields and passes itself along as the owning factory.
 */
using System;
using System.Collections.Generic;
using Calrira.Utilities;

namespace Calrira.SensorLibrary.Network.Sockets
{
	internal class CPMConnectionInfoFactory : IConnectionInfoFactory
	{
		public const string IDValue = "CPMConnection";

		internal static readonly IConnectionInfoField nameField = new NameField();
		internal static readonly IConnectionInfoField hostnameField = new HostnameField();

		/// <summary>
		/// Order is name, then hostname. Callers must key the dictionary given to Create with these
		/// exact instances, or the lookup there throws KeyNotFoundException.
		/// </summary>
		public IReadOnlyList<IConnectionInfoField> Fields { get; } = new IConnectionInfoField[]{ nameField, hostnameField }.AsReadOnly();

		public CPMConnectionInfoFactory(HTTPSensorStreamFactory streamFactory)
		{
			this.StreamFactory = streamFactory;
		}

		public string ID => IDValue;
		public string Name => Properties.Resources.CPMConnection;

		public HTTPSensorStreamFactory StreamFactory { get; }
		/// <summary>
		/// Explicit interface member that exposes the HTTP factory under the general stream factory
		/// type.
		/// </summary>
		ISensorStreamFactory IConnectionInfoFactory.StreamFactory => this.StreamFactory;

		public IConnectionInfo Create(IReadOnlyDictionary<IConnectionInfoField, string> values)
		{
			return new CPMConnectionInfo(
				this,
				values[nameField],
				values[hostnameField]
			);
		}

		private sealed class NameField : IConnectionInfoField
		{
			/// <summary>
			/// Evaluates to the literal "Name".
			/// </summary>
			public string ID => nameof(Name);
			public string Name => Properties.Resources.CPMConnection_Name;
			public bool IsValidValue(string value) => true;
		}

		private sealed class HostnameField : IConnectionInfoField
		{
			public string ID => "Hostname";
			public string Name => Properties.Resources.CPMConnection_Hostname;
			/// <summary>
			/// Accepts DNS names and IPv4 or IPv6 literals. Null, empty or malformed strings give
			/// Unknown and are rejected.
			/// </summary>
			public bool IsValidValue(string value) => System.Uri.CheckHostName(value) != UriHostNameType.Unknown;
		}
	}
}
