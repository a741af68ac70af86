/*
 * Builds a sensor for a network device reached over an HTTP sensor stream, driven by a JSON schema
 * that the device serves. CreateSensor fetches the schema, reads the identity strings by searching
 * its property groups for matching IDs, and requires a model and a model family. The sensor turns
 * each schema property with a "Measurement." ID and a recognised type into a loader. Loaders are
 * grouped by the URL their data comes from, so one read fetches each URL once. ReadValues parses
 * each group's document, walks each loader's property path, and builds results; status wrappers
 * fold the device's ErrorLevel into the reading status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary.Config;
using Calrira.Utilities;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Calrira.SensorLibrary.Sensors
{
  public class SensorCalriraNetworkDeviceFactory : ISensorFactory
  {
    /// <summary>
    /// Returns None without using the stream when it is not an HTTP stream. Otherwise it returns a
    /// sensor, or throws when the model or the model family cannot be read.
    /// </summary>
    public async Task<Utilities.Option<Sensor>> CreateSensor(SensorStream stream)
    {
      if (!(stream is SensorStream.HTTPSensorStream httpStream))
      {
        return Utilities.Option.None<Sensor>();
      }

      // The schema is fetched first because every later lookup, identity and measurement alike,
      // finds its URL and property path through it.
      var json = await httpStream.GET("CalriraNetworkDevice.json");
      var schema = JsonConvert.DeserializeObject<CalriraNetworkDeviceSchemaTypes.NetworkDataSchema>(json);

      // Each ReadStringById call issues its own GET for the owning group's URL. The four identity
      // reads can therefore make up to four requests, even when they all hit the same URL.
      var model = await ReadStringById(httpStream, schema, "DeviceInfo.ModelNumber");

      var modelFamily = await ReadStringById(httpStream, schema, "DeviceInfo.ModelFamily");

      var serialNumber = await ReadStringById(httpStream, schema, "DeviceInfo.SerialNumber");
      // Serial and firmware fall back to resource text; the model and the family have no fallback.
      if (serialNumber == null)
        serialNumber = Properties.Resources.SerialUnknown;

      var firmwareVersion = await ReadStringById(httpStream, schema, "DeviceInfo.FirmwareVersion");
      if (firmwareVersion == null)
        firmwareVersion = Properties.Resources.FirmwareVersionUnknown;

      // This check runs only after all four reads, so their requests have already been made when
      // it throws.
      if (model == null || modelFamily == null)
        throw new Errors.InvalidSensorDataException();

      return Utilities.Option.Some<Sensor>(new SensorCalriraNetworkDevice(httpStream, schema, model, modelFamily, serialNumber, firmwareVersion));
    }

    /// <summary>
    /// Scans the groups and their properties in schema order. The first property whose ID matches
    /// and whose type is a plain or wrapped string wins. A property with a matching ID but another
    /// type is skipped, and the search goes on. Returns null when no property matches, when the
    /// path is absent from the response, or when a wrapped value has no "Value" member.
    /// </summary>
    private static async Task<string> ReadStringById(SensorStream.HTTPSensorStream stream, CalriraNetworkDeviceSchemaTypes.NetworkDataSchema schema, string id)
    {
      foreach (var group in schema.PropertyGroups)
      {
        foreach (var dataObject in group.Properties)
        {
          if (dataObject.ID != id || (dataObject.Type != "String" && dataObject.Type != "ValueWithStatus[String]"))
            continue;

          // The group document is fetched only after a match, so groups without the ID cost no
          // request.
          var groupResponse = JObject.Parse(await stream.GET(group.URL));
          var value = LookupValueFromDataPath(groupResponse, dataObject.PropertyPath);
          // Handle "ValueWithStatus" typed values.
          if (dataObject.Type == "ValueWithStatus[String]")
            value = value?["Value"];
          return value?.Value<string>();
        }
      }

      return null;
    }

    /// <summary>
    /// Walks the path one key at a time: a string selects an object member and an integer selects
    /// an array element. For example, the path ["Data", 0, "Level"] resolves to
    /// root["Data"][0]["Level"]. It returns null as soon as an intermediate step is missing, and
    /// also when the last step is missing.
    /// </summary>
    private static JToken LookupValueFromDataPath(JToken value, IEnumerable<object> accessProperties)
    {
      foreach (var accessProperty in accessProperties)
      {
        if (value == null)
          return null;

        var accessKey = accessProperty;
        // Fix long/int type mismatch.
        if (accessKey is long)
          accessKey = (int)(long)accessKey;
        value = value[accessKey];
      }
      return value;
    }

    /// <summary>
    /// Exposes a single default mode. Its readings are those of every loader, listed in group order
    /// and then loader order.
    /// </summary>
    private class SensorCalriraNetworkDevice : Sensor
    {
      public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; } = new IEditableConfig[] { };
      public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; } = new IEditableConfig[] { };
      public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; } = new IDeviceFunction[] { };

      private readonly SensorStream.HTTPSensorStream stream;
      private readonly CalriraNetworkDeviceSchemaTypes.NetworkDataSchema schema;
      private readonly IReadOnlyList<UrlPathGroup> pathGroups;

      public SensorCalriraNetworkDevice(SensorStream.HTTPSensorStream httpStream, CalriraNetworkDeviceSchemaTypes.NetworkDataSchema schema, string model, string modelFamily, string serialNumber, string firmwareVersion)
      {
        stream = httpStream;
        this.schema = schema;
        Model = model;
        ModelFamily = new ModelFamily(modelFamily);
        Serial = serialNumber;
        FirmwareVersion = firmwareVersion;

        // Loader order inside each group follows the schema. Groups that end up with no usable
        // loader are dropped, so ReadValues never fetches their URLs.
        pathGroups = schema.PropertyGroups
          .Select(dataPath => new UrlPathGroup(dataPath.URL, dataPath.Properties.Select(JsonValueLoader.Create).Where(loader => loader != null).ToList()))
          .Where(group => group.Loaders.Count > 0)
          .ToList();
        // The readings are listed in the same group-then-loader order that ReadValues walks.
        // Result i therefore belongs to reading i.
        CurrentMode = new SensorMode(ModeIDs.Default, ModeNames.Default, pathGroups.SelectMany(group => group.Loaders).Select(loader => loader.Reading).ToList().AsReadOnly(), new IEditableConfig[] { }, new IDeviceFunction[] { });
        Modes = new[] { CurrentMode }.AsReadOnly();
      }

      public override string Model { get; }
      public override ModelFamily ModelFamily { get; }
      public override string Serial { get; }
      public override string FirmwareVersion { get; }
      public override double OffsetSettingValue { get; }
      public override int SmoothingSettingValue { get; }
      public override bool DataReady { get; set; } = false;

      public override SensorStream Stream => stream;

      public override SensorMode CurrentMode { get; }
      public override IReadOnlyList<SensorMode> Modes { get; }

      /// <summary>
      /// There is only one mode, so the argument is ignored and an already completed task is
      /// returned.
      /// </summary>
      public override Task SetCurrentMode(SensorMode mode)
      {
        return Task.FromResult(0);
      }

      public override async Task<IReadOnlyList<ReadingResult>> ReadValues()
      {
        // One timestamp, taken before any request, is shared by every result of this read.
        var timestamp = DateTime.Now;

        // The capacity equals the number of results, since each loader adds exactly one result.
        var results = new List<ReadingResult>(CurrentMode.Readings.Count);
        foreach (var group in pathGroups)
        {
          var root = await FetchJson(group.UrlPath);

          // Any failure in a group, whether here, in the fetch or in a loader, aborts the whole
          // read, so no partial list is returned.
          if (root == null)
            throw new Errors.InvalidSensorDataException();

          foreach (var jsonValueLoader in group.Loaders)
            results.Add(jsonValueLoader.ReadingResultFor(root, timestamp));
        }

        return results;
      }

      /// <summary>
      /// JObject.Parse throws if the response body is not a JSON object.
      /// </summary>
      private async Task<JObject> FetchJson(string urlPath)
      {
        var json = await stream.GET(urlPath);
        return JObject.Parse(json);
      }

      /// <summary>
      /// Pairs a URL with the loaders whose values live in the document at that URL.
      /// </summary>
      private sealed class UrlPathGroup
      {
        public UrlPathGroup(string urlPath, IReadOnlyList<JsonValueLoader> loaders)
        {
          UrlPath = urlPath;
          Loaders = loaders;
        }

        public string UrlPath { get; }
        public IReadOnlyList<JsonValueLoader> Loaders { get; }
      }

      /// <summary>
      /// Maps one schema property to one Reading and extracts its value from the parsed document of
      /// its group.
      /// </summary>
      private abstract class JsonValueLoader
      {
        public abstract Reading Reading { get; }
        public abstract IEnumerable<object> AccessProperties { get; }

        public ReadingResult ReadingResultFor(JObject urlPathGroupObject, DateTime timestamp)
        {
          // A missing path is an error here, unlike in ReadStringById, where it yields null.
          var value = LookupValueFromDataPath(urlPathGroupObject, AccessProperties);
          if (value == null)
            throw new Errors.InvalidSensorDataException();
          // Starts at Normal. Status wrappers can only lower it from here.
          return ReadingResultForTokenValue(value, timestamp, ReadingStatus.Normal);
        }

        /// <summary>
        /// The status argument carries the worst status found so far by any enclosing wrappers.
        /// </summary>
        public abstract ReadingResult ReadingResultForTokenValue(JToken value, DateTime timestamp, ReadingStatus status);

        /// <summary>
        /// Returns null for IDs without the "Measurement." prefix and for unlisted types. Any
        /// exception while building is swallowed and also gives null, so one malformed property
        /// drops only its own reading.
        /// </summary>
        public static JsonValueLoader Create(CalriraNetworkDeviceSchemaTypes.Property dataObject)
        {
          try
          {
            if (!dataObject.ID.StartsWith("Measurement."))
              return null;

            switch (dataObject.Type)
            {
              case "Double":
                return CreateDoubleLoader(dataObject);
              case "ValueWithStatus[Double]":
                return CreateValueWithStatusLoader(CreateDoubleLoader(dataObject));
              case "String":
                return CreateStringLoader(dataObject);
              case "ValueWithStatus[String]":
                return CreateValueWithStatusLoader(CreateStringLoader(dataObject));
              case "UniformSequence":
                return CreateUniformSequenceLoader(dataObject);
              case "ValueWithStatus[UniformSequence]":
                return CreateValueWithStatusLoader(CreateUniformSequenceLoader(dataObject));
              case "ValueWithStatus[Alarm]":
                return CreateValueWithStatusLoader(CreateAlarmLoader(dataObject));
              default:
                return null;
            }
          }
          catch
          {
            return null;
          }
        }

        /// <summary>
        /// A property with no unit is treated as "Unit.None".
        /// </summary>
        private static NumUnit FindUnit(string unit)
        {
          return UnitKind.FindUnitForAnyUnitKind(new UnitID(unit ?? "Unit.None"));
        }

        private static JsonValueLoader CreateDoubleLoader(CalriraNetworkDeviceSchemaTypes.Property dataObject)
        {
          // The property path is copied into a list, so it can be enumerated again on every read.
          return new JsonValueLoaderDouble(new Reading.DoubleReading(new ReadingID(dataObject.ID), dataObject.Name, FindUnit(dataObject.Unit)), dataObject.PropertyPath.ToList(), (double)dataObject.MaxValue);
        }

        private static JsonValueLoader CreateStringLoader(CalriraNetworkDeviceSchemaTypes.Property dataObject)
        {
          return new JsonValueLoaderString(new Reading.StringReading(new ReadingID(dataObject.ID), dataObject.Name), dataObject.PropertyPath.ToList());
        }

        private static JsonValueLoader CreateUniformSequenceLoader(CalriraNetworkDeviceSchemaTypes.Property dataObject)
        {
          // Takes two units: one for the sequence values and one for the x axis.
          return new JsonValueLoaderUniformSequence(new Reading.DoubleArrayReading(new ReadingID(dataObject.ID), dataObject.Name, FindUnit(dataObject.Unit), FindUnit(dataObject.XAxisUnit)), dataObject.PropertyPath.ToList(), (double)dataObject.MaxValue);
        }

        private static JsonValueLoader CreateAlarmLoader(CalriraNetworkDeviceSchemaTypes.Property dataObject)
        {
          return new JsonValueLoaderAlarm(new Reading.StringReading(new ReadingID(dataObject.ID), dataObject.Name), dataObject.PropertyPath.ToList());
        }

        /// <summary>
        /// Passes a null through, so a wrapped type whose inner loader failed is dropped as well.
        /// </summary>
        private static JsonValueLoader CreateValueWithStatusLoader(JsonValueLoader loader)
        {
          if (loader == null)
            return null;
          return new JsonValueLoaderWithStatus(loader);
        }
      }

      /// <summary>
      /// The property path leads to a wrapper object with "Value" and "ErrorLevel" members. The
      /// wrapped loader reads "Value", and the level adjusts the status.
      /// </summary>
      private sealed class JsonValueLoaderWithStatus : JsonValueLoader
      {
        private readonly JsonValueLoader loader;

        public JsonValueLoaderWithStatus(JsonValueLoader loader)
        {
          this.loader = loader;
        }

        public override Reading Reading => loader.Reading;
        public override IEnumerable<object> AccessProperties => loader.AccessProperties;

        public override ReadingResult ReadingResultForTokenValue(JToken value, DateTime timestamp, ReadingStatus status)
        {
          var innerValue = value["Value"];
          var errorLevel = value["ErrorLevel"].Value<string>();

          // For example, an incoming status of Normal with ErrorLevel "WarningHigh" reaches the
          // inner loader as Questionable.
          return loader.ReadingResultForTokenValue(innerValue, timestamp, ReadingStatusHelpers.WorseStatus(ParseErrorLevel(errorLevel), status));
        }

        private ReadingStatus ParseErrorLevel(string errorLevel)
        {
          // Any level not listed, including null, maps to Alarm, so an unknown level never reads as
          // Normal.
          switch (errorLevel)
          {
            case "Normal":
              return ReadingStatus.Normal;
            case "Warning":
            case "WarningHigh":
            case "WarningLow":
            case "NotSet":
              return ReadingStatus.Questionable;
            default:
              return ReadingStatus.Alarm;
          }
        }
      }

      private sealed class JsonValueLoaderString : JsonValueLoader
      {
        private readonly Reading.StringReading reading;

        public JsonValueLoaderString(Reading.StringReading reading, IEnumerable<object> accessProperties)
        {
          this.reading = reading;
          AccessProperties = accessProperties;
        }

        public override Reading Reading => reading;
        public override IEnumerable<object> AccessProperties { get; }

        public override ReadingResult ReadingResultForTokenValue(JToken value, DateTime timestamp, ReadingStatus status)
        {
          // A token that cannot convert to a string makes the whole read throw.
          return new ReadingResult.StringResult(reading, value.Value<string>(), timestamp, status);
        }
      }

      private sealed class JsonValueLoaderDouble : JsonValueLoader
      {
        private readonly Reading.DoubleReading reading;
        /// <summary>
        /// The MaxValue from the schema, passed along with every result.
        /// </summary>
        private readonly double maxValue;

        public JsonValueLoaderDouble(Reading.DoubleReading reading, IEnumerable<object> accessProperties, double maxValue)
        {
          this.reading = reading;
          this.maxValue = maxValue;
          AccessProperties = accessProperties;
        }

        public override Reading Reading => reading;
        public override IEnumerable<object> AccessProperties { get; }

        public override ReadingResult ReadingResultForTokenValue(JToken value, DateTime timestamp, ReadingStatus status)
        {
          // A value that cannot convert to a double throws and aborts ReadValues.
          return new ReadingResult.DoubleResult(reading, value.Value<double>(), maxValue, timestamp, status);
        }
      }

      private sealed class JsonValueLoaderUniformSequence : JsonValueLoader
      {
        private readonly Reading.DoubleArrayReading reading;
        private readonly double maxValue;

        public JsonValueLoaderUniformSequence(Reading.DoubleArrayReading reading, IEnumerable<object> accessProperties, double maxValue)
        {
          this.reading = reading;
          this.maxValue = maxValue;
          AccessProperties = accessProperties;
        }

        public override Reading Reading => reading;
        public override IEnumerable<object> AccessProperties { get; }

        public override ReadingResult ReadingResultForTokenValue(JToken value, DateTime timestamp, ReadingStatus status)
        {
          // The token is mapped onto UniformSequenceData, and its data set, x-axis start and
          // x-axis interval are passed on to the result.
          var data = value.ToObject<CalriraNetworkDeviceSchemaTypes.UniformSequenceData>();
          return new ReadingResult.DoubleArrayResult(reading, data.DataSet, maxValue, data.XAxisStart, data.XAxisInterval, timestamp, status);
        }
      }

      /// <summary>
      /// Created only through the "ValueWithStatus[Alarm]" type, so it always runs inside a status
      /// wrapper that supplies the status.
      /// </summary>
      private sealed class JsonValueLoaderAlarm : JsonValueLoader
      {
        private readonly Reading.StringReading reading;

        public JsonValueLoaderAlarm(Reading.StringReading reading, IEnumerable<object> accessProperties)
        {
          this.reading = reading;
          AccessProperties = accessProperties;
        }

        public override Reading Reading => reading;
        public override IEnumerable<object> AccessProperties { get; }

        public override ReadingResult ReadingResultForTokenValue(JToken value, DateTime timestamp, ReadingStatus status)
        {
          // The alarm token's content is ignored. The message comes only from the status, so a
          // Normal status (ErrorLevel "Normal") yields the OK message and anything else the alarmed
          // message.
          var message = status == ReadingStatus.Normal ? Properties.Resources.AlarmMessage_OK : Properties.Resources.AlarmMessage_Alarmed;
          // The status is passed on unchanged, so the result carries the same status that chose
          // the message.
          return new ReadingResult.StringResult(reading, message, timestamp, status);
        }
      }
    }
  }
}
