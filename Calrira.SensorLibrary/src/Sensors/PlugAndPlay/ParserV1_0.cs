/*
 * Parses a version 1.0 plug-and-play XML instrument description into a BInstrument by walking the
 * tree from the root through configuration parameters, functions, modes, measurements and binary
 * datasets. Each Parse method reads one element, converts its children with XElement casts or the
 * float-like decimal helpers, and passes the values to a model constructor. Missing required
 * names, labels or units raise a plain Exception, while configuration entries lacking Query or
 * Command, or of an unknown kind, are dropped. Datasets are declared inside each mode but gathered
 * into one flat list on the instrument. All methods are static and share no state.
 */
using Calrira.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    static class ParserV1_0
    {
        /// <summary>
        /// Keeps only the text after the last dot and puts a space wherever a lowercase letter is
        /// directly followed by an uppercase one, so "Sensor.SampleRate" becomes "Sample Rate".
        /// Runs of capitals are not split: "ABCValue" stays as it is.
        /// </summary>
        static string ConvertNameToLabel(string name)
        {
            string lastPart = name.Split('.').Last();
            return Regex.Replace(lastPart, "([a-z])([A-Z])", "$1 $2");
        }

        /// <summary>
        /// Entry point, given the root element. Every section it reads (Timestamp,
        /// ConfigurationParameters, Functions, Modes) must be present, because the helpers call
        /// methods on the element they receive and a null one throws.
        /// </summary>
        public static BInstrument ParseBInstrument(XElement elem)
        {
            string pnpXmlRevision = (string)elem.Element("PnPXMLRevision");
            CalibrationStatus calibrationStatus = ParseCalibrationStatus(elem);
            Timestamp timestamp = ParseTimestamp(elem.Element("Timestamp"));
            IReadOnlyList<ConfigurationParameter> configParameters = ParseConfigurationParameters(elem.Element("ConfigurationParameters"));
            IReadOnlyList<DeviceFunction> deviceFunctions = ParseDeviceFunctions(elem.Element("Functions"));
            // Each mode is parsed together with the datasets declared under it, and the pairs are
            // split below into the instrument's mode list and one concatenated dataset list.
            IReadOnlyList<Tuple<Mode, IEnumerable<BinaryDataset>>> modeAndDatasetsPairs = ParseModes(elem.Element("Modes"));
            ReadOnlyCollection<Mode> modes = modeAndDatasetsPairs.Select(pair => pair.Item1).ToList().AsReadOnly();
            // The dataset sequences are lazy, so this ToList is where every Dataset element is
            // actually parsed, and where a malformed one throws.
            ReadOnlyCollection<BinaryDataset> binaryDatasets = modeAndDatasetsPairs.SelectMany(pair => pair.Item2).ToList().AsReadOnly();
            return new BInstrument(
                pnpXmlRevision: pnpXmlRevision,
                calibrationStatus: calibrationStatus,
                timestamp: timestamp,
                configurationParameters: configParameters,
                deviceFunctions: deviceFunctions,
                modes: modes,
                binaryDatasets: binaryDatasets,
                textDatasets: new TextDataset[0]
            );
        }

        /// <summary>
        /// Reads direct children of the root element, not of a nested section. The uint casts throw
        /// if the mask or OK value element is missing, while a missing query simply gives null.
        /// </summary>
        static CalibrationStatus ParseCalibrationStatus(XElement elem)
        {
            string query = (string)elem.Element("CalibrationStatusQuery");
            uint mask = (uint)elem.Element("CalibrationStatusMask");
            uint okValue = (uint)elem.Element("CalibrationStatusOkValue");
            return new CalibrationStatus(
                query: query,
                mask: mask,
                okValue: okValue
            );
        }

        /// <summary>
        /// Receives the Timestamp element itself, and the IsRelative cast throws if that attribute
        /// is absent. Resolution goes through the same float-like decimal helper used for ranges
        /// and values.
        /// </summary>
        static Timestamp ParseTimestamp(XElement elem)
        {
            decimal resolutionSeconds = elem.Attribute("Resolution").ParseFloatLikeDecimal();
            bool isRelative = (bool)elem.Attribute("IsRelative");
            return new Timestamp(resolution: resolutionSeconds, isRelative: isRelative);
        }

        /// <summary>
        /// Children of an unknown kind, and incomplete ones, come back as null and are filtered
        /// out, so the list can be shorter than the element's child count and keeps document order.
        /// </summary>
        static IReadOnlyList<ConfigurationParameter> ParseConfigurationParameters(XElement elem)
        {
            return (
                from param in elem.Elements().Select(ParseConfigurationParameter).Where(param => param != null)
                select param
            ).ToList().AsReadOnly();
        }

        static ConfigurationParameter ParseConfigurationParameter(XElement elem)
        {
            switch (elem.Name.LocalName)
            {
                case "ScalarConfiguration":
                    return ParseScalarConfiguration(elem);

                case "BooleanConfiguration":
                    return ParseBooleanConfiguration(elem);

                case "DiscreteConfiguration":
                    return ParseDiscreteConfiguration(elem);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Missing Query or Command drops the entry quietly, whereas a missing Name or Unit aborts
        /// the whole parse. Range must exist, or reading Minimum throws. ScalingFactor falls back
        /// to 1 when the nullable helper yields no value.
        /// </summary>
        static ConfigurationParameter ParseScalarConfiguration(XElement elem)
        {
            string query = (string)elem.Element("Query");
            if (query == null) return null;
            string command = (string)elem.Element("Command");
            if (command == null) return null;
            string name = (string)elem.Attribute("Name") ?? throw new Exception("Invalid ScalarConfiguration");
            // The ExecutionTime text is turned by PnPHelpers.ParseTimespan into an int, which is
            // passed on as the execution time in milliseconds.
            int executionTimeMs = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));
            string unit = (string)elem.Element("Unit") ?? throw new Exception("Invalid ScalarConfiguration");
            decimal value = elem.Element("Value").ParseFloatLikeDecimal();
            var range = elem.Element("Range");
            decimal valueMin = range.Element("Minimum").ParseFloatLikeDecimal();
            decimal valueMax = range.Element("Maximum").ParseFloatLikeDecimal();
            decimal scalingFactor = elem.Element("ScalingFactor").ParseNullableFloatLikeDecimal() ?? 1;
            return new ScalarConfiguration(
                name: name,
                label: ConvertNameToLabel(name),
                executionTime: executionTimeMs,
                query: query,
                command: command,
                unit: unit,
                value: value,
                minimum: valueMin,
                maximum: valueMax,
                scalingFactor: scalingFactor
            );
        }

        /// <summary>
        /// Follows the same drop-or-throw rules as the scalar case. The Enabled cast to bool throws
        /// when that element is missing.
        /// </summary>
        static ConfigurationParameter ParseBooleanConfiguration(XElement elem)
        {
            string query = (string)elem.Element("Query");
            if (query == null) return null;
            string command = (string)elem.Element("Command");
            if (command == null) return null;
            string name = (string)elem.Attribute("Name") ?? throw new Exception("Invalid BooleanConfiguration");
            int executionTimeMs = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));
            bool enabled = (bool)elem.Element("Enabled");
            return new BooleanConfiguration(
                name: name,
                label: ConvertNameToLabel(name),
                executionTime: executionTimeMs,
                query: query,
                command: command,
                enabled: enabled
            );
        }

        /// <summary>
        /// Same drop-or-throw rules as the other configuration kinds, and the Selected element with
        /// its nested DiscreteParameterValue is required.
        /// </summary>
        static ConfigurationParameter ParseDiscreteConfiguration(XElement elem)
        {
            string query = (string)elem.Element("Query");
            if (query == null) return null;
            string command = (string)elem.Element("Command");
            if (command == null) return null;
            string name = (string)elem.Attribute("Name") ?? throw new Exception("Invalid DiscreteConfiguration");
            int executionTimeMs = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));
            // Only the Name of the selected value is kept, but the value is fully parsed first, so
            // a selected entry without Label or CommandValue still throws.
            string selected = ParseDiscreteParameterValue(elem.Element("Selected").Element("DiscreteParameterValue")).Name;
            // Values from every Allowable element are concatenated in document order into one
            // read-only list.
            var allowable = elem.Elements("Allowable")?.SelectMany(allowableElem => allowableElem.Elements("DiscreteParameterValue")).Select(ParseDiscreteParameterValue).ToList().AsReadOnly();
            return new DiscreteConfiguration(
                name: name,
                label: ConvertNameToLabel(name),
                executionTime: executionTimeMs,
                query: query,
                command: command,
                selectedParameterName: selected,
                allowableParameters: allowable
            );
        }

        /// <summary>
        /// Name, Label and CommandValue are all required. ResponseValue is optional and turns into
        /// the tolerance computed below.
        /// </summary>
        static DiscreteParameterValue ParseDiscreteParameterValue(XElement elem)
        {
            string name = (string)elem.Attribute("Name") ?? throw new Exception("Invalid DiscreteParameterValue");
            string label = (string)elem.Element("Label") ?? throw new Exception("Invalid DiscreteParameterValue");
            string commandValue = (string)elem.Element("CommandValue") ?? throw new Exception("Invalid DiscreteParameterValue");
            decimal? responseError = ParseDiscreteParameterValueResponseError(elem.Element("ResponseValue"), commandValue);
            return new DiscreteParameterValue(
                name: name,
                label: label,
                commandValue: commandValue,
                responseError: responseError
            );
        }

        /// <summary>
        /// Returns null when no ResponseValue element exists. Otherwise CommandValue must parse as
        /// an invariant-culture number, or decimal.Parse throws. Example: command "5" and response
        /// 5.2 give |5.2 - 5| * 10 + 0.0000001 = 2.0000001. The small constant keeps the result
        /// above zero even when response and command are equal.
        /// </summary>
        static decimal? ParseDiscreteParameterValueResponseError(XElement elem, string commandValue)
        {
            if (elem == null) return null;
            decimal expectedResponseValue = decimal.Parse(commandValue, NumberStyles.Float, CultureInfo.InvariantCulture);
            return Math.Abs(elem.ParseFloatLikeDecimal() - expectedResponseValue) * 10 + 0.0000001M;
        }

        /// <summary>
        /// Only Function children are read, and the element passed in must exist. The same routine
        /// serves the instrument level and each mode.
        /// </summary>
        static IReadOnlyList<DeviceFunction> ParseDeviceFunctions(XElement elem)
        {
            return (
                from subElem in elem.Elements("Function")
                select ParseDeviceFunction(subElem)
            ).ToList().AsReadOnly();
        }

        /// <summary>
        /// Name, Label and Command are required, and ExecutionTime goes through the same timespan
        /// helper as the configuration parameters.
        /// </summary>
        static DeviceFunction ParseDeviceFunction(XElement elem)
        {
            string name = (string)elem.Attribute("Name") ?? throw new Exception("Invalid Function");
            string label = (string)elem.Element("Label") ?? throw new Exception("Invalid Function");
            int executionTimeMs = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));
            string command = (string)elem.Element("Command") ?? throw new Exception("Invalid Function");
            return new DeviceFunction(
                name: name,
                label: label,
                executionTime: executionTimeMs,
                command: command
            );
        }

        /// <summary>
        /// The list keeps document order, so the order of modes and of the flattened datasets
        /// follows the XML.
        /// </summary>
        static IReadOnlyList<Tuple<Mode, IEnumerable<BinaryDataset>>> ParseModes(XElement elem)
        {
            return (
                from subElem in elem.Elements("Mode")
                select ParseMode(subElem)
            ).ToList().AsReadOnly();
        }


        /// <summary>
        /// A Name attribute is required. Functions, ConfigurationParameters and Measurements must
        /// be present, because their parsers dereference the element, while Datasets may be absent.
        /// </summary>
        static Tuple<Mode, IEnumerable<BinaryDataset>> ParseMode(XElement elem)
        {
            string name = (string)elem.Attribute("Name") ?? throw new Exception("Invalid Mode");
            // A missing EnableCommand gives an empty option. The init command is always empty
            // in this format.
            var enableCommand = Option.Create((string)elem.Element("EnableCommand"));
            // Each mode has its own functions and configuration parameters, parsed by the same
            // routines as the instrument-level ones, with the same filtering.
            var deviceFunctions = ParseDeviceFunctions(elem.Element("Functions"));
            var configParameters = ParseConfigurationParameters(elem.Element("ConfigurationParameters"));
            var measurements = ParseMeasurements(elem.Element("Measurements"));
            // Not materialised here. The sequence is parsed only when ParseBInstrument flattens
            // it.
            var binaryDatasets = ParseDatasets(elem.Element("Datasets"));
            Mode mode = new Mode(
                name: name,
                label: ConvertNameToLabel(name),
                enableCommand: enableCommand,
                initCommand: Option.None<string>(),
                functions: deviceFunctions,
                configurationParameters: configParameters,
                measurements: measurements
                );
            // The datasets travel beside the mode rather than inside it, because the Mode
            // constructor takes no dataset list.
            return Tuple.Create(mode, binaryDatasets);
        }

        /// <summary>
        /// Unlike configuration parameters, an unrecognised child element here aborts the whole
        /// parse rather than being skipped.
        /// </summary>
        static IReadOnlyList<Measurement> ParseMeasurements(XElement elem)
        {
            return (
                from measurement in elem.Elements().Select(ParseMeasurement)
                select measurement
            ).ToList().AsReadOnly();
        }

        static Measurement ParseMeasurement(XElement elem)
        {
            switch (elem.Name.LocalName)
            {
                case "ScalarMeasurement":
                    return ParseScalarMeasurement(elem);

                case "UniformSequenceMeasurement":
                    return ParseUniformSequenceMeasurement(elem);

                default:
                    throw new Exception("Unknown Measurement type.");
            }
        }

        /// <summary>
        /// The value is located by dataset name and field name only. Nothing here checks that such
        /// a dataset or field exists among the parsed datasets.
        /// </summary>
        static Measurement ParseScalarMeasurement(XElement elem)
        {
            string name = (string)elem.Attribute("Name") ?? throw new Exception("Invalid ScalarMeasurement");
            string unit = (string)elem.Element("Unit") ?? throw new Exception("Invalid ScalarMeasurement");
            var range = elem.Element("Range");
            decimal valueMin = range.Element("Minimum").ParseFloatLikeDecimal();
            decimal valueMax = range.Element("Maximum").ParseFloatLikeDecimal();
            int executionTimeMs = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));
            string datasetName = (string)elem.Element("DatasetName") ?? throw new Exception("Invalid ScalarMeasurement");
            string fieldName = (string)elem.Element("FieldName") ?? throw new Exception("Invalid ScalarMeasurement");
            // An absent ScalingFactor defaults to 1, the same as for scalar configurations.
            decimal scalingFactor = elem.Element("ScalingFactor").ParseNullableFloatLikeDecimal() ?? 1;
            return new ScalarMeasurement(
                name: name,
                label: ConvertNameToLabel(name),
                unit: unit,
                minimum: valueMin,
                maximum: valueMax,
                executionTime: executionTimeMs,
                measurementSource: new BinaryDatasetSource(datasetName, fieldName),
                scalingFactor: scalingFactor
            );
        }

        /// <summary>
        /// Reads the same fields as a scalar measurement plus an x-axis unit and three x-axis
        /// references.
        /// </summary>
        static Measurement ParseUniformSequenceMeasurement(XElement elem)
        {
            string name = (string)elem.Attribute("Name") ?? throw new Exception("Invalid UniformSequenceMeasurement");
            string unit = (string)elem.Element("Unit") ?? throw new Exception("Invalid UniformSequenceMeasurement");
            var range = elem.Element("Range");
            decimal valueMin = range.Element("Minimum").ParseFloatLikeDecimal();
            decimal valueMax = range.Element("Maximum").ParseFloatLikeDecimal();
            int executionTimeMs = PnPHelpers.ParseTimespan((string)elem.Element("ExecutionTime"));
            string datasetName = (string)elem.Element("DatasetName") ?? throw new Exception("Invalid ScalarMeasurement");
            string fieldName = (string)elem.Element("FieldName") ?? throw new Exception("Invalid ScalarMeasurement");
            decimal scalingFactor = elem.Element("ScalingFactor").ParseNullableFloatLikeDecimal() ?? 1;
            string unitX = (string)elem.Element("UnitX") ?? throw new Exception("Invalid UniformSequenceMeasurement");
            // XMinimum, XMaximum and XInterval do not hold numbers. Each names, through its Field
            // attribute, a dataset field, and the element itself must exist or reading the
            // attribute throws.
            string xMinimumFieldName = (string)elem.Element("XMinimum").Attribute("Field") ?? throw new Exception("Invalid UniformSequenceMeasurement");
            string xMaximumFieldName = (string)elem.Element("XMaximum").Attribute("Field") ?? throw new Exception("Invalid UniformSequenceMeasurement");
            string xIntervalFieldName = (string)elem.Element("XInterval").Attribute("Field") ?? throw new Exception("Invalid UniformSequenceMeasurement");
            return new UniformSequenceMeasurement(
                name: name,
                label: ConvertNameToLabel(name),
                unit: unit,
                minimum: valueMin,
                maximum: valueMax,
                executionTime: executionTimeMs,
                measurementSource: new BinaryDatasetSource(datasetName, fieldName),
                scalingFactor: scalingFactor,
                unitX: unitX,
                xMinimumField: xMinimumFieldName,
                xMaximumField: xMaximumFieldName,
                xIntervalField: xIntervalFieldName
            );
        }

        /// <summary>
        /// A missing Datasets element gives an empty sequence instead of an error. The result is
        /// lazy, and each enumeration parses the elements again.
        /// </summary>
        static IEnumerable<BinaryDataset> ParseDatasets(XElement elem)
        {
            return elem?.Elements("Dataset").Select(ParseBinaryDataset) ?? Enumerable.Empty<BinaryDataset>();
        }

        static BinaryDataset ParseBinaryDataset(XElement elem)
        {
            string name = (string)elem.Attribute("Name") ?? throw new Exception("Invalid BinaryDataset");
            string query = (string)elem.Element("Query") ?? throw new Exception("Invalid BinaryDataset");
            // Length and MeasurementAvailableMask are required, since the non-nullable casts throw
            // when the element is missing.
            int length = (int)elem.Element("Length");
            uint measurementAvailableMask = (uint)elem.Element("MeasurementAvailableMask");
            // Timestamp is reached with a null-conditional, so a missing element and a missing
            // Field attribute both end in the same "Invalid BinaryDataset" exception.
            string timestampFieldName = (string)elem.Element("Timestamp")?.Attribute("Field") ?? throw new Exception("Invalid BinaryDataset");
            IReadOnlyList<BinaryDatasetField> fields = ParseDatasetFields(elem.Element("Fields"));
            return new BinaryDataset(
                name: name,
                query: query,
                length: length,
                measurementAvailableMask: measurementAvailableMask,
                timestampField: timestampFieldName,
                fields: fields
            );
        }

        /// <summary>
        /// Only DatasetField children are read, in document order, and the Fields element must be
        /// present.
        /// </summary>
        static IReadOnlyList<BinaryDatasetField> ParseDatasetFields(XElement elem)
        {
            return (
                from subElem in elem.Elements("DatasetField")
                select ParseDatasetField(subElem)
            ).ToList().AsReadOnly();
        }

        static BinaryDatasetField ParseDatasetField(XElement elem)
        {
            string name = (string)elem.Attribute("Name") ?? throw new Exception("Invalid BinaryDatasetField");
            string type = (string)elem.Element("Type") ?? throw new Exception("Invalid BinaryDatasetField");
            // ElementCount defaults to 1 when absent, whereas ValueOffset and StatusOffset are
            // required and their int casts throw without them.
            int elementCount = (int?)elem.Element("ElementCount") ?? 1;
            int valueOffset = (int)elem.Element("ValueOffset");
            int statusOffset = (int)elem.Element("StatusOffset");
            return new BinaryDatasetField(
                name: name,
                type: type,
                elementCount: elementCount,
                valueOffset: valueOffset,
                statusOffset: statusOffset
            );
        }
    }
}
