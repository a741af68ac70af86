/*
 * Describes a network device reached by one URL. It builds a display message, connects by passing
 * a slash-terminated URI with the network-device HTTP protocol to the factory's stream factory,
 * exports the URL as its only field, and matches devices by URL.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Network
{
    class BNDConnectionInfo : IConnectionInfo
    {
        private readonly BNDConnectionInfoFactory factory;
        private readonly string url;

        public BNDConnectionInfo(BNDConnectionInfoFactory factory, string url)
        {
            this.factory = factory;
            this.url = url;
        }

        public string Url { get { return this.url; } }

        public string Message { get { return string.Format("Kestrel Network Device: {0}", url); } }

        public async Task<Sensor> Connect()
        {
            return await factory.StreamFactory.ConnectSensorStream(this,
                new System.Uri(url.EndsWith("/") ? url : url + "/"),
                SensorStream.HTTPSensorStream.HTTPProtocol.CalriraNetworkDevice);
        }

        public IConnectionInfoFactory Factory
        {
            get { return this.factory; }
        }

        /// <summary>
        /// Gives the single Url field, in the form Create reads back.
        /// </summary>
        public IReadOnlyDictionary<IConnectionInfoField, string> ToFieldValues()
        {
            var fields = new Dictionary<IConnectionInfoField, string>();
            fields.Add(BNDConnectionInfoFactory.urlField, this.Url);
            return fields;
        }

        public bool IsSameDevice(IRemoteDeviceInfo other)
        {
            var otherBNDConnection = other as BNDConnectionInfo;
            if (otherBNDConnection == null)
                return false;

            return this.url == otherBNDConnection.url;
        }
    }
}
