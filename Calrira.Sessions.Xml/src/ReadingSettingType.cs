/*
 * XML-serializable kind of a reading setting's value, with None as zero.
 */
using System;
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml
{
    [XmlType]
    public enum ReadingSettingType
    {
        None = 0,
        Double,
        DoubleArray,
        String,
    }
}
