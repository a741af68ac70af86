/*
 * Limits the serial port names offered by the base factory to those the Windows registry assigns
 * to USB devices whose key name matches a fixed VID and PID pattern, and rereads the registry on
 * each filter call.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Calrira.SensorLibrary.Desktop.Windows
{
    public sealed class SerialSensorStreamFactory : SerialSensorStreamFactoryBase
    {
        public SerialSensorStreamFactory(IMainThreadRunner mainThreadRunner) : base(mainThreadRunner) { }

        protected override IEnumerable<string> FilterPortNames(IEnumerable<string> portNames)
        {
            // Intersect keeps the order of portNames and drops duplicates.
            return portNames.Intersect(FindCalriraAdapterPortNames());
        }

        private static IEnumerable<string> FindCalriraAdapterPortNames()
        {
            var portNames = new List<string>();

            try
            {
                // The unescaped dot matches any single separator character.
                var pidVidRegex = new System.Text.RegularExpressions.Regex("^VID_1422.PID_2018");

                var usbKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
                // Without the USB enumeration key there are no adapter ports to report.
                if (usbKey == null) return portNames;

                foreach (var deviceKeyName in usbKey.GetSubKeyNames())
                {
                    if (pidVidRegex.IsMatch(deviceKeyName))
                    {
                        var deviceKey = usbKey.OpenSubKey(deviceKeyName);
                        if (deviceKey != null)
                        {
                            foreach (var subKeyName in deviceKey.GetSubKeyNames())
                            {
                                // A missing key or value at any level, or a PortName that is not a
                                // string, skips that instance.
                                if (deviceKey.OpenSubKey(subKeyName)?.OpenSubKey("Device Parameters")
                                                                   ?.GetValue("PortName") is string portName)
                                {
                                    portNames.Add(portName);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            // A registry exception ends the search, so only names found before it are returned.
            return portNames;
        }
    }
}
