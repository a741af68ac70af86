using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Calrira.Utilities;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    /// <summary>
    /// Parses a v2.0 PNP XML document and creates a Device corresponding to the schema
    /// </summary>
    internal static class ParserV2_0
    {
        /// <summary>
        /// Parses a a v2.0 PNP XML document and creates a Device corresponding to the schema
        /// </summary>
        /// <exception cref="System.Exception">If there was a parsing error.</exception>
        public static BInstrument ParseBInstrument(XElement elem)
        {
            // Common parameters across schema revisions

            /// pnpXMLRevision:   Schema revision ("2.0, ...")           (mand)
            string pnPXMLRevision = (string)elem.Element("PnPXMLRevision");

            /// calibrationStatus:   Calibration status                   (option)
            var calibrationStatus = ParseCalibrationStatus(elem);

            /// timestamp:    Description of data sequence timestamps     (mand)
            var timestamp = ParseTimestamp(elem.Element("Timestamp"));

            /// configurationParameters:   Configuration parameters
            IReadOnlyList<ConfigurationParameter> configurationParameters =
            ParseConfigurationParameters(elem.Element("ConfigurationParameters"));

            /// functions:   Non-measuring functions
            IReadOnlyList<DeviceFunction> functions = ParseDeviceFunctions(elem.Element("Functions"));

            /// modes:   Device operating modes
            IReadOnlyList<Mode> modes = ParseModes(elem.Element("Modes"));

            // End of common parameters across schema revisions


            /// binaryDatasets:   List of binary datasets
            IReadOnlyList<BinaryDataset> binaryDatasets  = 
                ParseBinaryDatasets(elem.Element("BinaryDatasets"));

            /// textDatasets:   List of text datasets
            IReadOnlyList<TextDataset> textDatasets =
                ParseTextDatasets(elem.Element("TextDatasets"));

            // Datasets are read only here, after the common part, so the v2 model adds binary and
            // text datasets to what every schema revision shares.
            return new BInstrument(
                pnpXmlRevision: pnPXMLRevision,
                calibrationStatus: calibrationStatus,
                timestamp: timestamp,
                configurationParameters: configurationParameters,
                deviceFunctions: functions,
                modes: modes,
                binaryDatasets: binaryDatasets,
                textDatasets: textDatasets);
        }

        /// <summary>
        /// Reads the calibration query, mask and OK value straight from the root element. All three
        /// are optional; a missing mask or OK value reads as 0, so any status passes the check.
        /// </summary>
        private static CalibrationStatus ParseCalibrationStatus(XElement elem)
        {
            /// calibrationStatus:   Calibration status						(option)
            string query = (string)elem.Element("CalibrationStatusQuery");

            /// calibrationStatusMask  Bit mask for the status bits		           (option)
            uint mask = (uint?)elem.Element("CalibrationStatusMask") ?? 0;

            /// calibrationStatusOkValue Value when [CalibrationStatus && mask]		(option)
            uint expectedValue = (uint?)elem.Element("CalibrationStatusOkValue") ?? 0;

            // A null query is passed through as is when CalibrationStatusQuery is missing.
            return new CalibrationStatus(query, mask, expectedValue);
        }

        /// <summary>
        /// Timestamp is mandatory. A missing Timestamp element fails with a null reference, and a
        /// missing IsRelative attribute makes the bool cast throw.
        /// </summary>
        private static Timestamp ParseTimestamp(XElement elem)
        {
            /// resolution:   Timestamp resolution
            decimal resolution = elem.Attribute("Resolution").ParseFloatLikeDecimal();

            /// isRelative:   Flag indicating if the timestamps increments on each measurement
            bool isRelative = (bool)elem.Attribute("IsRelative");

            return new Timestamp(
                resolution: resolution,
                isRelative: isRelative);
        }

        /// <summary>
        /// Unknown configuration kinds and entries without Query or Command come back null from the
        /// element parser and are filtered out here. They are dropped silently rather than failing
        /// the whole document.
        /// </summary>
        private static IReadOnlyList<ConfigurationParameter> ParseConfigurationParameters(XElement elem)
        {
            // elem is not null-checked, so a missing ConfigurationParameters element throws
            // instead of yielding an empty list.
            return elem.Elements()
                .Select(ParseConfigurationParameter)
                .Where(param => param != null)
                .ToList()
                .AsReadOnly();
        }

        /// Returns the parsed configuration parameter, or null if Query or Command are missing
        private static ConfigurationParameter ParseConfigurationParameter(XElement elem)
        {
            // Dispatch is on the local name only, so a namespace prefix on the element does not
            // change which parser runs.
            switch (elem.Name.LocalName)
            {
                case "ScalarConfiguration": return ParseScalarConfiguration(elem);
                case "BooleanConfiguration": return ParseBooleanConfiguration(elem);
                case "DiscreteConfiguration": return ParseDiscreteConfiguration(elem);
                // Any other element kind yields null, which the caller discards.
                default: return null;
            }
        }

        /// Returns the parsed configuration parameter, or null if Query or Command are missing
        private static ConfigurationParameter ParseScalarConfiguration(XElement elem)
        {
            /// Query:   Query to return the value of the parameter		(option)
            string query = (string)elem.Element("Query");
            // Query and Command are checked before Name and Label. A read-only or write-only
            // parameter is skipped even if the rest of it is malformed, rather than raising an
            // error.
            if (query == null) return null;

            /// Command:   Command to update the value of the parameter	(option)
            string command = (string)elem.Element("Command");
            if (command == null) return null;

            /// Name:   Unique parameter identifier
            string name = (string)elem.Attribute("Name");
            // Once the parameter is known to be usable, a missing identity is treated as a broken
            // document and raises an error.
            if (name == null) throw new Exception("Invalid ScalarConfiguration");

            /// label:   Short textual description 						   (mand)
            string label = (string)elem.Element("Label");
            if (label == null) throw new Exception("Invalid ScalarConfiguration");

            /// executionTime:   Nominal execution time in seconds		   (mand)
            int executionTime = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));

            /// units:   Units of the value (a string)					(mand)
            string unit = (string)elem.Element("Unit");
            if (unit == null) throw new Exception("Invalid ScalarConfiguration");

            /// value:   Value of the parameter					        (mand)
            decimal value = elem.Element("Value").ParseFloatLikeDecimal();

            /// Range:
            /// 
            ///   minimum:        Minimum allowed value                 (mand)
            XElement rangeElem = elem.Element("Range");
            // A missing Range element fails here with a null reference, not with the "Invalid
            // ScalarConfiguration" message.
            decimal minimum = rangeElem.Element("Minimum").ParseFloatLikeDecimal();
            ///   maximum:        Maximum allowed value                 (mand)
            decimal maximum = rangeElem.Element("Maximum").ParseFloatLikeDecimal();

            /// Scaling factor
            decimal scalingFactor = elem.Element("ScalingFactor").ParseNullableFloatLikeDecimal() ?? 1;

            // When ScalingFactor is absent it defaults to 1, so the raw value is used unchanged.
            return new ScalarConfiguration(
                name: name,
                label: label,
                executionTime: executionTime,
                query: query,
                command: command,
                unit: unit,
                value: value,
                minimum: minimum,
                maximum: maximum,
                scalingFactor: scalingFactor);
        }

        /// Returns the parsed configuration parameter, or null if Query or Command are missing
        private static ConfigurationParameter ParseBooleanConfiguration(XElement elem)
        {
            /// Query:   Query to return the value of the parameter		(option)
            string query = (string)elem.Element("Query");
            // Same skip rule as the scalar case: no Query or no Command means the parameter is
            // ignored.
            if (query == null) return null;

            /// Command:   Command to update the value of the parameter	(option)
            string command = (string)elem.Element("Command");
            if (command == null) return null;

            /// Name:   Unique parameter identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid BooleanConfiguration");

            /// label:   Short textual description 						   (mand)
            string label = (string)elem.Element("Label");
            if (label == null) throw new Exception("Invalid BooleanConfiguration");

            /// executionTime:   Nominal execution time in seconds		   (mand)
            int executionTime = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));

            /// Enabled:   Enabled (true) or disabled (false)             (mand)
            bool enabled = (bool)elem.Element("Enabled");

            return new BooleanConfiguration(
                name: name,
                label: label,
                executionTime: executionTime,
                query: query,
                command: command,
                enabled: enabled);
        }

        /// Returns the parsed configuration parameter, or null if Query or Command are missing
        private static ConfigurationParameter ParseDiscreteConfiguration(XElement elem)
        {
            /// Query:   Query to return the value of the parameter		(option)
            string query = (string)elem.Element("Query");
            // Same skip rule as the scalar case: no Query or no Command means the parameter is
            // ignored.
            if (query == null) return null;

            /// Command:   Command to update the value of the parameter	(option)
            string command = (string)elem.Element("Command");
            if (command == null) return null;

            /// Name:   Unique parameter identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid DiscreteConfiguration");

            /// label:   Short textual description 						   (mand)
            string label = (string)elem.Element("Label");
            if (label == null) throw new Exception("Invalid DiscreteConfiguration");

            /// executionTime:   Nominal execution time in seconds		   (mand)
            int executionTime = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));

            /// Selected value:
            /// 
            ///   selected:        Current value            (mand)
            string selected = (string)elem.Element("Selected")?.Attribute("Name");
            // Only the Name attribute of Selected is kept, so the current choice is a reference to
            // an allowable value's Name.
            if (selected == null) throw new Exception("Invalid DiscreteConfiguration");

            /// Allowable values
            IReadOnlyList<DiscreteParameterValue> allowable = elem.Elements("Allowable")
                ?.SelectMany(allowableElem => allowableElem.Elements("DiscreteParameterValue"))
                    .Select(ParseDiscreteParameterValue)
                    .ToList()
                    .AsReadOnly();

            // Allowable values from every Allowable element are merged in document order. If there
            // is no Allowable element the list is empty, not null.
            return new DiscreteConfiguration(
                name: name,
                label: label,
                executionTime: executionTime,
                query: query,
                command: command,
                selectedParameterName: selected,
                allowableParameters: allowable);
        }

        /// <summary>
        /// Parses one choice of a discrete parameter. Name, Label and CommandValue are required,
        /// while ResponseError may be null.
        /// </summary>
        private static DiscreteParameterValue ParseDiscreteParameterValue(XElement elem)
        {
            /// Name:   Unique identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid DiscreteParameterValue");

            /// label:   Short textual description 						   (mand)
            string label = (string)elem.Element("Label");
            if (label == null) throw new Exception("Invalid DiscreteParameterValue");

            /// commandValue:               Value in Command               (mand)
            string commandValue = (string)elem.Element("CommandValue");
            if (commandValue == null) throw new Exception("Invalid DiscreteParameterValue");

            /// responseError:              Allowed error in response to Query     (option)
            decimal? responseError = elem.Element("ResponseError").ParseNullableFloatLikeDecimal();

            return new DiscreteParameterValue(
                name: name,
                label: label,
                commandValue: commandValue,
                responseError: responseError);
        }

        /// <summary>
        /// elem is dereferenced without a null check, so the caller must supply an existing
        /// Functions element.
        /// </summary>
        private static IReadOnlyList<DeviceFunction> ParseDeviceFunctions(XElement elem)
        {
            return elem.Elements("Function")
                .Select(ParseDeviceFunction)
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Name, Label and Command are required. A malformed ExecutionTime is rejected by
        /// ParseTimespan.
        /// </summary>
        private static DeviceFunction ParseDeviceFunction(XElement elem)
        {
            /// Name:   Unique function identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid Function");

            /// label:   Short textual description 						   (mand)
            string label = (string)elem.Element("Label");
            if (label == null) throw new Exception("Invalid Function");

            /// executionTime:   Nominal execution time in seconds		   (mand)
            int executionTime = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));

            /// command:  ASCII command string		   (mand)
            string command = (string)elem.Element("Command");
            if (command == null) throw new Exception("Invalid Function");

            return new DeviceFunction(
                name: name,
                label: label,
                executionTime: executionTime,
                command: command);
        }

        /// <summary>
        /// Only Mode children are read. Other element names inside Modes are ignored.
        /// </summary>
        private static IReadOnlyList<Mode> ParseModes(XElement elem)
        {
            return elem.Elements("Mode")
                .Select(ParseMode)
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Each mode carries its own functions, parameters and measurements. The Functions,
        /// ConfigurationParameters and Measurements child elements must all be present, because the
        /// list parsers do not accept null.
        /// </summary>
        private static Mode ParseMode(XElement elem)
        {
            /// Name:   Unique mode identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid Mode");

            /// label:   Short textual description 						   (mand)
            string label = (string)elem.Element("Label");
            if (label == null) throw new Exception("Invalid Mode");

            /// enableCommand:  ASCII command to enable operation in this mode		   (option)
            Option<string> enableCommand = Option.Create((string)elem.Element("EnableCommand"));

            /// initCommand:  ASCII command to reset device state		   (option)
            Option<string> initCommand = Option.Create((string)elem.Element("InitCommand"));

            /// functions:   Non-measuring functions
            IReadOnlyList<DeviceFunction> functions = ParseDeviceFunctions(elem.Element("Functions"));

            /// configurationParameters:   Configuration parameters
            IReadOnlyList<ConfigurationParameter> configurationParameters =
                ParseConfigurationParameters(elem.Element("ConfigurationParameters"));

            /// Measurements:   Reported measurements
            IReadOnlyList<Measurement> measurements = ParseMeasurements(elem.Element("Measurements"));

            // Absent enable and init commands are carried as an empty option, which keeps absent
            // distinct from an empty string.
            return new Mode(
                name: name,
                label: label,
                enableCommand: enableCommand,
                initCommand: initCommand,
                functions: functions,
                configurationParameters: configurationParameters,
                measurements: measurements);                
        }


        /// <summary>
        /// BinaryDatasets is optional: the null-conditional yields null when the element is
        /// missing, and that is replaced by an empty array.
        /// </summary>
        private static IReadOnlyList<BinaryDataset> ParseBinaryDatasets(XElement elem)
        {
            IReadOnlyList<BinaryDataset> result = elem?.Elements("BinaryDataset")
                .Select(ParseBinaryDataset)
                .ToList()
                .AsReadOnly();

            // An empty array is returned rather than null, so callers can always enumerate the
            // result.
            return result ?? new BinaryDataset[] { };
        }

        /// <summary>
        /// Length and MeasurementAvailableMask use non-nullable casts, so both are required and
        /// must be valid integers.
        /// </summary>
        private static BinaryDataset ParseBinaryDataset(XElement elem)
        {
            /// Name:   Unique identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid BinaryDataset");

            /// query: Query to initiate collection of the data set		   (mand)
            string query = (string)elem.Element("Query");
            if (query == null) throw new Exception("Invalid BinaryDataset");

            /// Length: Length of binary dataset
            int length = (int)elem.Element("Length");

            /// measurementAvailableMask: Bit mask to confirm availability of the data set
            uint measurementAvailableMask = (uint)elem.Element("MeasurementAvailableMask");

            /// Timestamp: Timestamp associated with this data set
            ///  field:  Indicates that field contains time stamp
            string timestampField = (string)elem.Element("Timestamp")?.Attribute("Field");
            // The timestamp field name is required, so every binary dataset names one field that
            // carries its timestamp.
            if (timestampField == null) throw new Exception("Invalid BinaryDataset");

            /// Fields: 
            IReadOnlyList<BinaryDatasetField> fields = ParseBinaryDatasetFields(elem.Element("Fields"));


            // Fields are parsed before construction, so a missing Fields element fails the whole
            // dataset.
            return new BinaryDataset(
                name: name,
                query: query,
                length: length,
                measurementAvailableMask: measurementAvailableMask,
                timestampField: timestampField,
                fields: fields);
        }

        /// <summary>
        /// Field order follows the document. Offsets give the positions, so order does not define
        /// the layout.
        /// </summary>
        private static IReadOnlyList<BinaryDatasetField> ParseBinaryDatasetFields(XElement elem)
        {
            return elem.Elements("BinaryDatasetField")
                .Select(ParseBinaryDatasetField)
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// ValueOffset and StatusOffset are byte positions inside the binary dataset, whose size is
        /// Length.
        /// </summary>
        private static BinaryDatasetField ParseBinaryDatasetField(XElement elem)
        {
            /// Name:   Unique identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid BinaryDatasetField");

            /// Element type:   Data type of this field element
            string type = (string)elem.Element("Type");
            if (type == null) throw new Exception("Invalid BinaryDatasetField");

            /// ElementCount:   Number of elements in this field
            int elementCount = (int?)elem.Element("ElementCount") ?? 1;

            /// ValueOffset:   Field value offset in bytes
            int valueOffset = (int)elem.Element("ValueOffset");

            /// StatusOffset:   Field status offset in bytes
            int statusOffset = 0;
            // The string cast lets an absent StatusOffset default to 0 instead of throwing. An
            // element that is present but not numeric still throws.
            if ((string)elem.Element("StatusOffset") != null)
            {
                statusOffset = (int)elem.Element("StatusOffset");
            }

            // ElementCount defaults to 1 when absent, so a plain field holds a single element.
            return new BinaryDatasetField(
                name: name,
                type: type,
                elementCount: elementCount,
                valueOffset: valueOffset,
                statusOffset: statusOffset);
        }

        /// <summary>
        /// TextDatasets is optional and falls back to an empty array, the same as binary datasets.
        /// </summary>
        private static IReadOnlyList<TextDataset> ParseTextDatasets(XElement elem)
        {
            IReadOnlyList<TextDataset> result = elem?.Elements("TextDataset")
                .Select(ParseTextDataset)
                .ToList()
                .AsReadOnly();

            return result ?? new TextDataset[] { };
        }

        /// <summary>
        /// Same checks as a binary dataset. The error text reads "BinaryDataset" even for text
        /// entries.
        /// </summary>
        private static TextDataset ParseTextDataset(XElement elem)
        {
            /// Name:   Unique identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid BinaryDataset");

            /// query: Query to initiate collection of the data set		   (mand)
            string query = (string)elem.Element("Query");
            if (query == null) throw new Exception("Invalid BinaryDataset");

            /// Length: Length of text dataset
            int length = (int)elem.Element("Length");

            /// measurementAvailableMask: Bit mask to confirm availability of the data set
            uint measurementAvailableMask = (uint)elem.Element("MeasurementAvailableMask");

            /// Timestamp: Timestamp associated with this data set
            ///  field:  Indicates that field contains time stamp
            string timestampField = (string)elem.Element("Timestamp")?.Attribute("Field");
            if (timestampField == null) throw new Exception("Invalid BinaryDataset");

            /// Fields: 
            IReadOnlyList<TextDatasetField> fields = ParseTextDatasetFields(elem.Element("Fields"));

            return new TextDataset(
                name: name,
                query: query,
                length: length,
                measurementAvailableMask: measurementAvailableMask,
                timestampField: timestampField,
                fields: fields);
        }

        /// <summary>
        /// Text field order follows the document. ValueIndex and StatusIndex give the positions.
        /// </summary>
        private static IReadOnlyList<TextDatasetField> ParseTextDatasetFields(XElement elem)
        {
            return elem.Elements("TextDatasetField")
                .Select(ParseTextDatasetField)
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Unlike the binary case, StatusIndex is required here and has no default.
        /// </summary>
        private static TextDatasetField ParseTextDatasetField(XElement elem)
        {
            /// Name:   Unique identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid BinaryDatasetField");

            /// Element type:   Data type of this field element
            string type = (string)elem.Element("Type");
            if (type == null) throw new Exception("Invalid BinaryDatasetField");

            /// ElementCount:   Number of elements in this field
            int elementCount = (int?)elem.Element("ElementCount") ?? 1;

            /// ValueIndex:   Field value index
            int valueIndex = (int)elem.Element("ValueIndex");

            /// StatusIndex:   Field status index
            int statusIndex = (int)elem.Element("StatusIndex");

            // ElementCount defaults to 1 when absent.
            return new TextDatasetField(
                name: name,
                type: type,
                elementCount: elementCount,
                valueIndex: valueIndex,
                statusIndex: statusIndex);
        }

        // -----------------------------------------------
        // Measurement                                   -
        // -----------------------------------------------

        private static IReadOnlyList<Measurement> ParseMeasurements(XElement elem)
        {
            // Every child element must be a known measurement kind. Unlike configuration
            // parameters, unknown kinds are an error.
            return elem.Elements()
                .Select(ParseMeasurement)
                .ToList()
                .AsReadOnly();
        }

        /// Parses scalar or uniform sequence measurements
        private static Measurement ParseMeasurement(XElement elem)
        {
            // Dispatch is on the local name only.
            switch (elem.Name.LocalName)
            {
                case "ScalarMeasurement": return ParseScalarMeasurement(elem);
                case "UniformSequenceMeasurement": return ParseUniformSequenceMeasurement(elem);
                // An unrecognised measurement kind fails the whole parse.
                default: throw new Exception("Unknown Measurement type.");
            }
        }

        /// <summary>
        /// Name, Label and Unit are required. Range must contain Minimum and Maximum, and exactly
        /// one measurement source is taken.
        /// </summary>
        private static Measurement ParseScalarMeasurement(XElement elem)
        {
            /// Name:   Unique parameter identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid ScalarMeasurement");

            /// label:   Short textual description 						   (mand)
            string label = (string)elem.Element("Label");
            if (label == null) throw new Exception("Invalid ScalarMeasurement");

            /// units:   Units of the measurements (a string)					(mand)
            string unit = (string)elem.Element("Unit");
            if (unit == null) throw new Exception("Invalid ScalarMeasurement");

            /// Range:
            /// 
            ///   minimum:        Minimum allowed value                 (mand)
            XElement rangeElem = elem.Element("Range");
            // A missing Range element fails here with a null reference.
            decimal minimum = rangeElem.Element("Minimum").ParseFloatLikeDecimal();
            ///   maximum:        Maximum allowed value                 (mand)
            decimal maximum = rangeElem.Element("Maximum").ParseFloatLikeDecimal();

            /// executionTime:   Nominal execution time in seconds		       (mand)
            int executionTime = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));

            /// MeasurementSource: Source of the measurement data
            MeasurementSource measurementSource = ParseMeasurementSource(elem);

            /// Scaling factor
            decimal scalingFactor = elem.Element("ScalingFactor").ParseNullableFloatLikeDecimal() ?? 1;


            // ScalingFactor uses the float-like parser used elsewhere. When absent it defaults to 1.
            return new ScalarMeasurement(
                name: name,
                label: label,
                unit: unit,
                minimum: minimum,
                maximum: maximum,
                executionTime: executionTime,
                measurementSource: measurementSource,
                scalingFactor: scalingFactor);
        }

        /// <summary>
        /// Extends the scalar form with an X axis. UnitX and the three X field references are
        /// required.
        /// </summary>
        private static Measurement ParseUniformSequenceMeasurement(XElement elem)
        {
            /// Name:   Unique parameter identifier
            string name = (string)elem.Attribute("Name");
            if (name == null) throw new Exception("Invalid UniformSequenceMeasurement");

            /// label:   Short textual description 						   (mand)
            string label = (string)elem.Element("Label");
            if (label == null) throw new Exception("Invalid UniformSequenceMeasurement");

            /// units:   Units of the measurements (a string)					(mand)
            string unit = (string)elem.Element("Unit");
            if (unit == null) throw new Exception("Invalid UniformSequenceMeasurement");

            /// Range:
            /// 
            ///   minimum:        Minimum allowed value                 (mand)
            XElement rangeElem = elem.Element("Range");
            // A missing Range element fails here with a null reference.
            decimal minimum = rangeElem.Element("Minimum").ParseFloatLikeDecimal();
            ///   maximum:        Maximum allowed value                 (mand)
            decimal maximum = rangeElem.Element("Maximum").ParseFloatLikeDecimal();

            /// executionTime:   Nominal execution time in seconds		       (mand)
            int executionTime = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));

            /// MeasurementSource: Source of the measurement data
            MeasurementSource measurementSource = ParseMeasurementSource(elem);

            /// Scaling factor
            decimal scalingFactor = elem.Element("ScalingFactor").ParseNullableFloatLikeDecimal() ?? 1;

            /// UnitX
            string unitX = (string)elem.Element("UnitX");
            if (unitX == null) throw new Exception("Invalid UniformSequenceMeasurement");

            // XMinimum
            string xMinimumField = (string)elem.Element("XMinimum").Attribute("Field");
            // A missing XMinimum element throws a null reference before this check is reached. The
            // check only catches a missing Field attribute.
            if (xMinimumField == null) throw new Exception("Invalid UniformSequenceMeasurement");

            // XMaximum
            string xMaximumField = (string)elem.Element("XMaximum").Attribute("Field");
            if (xMaximumField == null) throw new Exception("Invalid UniformSequenceMeasurement");

            // XInterval
            string xIntervalField = (string)elem.Element("XInterval").Attribute("Field");
            if (xIntervalField == null) throw new Exception("Invalid UniformSequenceMeasurement");

            // ScalingFactor defaults to 1 when absent.
            return new UniformSequenceMeasurement(
                name: name,
                label: label,
                unit: unit,
                minimum: minimum,
                maximum: maximum,
                executionTime: executionTime,
                measurementSource: measurementSource,
                scalingFactor: scalingFactor,
                unitX: unitX,
                xMinimumField: xMinimumField,
                xMaximumField: xMaximumField,
                xIntervalField: xIntervalField);
        }

        // -----------------------------------------------
        // Measurement source                            -
        // -----------------------------------------------

        /// Parses measurement sources
        private static MeasurementSource ParseMeasurementSource(XElement elem)
        {
            // Determine type
            var bdsource = elem.Element("BinaryDatasetSource");
            // The order sets precedence: binary dataset, then single value, then text dataset. If
            // several are present, only the first one found is used.
            if (bdsource != null) return ParseBinaryDatasetSource(bdsource);

            if (elem.Element("SingleValueSource") is XElement svsource)
                return ParseSingleValueSource(svsource);

            if (elem.Element("TextDatasetSource") is XElement textsource)
                return ParseTextDatasetSource(textsource);

            // Every measurement needs one of the three sources.
            throw new Exception("Invalid MeasurementSource");
        }

        /// Parses a binary dataset measurement source
        private static MeasurementSource ParseBinaryDatasetSource(XElement elem)
        {
            string datasetName = (string)elem.Element("BinaryDatasetName");
            // The dataset name is only stored here and is not matched against the parsed datasets.
            if (datasetName == null) throw new Exception("Invalid BinaryDatasetSource");

            string fieldName = (string)elem.Element("FieldName");
            if (fieldName == null) throw new Exception("Invalid BinaryDatasetSource");

            // Both names are carried as strings and resolved elsewhere.
            return new BinaryDatasetSource(datasetName, fieldName);
        }

        /// Parses a single value measurement source
        private static MeasurementSource ParseSingleValueSource(XElement elem)
        {
            // Both masks use non-nullable casts, so MeasurementAvailableMask and StatusMask are
            // required.
            uint measurementAvailableMask =  (uint)elem.Element("MeasurementAvailableMask");

            string query = (string)elem.Element("Query");
            if (query == null) throw new Exception("Invalid SingleValueSource");

            string type = (string)elem.Element("Type"); 
            if (type == null) throw new Exception("Invalid SingleValueSource");

            // ElementCount defaults to 1, as for dataset fields.
            int elementCount = (int?)elem.Element("ElementCount") ?? 1;

            uint statusMask =  (uint)elem.Element("StatusMask");

            return new SingleValueSource(
                measurementAvailableMask: measurementAvailableMask,
                query: query,
                 type: type,
                elementCount: elementCount,
               statusMask: statusMask);
        }

        /// Parses a text dataset measurement source
        private static MeasurementSource ParseTextDatasetSource(XElement elem)
        {
            string datasetName = (string)elem.Element("TextDatasetName");
            if (datasetName == null) throw new Exception("Invalid TextDatasetSource");

            string fieldName = (string)elem.Element("FieldName");
            if (fieldName == null) throw new Exception("Invalid TextDatasetSource");

            // As with binary sources, the dataset and field names are carried unresolved.
            return new TextDatasetSource(datasetName, fieldName);
        }
    }
}
