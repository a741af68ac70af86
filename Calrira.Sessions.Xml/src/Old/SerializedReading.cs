/*
 * Holds only a reading's identifier, taken from its id element.
 */
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml.Old
{
    public sealed class SerializedReading
    {
        [XmlElement("id")]
        public string ID { get; set; }
    }
}
