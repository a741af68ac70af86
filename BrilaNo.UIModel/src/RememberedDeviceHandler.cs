/*
 * Stores remembered connections as one JSON array and rebuilds them on load. Each entry holds its
 * factory's ID under "Type", plus one string property per connection field. On load, the ID
 * chooses a registered factory, and that factory reads its fields back and creates the connection.
 * A bad entry is logged and skipped in either direction, so one failure doesn't lose the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrilaNo.UIModel
{
    internal class RememberedDeviceHandler : IRememberedDeviceHandler
    {
        readonly Dictionary<string, IConnectionInfoFactory> factoriesByID;
        readonly ISystemData systemData;

        public RememberedDeviceHandler(IEnumerable<IConnectionInfoFactory> factories, ISystemData systemData)
        {
            // ToDictionary throws if two factories share an ID, so each ID must be unique.
            this.factoriesByID = factories.ToDictionary(factory => factory.ID);
            this.systemData = systemData;
        }

        const string TypeFieldName = "Type";

        public async Task<List<IConnectionInfo>> LoadRememberedDevices()
        {
            // Until the first save there is no file, which means no remembered devices.
            Stream rememberedDevicesFile;
            try
            {
                rememberedDevicesFile = await systemData.ReadRememberedDevices();
            }
            catch (FileNotFoundException)
            {
                return new List<IConnectionInfo>();
            }
            using (rememberedDevicesFile)
            using (StreamReader reader = new StreamReader(rememberedDevicesFile))
            {
                string jsonStr = await reader.ReadToEndAsync();
                // Parsing runs on the thread pool. Malformed JSON throws from JArray.Parse outside
                // the per-entry handler, so the exception reaches the caller.
                return await Task.Run(() => DeserializeDevices(jsonStr) ?? new List<IConnectionInfo>());
            }
        }

        public async Task SaveRememberedDevices(IEnumerable<IConnectionInfo> rememberedDevices)
        {
            // The JSON string is fully built before the write stream is opened.
            string devicesStr = await Task.Run(() => SerializeDevices(rememberedDevices));
            using (Stream rememberedDevicesStream = await systemData.WriteRememberedDevices())
            using (StreamWriter writer = new StreamWriter(rememberedDevicesStream))
            {
                // Disposing the writer at the end of the using block flushes the text into the
                // stream.
                await writer.WriteAsync(devicesStr);
            }
        }

        private string SerializeDevices(IEnumerable<IConnectionInfo> rememberedDevices)
        {
            JArray devices = new JArray();
            foreach (IConnectionInfo connection in rememberedDevices)
            {
                // If a connection fails while being written out, it is logged and left out of the
                // saved array.
                try
                {
                    JObject deviceObj = new JObject();
                    deviceObj.Add(TypeFieldName, connection.Factory.ID);
                    foreach (var fieldValue in connection.ToFieldValues())
                    {
                        IConnectionInfoField field = fieldValue.Key;
                        string value = fieldValue.Value;
                        deviceObj.Add(field.ID, value);
                    }
                    devices.Add(deviceObj);
                }
                catch (Exception ex)
                {
                    systemData.LogHandler.LogException(ex);
                }
            }
            return devices.ToString(Newtonsoft.Json.Formatting.None);
        }

        private List<IConnectionInfo> DeserializeDevices(string devicesStr)
        {
            JArray devices = JArray.Parse(devicesStr);
            List<IConnectionInfo> rememberedConnections = new List<IConnectionInfo>(devices.Count);
            // Array items that are not objects are ignored.
            foreach (JObject deviceObj in devices.Children<JObject>())
            {
                try
                {
                    // An unknown "Type" throws KeyNotFoundException, which is caught below, so
                    // that entry is skipped. Only the factory's current Fields are read back:
                    // extra properties are ignored, and a missing one is passed to Create as null.
                    IConnectionInfoFactory factory = factoriesByID[(string)deviceObj[TypeFieldName]];
                    Dictionary<IConnectionInfoField, string> fieldValues = new Dictionary<IConnectionInfoField, string>();
                    foreach (IConnectionInfoField field in factory.Fields)
                    {
                        fieldValues.Add(field, (string)deviceObj[field.ID]);
                    }
                    rememberedConnections.Add(factory.Create(fieldValues));
                }
                catch(Exception ex)
                {
                    systemData.LogHandler.LogException(ex);
                }
            }
            return rememberedConnections;
        }
    }
}
