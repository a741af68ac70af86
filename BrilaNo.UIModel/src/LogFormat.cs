/*
 * Turns a sensor's state and its measurements into compact JSON strings for a log. CreateLogHeader
 * describes the sensor once: its current mode's readings and all of its settings. CreateLogEntry
 * records one batch of results with a timestamp. Readings and results are subclass hierarchies, so
 * each one is converted by calling its Visit method with a nested visitor that picks the JSON
 * shape for its concrete type. The two visitors hold no state, so one instance of each is kept in
 * a static field and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrilaNo.UIModel
{
    static class LogFormat
    {
        /// <summary>
        /// Reads CurrentMode once so the readings, the mode id and the mode settings all come from
        /// the same mode object. Settings list the global configs first and then the mode's
        /// configs, and duplicate ids are not merged.
        /// </summary>
        public static string CreateLogHeader(SensorBase sensor, DateTime time)
        {
            var mode = sensor.CurrentMode;

            // Formatting.None writes the header with no indentation or line breaks.
            return new JObject
            {
                { "model", sensor.Model },
                { "serialNumber", sensor.Serial },
                { "created", FormatDate(time) },
                { "readings", new JArray(
                    from reading in mode.Readings select ReadingToJson(reading)) },
                { "mode", mode.ID.ID },
                { "settings", new JArray(from config in sensor
                                            .GlobalConfigs.Concat(mode.Configs)
                    select ConfigToJson(config)) }
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The timestamp is written as a plain integer exactly as passed, and an empty results
        /// sequence yields an empty results array.
        /// </summary>
        public static string CreateLogEntry(IEnumerable<ReadingResult> results, int timestamp)
        {
            return new JObject
            {
                { "results", new JArray(
                    from result in results select ResultToJson(result)) },
                { "timestamp", timestamp }
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The config serializes its own value, in its own unit.
        /// </summary>
        static JObject ConfigToJson(IEditableConfig config)
        {
            return new JObject
            {
                { "id", config.ID.ID },
                { "name", config.Name },
                { "value", config.SerializeValue(config.Unit) }
            };
        }

        static JObject ReadingToJson(Reading reading)
        {
            return reading.Visit(readingToJsonConverter);
        }

        /// <summary>
        /// The invariant "s" pattern gives yyyy-MM-ddTHH:mm:ss with no fraction and no time zone,
        /// whatever the machine's culture or time.Kind.
        /// </summary>
        static string FormatDate(DateTime time)
        {
            return time.ToString("s", CultureInfo.InvariantCulture);
        }

        static JObject ResultToJson(ReadingResult result)
        {
            return result.Visit(resultToJsonConverter);
        }

        static readonly ReadingToJsonConverter readingToJsonConverter
            = new ReadingToJsonConverter();

        static readonly ResultToJsonConverter resultToJsonConverter
            = new ResultToJsonConverter();

        sealed class ReadingToJsonConverter
            : IReadingVisitor<JObject>
        {
            public JObject VisitDoubleReading(Reading.DoubleReading reading)
            {
                return new JObject
                    { { "id", reading.ID.ID },
                      { "name", reading.Name },
                      { "readingType", "DoubleReading" },
                      { "unit", reading.Unit.ID.ID }};
            }

            public JObject VisitDoubleArrayReading(Reading.DoubleArrayReading reading)
            {
                return new JObject
                    { { "id", reading.ID.ID },
                      { "name", reading.Name },
                      { "readingType", "DoubleArrayReading" },
                      { "unit", reading.Unit.ID.ID },
                      { "xUnit", reading.XUnit.ID.ID }};
            }

            /// <summary>
            /// String readings carry no unit, unlike the two numeric reading kinds.
            /// </summary>
            public JObject VisitStringReading(Reading.StringReading reading)
            {
                return new JObject
                    { { "id", reading.ID.ID },
                      { "name", reading.Name },
                      { "readingType", "StringReading" }};
            }
        }

        sealed class ResultToJsonConverter
            : IReadingResultVisitor<JObject>
        {
            public JObject VisitDoubleResult(ReadingResult.DoubleResult result)
            {
                return new JObject
                    { { "reading", result.Reading.ID.ID },
                      { "value", result.Value },
                      { "maxValue", result.MaxValue }};
            }

            /// <summary>
            /// The array values are written as a JSON array, together with the result's x-axis
            /// start and interval.
            /// </summary>
            public JObject VisitDoubleArrayResult(ReadingResult.DoubleArrayResult result)
            {
                return new JObject
                    { { "reading", result.Reading.ID.ID },
                      { "value", new JArray(result.Value) },
                      { "maxValue", result.MaxValue },
                      { "xAxisStart", result.XAxisStart },
                      { "xAxisInterval", result.XAxisInterval }};
            }

            public JObject VisitStringResult(ReadingResult.StringResult result)
            {
                return new JObject
                    { { "reading", result.Reading.ID.ID },
                      { "value", result.Value }};
            }
        }
    }
}
