/*
 * Chooses a parser by the root's PnPXMLRevision text: exactly "1.0" goes to the v1.0 parser, any
 * text starting with "2." goes to the v2.0 parser, and anything else throws.
 */
using Calrira.SensorLibrary.PulseAnalysis;
using System;
using System.Xml.Linq;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    /// Static methods to parse official PlugAndPlay XML schemas
    public static class PnPParser
    {
        public static BInstrument ParseBInstrument(XElement elem)
        {
            // Check schema version
            string pnpVersion = (string)elem.Element("PnPXMLRevision");

            if (pnpVersion == "1.0")
            {
                return ParserV1_0.ParseBInstrument(elem);
            }
            else if (pnpVersion.StartsWith("2."))
            {
                return ParserV2_0.ParseBInstrument(elem);
            }
            // Revisions such as "1.1" or "3.0" end here, with the revision text in the message.
            throw new Exception("Unknown PnP XML version " + pnpVersion);
        }
    }
}
