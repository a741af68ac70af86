using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Network.Sockets
{
    class BPMEConnectionInfo : IConnectionInfo
    {
        private readonly BPMEConnectionInfoFactory factory;
        private readonly string hostname;

        public BPMEConnectionInfo(BPMEConnectionInfoFactory factory, string hostname)
        {
            this.factory = factory;
            this.hostname = hostname;
        }

        public string Hostname { get { return this.hostname; } }

        public string Message { get { return string.Format("BPME: {0}", hostname); } }

        /// <summary>
        /// Opens the encrypted socket on the BPME port of the stored hostname.
        /// </summary>
        public async Task<Sensor> Connect()
        {
            return await factory.StreamFactory.ConnectBPMESensorStream(this);
        }

        public IConnectionInfoFactory Factory
        {
            get { return this.factory; }
        }

        public IReadOnlyDictionary<IConnectionInfoField, string> ToFieldValues()
        {
            var fields = new Dictionary<IConnectionInfoField, string>();
            fields.Add(BPMEConnectionInfoFactory.hostnameField, this.Hostname);
            return fields;
        }

        /// <summary>
        /// Two entries are the same device only when both are BPME connections with exactly equal
        /// hostnames.
        /// </summary>
        public bool IsSameDevice(IRemoteDeviceInfo other)
        {
            var otherBPMEConnection = other as BPMEConnectionInfo;
            if (otherBPMEConnection == null)
                return false;

            return this.hostname == otherBPMEConnection.hostname;
        }
    }
}
