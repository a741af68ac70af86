using System;
using System.Collections.Generic;

namespace Calrira.SensorLibrary.Sensors
{
    /// <summary>
    /// Container for the classes that describe network device data as JSON, and for the string
    /// constants used in that data.
    /// </summary>
    public class CalriraNetworkDeviceSchemaTypes
    {
        /// <summary>
        /// Json/Main class: Network Data Schema Definition
        /// </summary>
        public sealed class NetworkDataSchema
        {
            /// <summary>
            /// [Network Data Schema Definition] Protocol Name
            /// </summary>
            public string ProtocolName { get; set; }

            /// <summary>
            /// [Network Data Schema Definition] Version
            /// </summary>
            public int Version { get; set; }

            /// <summary>
            /// [Network Data Schema Definition] Property groups
            /// </summary>
            public List<PropertyGroup> PropertyGroups { get; set; }
        }

        /// <summary>
        /// Json child class (NDS definition): Property group
        /// </summary>
        public sealed class PropertyGroup
        {
            /// <summary>
            /// [Property group][URL] (API URL): the FQDN portion of the URL after which this group's property is applied
            /// </summary>
            public string URL { get; set; }

            /// <summary>
            /// [Property group] Properties
            /// </summary>
            public List<Property> Properties { get; set; }
        }

        /// <summary>
        /// Json child class (property group): Property
        /// </summary>
        public sealed class Property
        {
            /// <summary>
            /// [Property][Name] The name of the property specified
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// [Property][ID] A unique value to represent the property by binding it as an ID
            /// </summary>
            public string ID { get; set; }

            /// <summary>
            /// [Property][Description] Description
            /// </summary>
            public string Description { get; set; }

            /// <summary>
            /// [Property][Property Path] Property path: Nested
            /// </summary>
            public List<object> PropertyPath { get; set; }

            /// <summary>
            /// [Property][Type] Type: String, Double, ValueWithStatus[String], or ValueWithStatus[Double],  
            /// </summary>
            public string Type { get; set; }

            /// <summary>
            /// [Property][Unit] Unit
            /// </summary>
            public string Unit { get; set; }

            /// <summary>
            /// [Property][XAxisUnit] X-Axis Unit: specified for a Property with a sequential data set as value
            /// </summary>
            public string XAxisUnit { get; set; }

            /// <summary>
            /// [Property][Maximum Value] MaxValue
            /// This field is optional.
            /// Specify this field if a value with the Double type has a maximum value by which the application can calculate the process indicator.
            /// When a number is displayed, a unit specified in the Unit field is attached to the number.
            /// </summary>
            public double? MaxValue { get; set; }
        }

        /// <summary>
        /// Json child class (Property): UniformSequenceData
        /// </summary>
        public sealed class UniformSequenceData
        {
            /// <summary>
            /// [UniformSequenceData] XAxisStart
            /// </summary>
            public double XAxisStart { get; set; }

            /// <summary>
            /// [UniformSequenceData] XAxisInterval
            /// </summary>
            public double XAxisInterval { get; set; }

            /// <summary>
            /// [UniformSequenceData] DataSet
            /// </summary>
            public double[] DataSet { get; set; }
        }

        /// <summary>
        /// Data Types
        /// </summary>
        public static class DataTypes
        {
            /// <summary>
            /// These strings are the values expected in Property.Type, so they must match the JSON
            /// text exactly, including case and brackets.
            /// </summary>
            public const string StringType = "String";
            public const string DoubleType = "Double";
            public const string StringValueWithStatusType = "ValueWithStatus[String]";
            public const string DoubleValueWithStatusType = "ValueWithStatus[Double]";
            /// <summary>
            /// A UniformSequence value uses the UniformSequenceData shape: the x value of sample n
            /// is XAxisStart + n * XAxisInterval. With a start of 100 and an interval of 10, the
            /// third sample (n = 2) sits at 120.
            /// </summary>
            public const string UniformSequenceType = "UniformSequence";
            /// <summary>
            /// These wrap the value types above with a status, in the same bracket form as the two
            /// constants before them.
            /// </summary>
            public const string UniformSequenceValueWithStatusType = "ValueWithStatus[UniformSequence]";
            public const string AlarmValueWithStatusType = "ValueWithStatus[Alarm]";
        }

        /// <summary>
        /// Device information
        /// </summary>
        public static class DeviceInfoIDs
        {
            /// <summary>
            /// Device Model Number
            /// </summary>
            public const string DeviceModel = "DeviceInfo.ModelNumber";

            /// <summary>
            /// Device Model Family
            /// </summary>
            public const string DeviceModelFamily = "DeviceInfo.ModelFamily";

            /// <summary>
            /// Device Serial Number
            /// </summary>
            public const string SerialNumber = "DeviceInfo.SerialNumber";

            /// <summary>
            /// Firmware Version
            /// </summary>
            public const string FirmwareVersion = "DeviceInfo.FirmwareVersion";

            /// <summary>
            /// Device Name
            /// </summary>
            public const string Name = "DeviceInfo.Name";
        }
    }
}
