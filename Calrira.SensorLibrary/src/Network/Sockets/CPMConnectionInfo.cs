/*
 * Holds a CPM device's display name and hostname. Connect builds an http URI from the hostname and
 * asks the factory's HTTP stream factory for a CPM-protocol sensor. ToFieldValues maps the two
 * values back onto the factory's field keys so that CPMConnectionInfoFactory.Create can rebuild an
 * equal instance. Device identity rests on the hostname alone.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Network.Sockets
{
    class CPMConnectionInfo : IConnectionInfo
    {
        private readonly CPMConnectionInfoFactory factory;
        private readonly string name;
        private readonly string hostname;

        public CPMConnectionInfo(CPMConnectionInfoFactory factory, string name, string hostname)
        {
            this.factory = factory;
            this.name = name;
            this.hostname = hostname;
        }

        public string Name { get { return this.name; } }

        public string Hostname { get { return this.hostname; } }

        public string Message { get { return string.Format("CPM: {0} ({1})", name, hostname); } }

        public async Task<Sensor> Connect()
        {
            return await factory.StreamFactory.ConnectSensorStream(this, new UriBuilder("http", Hostname).Uri, SensorStream.HTTPSensorStream.HTTPProtocol.CPM);
        }

        public IConnectionInfoFactory Factory
        {
            get { return this.factory; }
        }

        public IReadOnlyDictionary<IConnectionInfoField, string> ToFieldValues()
        {
            var fields = new Dictionary<IConnectionInfoField, string>();
            // The keys must be the factory's static field instances, since Create looks values up
            // by those exact objects.
            fields.Add(CPMConnectionInfoFactory.nameField, this.Name);
            fields.Add(CPMConnectionInfoFactory.hostnameField, this.Hostname);
            return fields;
        }

        public bool IsSameDevice(IRemoteDeviceInfo other)
        {
            var otherCPMConnection = other as CPMConnectionInfo;
            if (otherCPMConnection == null)
                return false;

            // The comparison is ordinal and case-sensitive and ignores the name. Entries that
            // differ only in title count as one device, while "Sensor" and "sensor" count as two.
            return this.hostname == otherCPMConnection.hostname;
        }
    }
}
