/*
 * Covers the two ways a session reaches the current Session type: written by XmlSerializer and
 * read back, or parsed in the old format and converted by Upgrade. The round-trip test fills a
 * session with several of each polymorphic kind (config types, logging conditions, scales, graphs,
 * unit selections and applications). It then checks that each comes back as the same concrete
 * type, using Assert.IsType. The upgrade test parses a version 5 file under a culture that writes
 * a decimal comma, and checks which entries Upgrade keeps, fills in by lookup or drops. The XML
 * shapes themselves belong to the serializable types; these tests fix their observable behaviour.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Calrira.Sessions.Xml;
using Xunit;

namespace BrilaNo.Tests.SensorLibrary
{
    /// <summary>Session files: the current format written and read back, and an old file upgraded.</summary>
    public class SessionXmlTests
    {
        /// <summary>
        /// Each setting is built with a subclass whose type the serializer must record and restore,
        /// so a missing XmlInclude or a renamed element shows up here as a wrong or null type.
        /// </summary>
        [Fact]
        public void SessionIsWrittenAndReadBackWithEachKindOfSetting()
        {
            // Version is set to CurrentVersion; the check on the written root attribute below
            // expects that to serialize as "6".
            var session = new Session
            {
                Version = Session.CurrentVersion,
                Model = "5015",
                ModelFamily = "5010",
                Serial = "A123",
                Name = "Bench",
                SelectedMode = "Mode.AveragePower",
                GlobalConfigValues = { new ConfigValue { ID = "Configuration.Smoothing", Value = "Configuration.16", Type = new ConfigValueTypeChoice { Choices = new List<ConfigValueTypeChoice_Choice> { new ConfigValueTypeChoice_Choice { ID = "Configuration.16", Name = "16" } } } } },
                ModeSettings =
                {
                    new ModeSetting
                    {
                        // The mode ID matches SelectedMode, as the program stores them, though the
                        // round trip does not depend on that.
                        ID = "Mode.AveragePower",
                        LoggingOptions = new LoggingOptions
                        {
                            Interval = new LoggingInterval { Time = 2.5m, Unit = LoggingIntervalUnit.Minutes },
                            Condition = new LoggingConditionComparison { ReadingID = "Measurement.ForwardAveragePower", Comparison = LoggingConditionComparisonOperation.GreaterThan, Value = 10m, Unit = "Unit.Watts" },
                        },
                        ConfigValues = { new ConfigValue { ID = "Configuration.InputOffset", Value = "3", Type = new ConfigValueTypeRanged { Min = -300, Max = 300, AllowFraction = true } } },
                        ReadingOrder = { "Measurement.Match", "Measurement.ForwardAveragePower" },
                        ReadingSettings = { new ReadingSetting { ReadingID = "Measurement.ForwardAveragePower", MeterScale = new ScalingSettingCustom { Min = 0, Max = 50, Unit = "Unit.Watts" } } },
                        Graphs =
                        {
                            new BarGraphSettings { Name = "Bars", Readings = new List<string> { "Measurement.Match" }, Scale = new ScalingSettingFullScale(), UnitSelection = new UnitSelectionAutomaticUnit() },
                            new DataSetGraphSettings { Name = "Trace", Reading = "Measurement.PowerTimeSeries", Scale = new ScalingSettingAutomatic(), UnitSelection = new UnitSelectionUnit { Unit = "Unit.Milliwatts" }, Markers = new List<GraphMarker> { new GraphMarker { Value = 1.5 } } },
                        },
                    },
                },
                UnitSettings = { new UnitSetting { AppliedTo = new UnitApplicationReading { ReadingID = "Measurement.Match", UnitKind = "UnitKind.Match" }, Selection = new UnitSelectionUnit { Unit = "Unit.VSWR" } } },
            };

            // A new XmlSerializer for Session; both the write and the read use this one instance.
            var serializer = new XmlSerializer(typeof(Session));
            // A MemoryStream holds the written XML, so it can be read twice without touching disk.
            var stream = new MemoryStream();
            serializer.Serialize(stream, session);
            // Rewound before each read, because the write and the XDocument load both leave the
            // position at the end; without this the load and the deserialize would see no data.
            stream.Position = 0;
            // Reads the version attribute of the root element; a change to CurrentVersion must be
            // matched by this expected string.
            Assert.Equal("6", (string)XDocument.Load(stream).Root.Attribute("version"));
            stream.Position = 0;
            var read = (Session)serializer.Deserialize(stream);

            // Value tuples compare field by field, so one assertion covers all five identity
            // strings.
            Assert.Equal(("5015", "5010", "A123", "Bench", "Mode.AveragePower"), (read.Model, read.ModelFamily, read.Serial, read.Name, read.SelectedMode));
            // Assert.IsType checks the exact runtime type and returns the cast value, so this line
            // proves the Choice subclass survived and reads its choice name.
            Assert.Equal("16", Assert.IsType<ConfigValueTypeChoice>(read.GlobalConfigValues.Single().Type).Choices.Single().Name);
            var mode = read.ModeSettings.Single();
            Assert.Equal(LoggingIntervalUnit.Minutes, mode.LoggingOptions.Interval.Unit);
            Assert.Equal(10m, Assert.IsType<LoggingConditionComparison>(mode.LoggingOptions.Condition).Value);
            Assert.True(Assert.IsType<ConfigValueTypeRanged>(mode.ConfigValues.Single().Type).AllowFraction);
            Assert.Equal(new[] { "Measurement.Match", "Measurement.ForwardAveragePower" }, mode.ReadingOrder);
            Assert.Equal(50m, Assert.IsType<ScalingSettingCustom>(mode.ReadingSettings.Single().MeterScale).Max);
            // Graph order in the list survives the round trip: index 0 is the bar graph, index 1
            // the data set graph.
            Assert.IsType<ScalingSettingFullScale>(Assert.IsType<BarGraphSettings>(mode.Graphs[0]).Scale);
            var trace = Assert.IsType<DataSetGraphSettings>(mode.Graphs[1]);
            Assert.Equal("Unit.Milliwatts", Assert.IsType<UnitSelectionUnit>(trace.UnitSelection).Unit);
            Assert.Equal(1.5, trace.Markers.Single().Value);
            var unitSetting = read.UnitSettings.Single();
            Assert.Equal("Measurement.Match", Assert.IsType<UnitApplicationReading>(unitSetting.AppliedTo).ReadingID);
            // UnitKind is read through the base-typed AppliedTo, so it is a member shared by the
            // application types rather than one of UnitApplicationReading's own.
            Assert.Equal("UnitKind.Match", unitSetting.AppliedTo.UnitKind);
        }

        /// <summary>
        /// The old file holds one case of each decision Upgrade makes: a config with a unit entry
        /// and one without, a condition in milliwatts and one in an unknown unit, a working graph
        /// with a custom maximum, a saved data graph with no readings, and reading units for a kind
        /// and for one reading.
        /// </summary>
        private const string OldFile = @"<session version='5'>
  <sensor-model>5015</sensor-model><model-family>5010</model-family><sensor-serial>A123</sensor-serial><name>Bench</name><mode>Mode.AveragePower</mode>
  <sensor-configs>
    <sensor-config><id>Configuration.InputOffset</id><value>3</value></sensor-config>
    <sensor-config><id>Configuration.Unknown</id><value>1</value></sensor-config>
  </sensor-configs>
  <sensor-config-units><sensor-config-unit><id>Configuration.InputOffset</id><unit-kind-id>UnitKind.Decibel</unit-kind-id><unit-id>Unit.Decibel</unit-id></sensor-config-unit></sensor-config-units>
  <mode-settings>
    <mode-setting id='Mode.AveragePower'>
      <logging-options>
        <interval><time>30</time><unit>Seconds</unit></interval>
        <condition><reading><id>Measurement.ForwardAveragePower</id></reading><comparison>LessThan</comparison><value>250</value><value-unit>Unit.Milliwatts</value-unit></condition>
      </logging-options>
      <reading-order><reading-id>Measurement.Match</reading-id></reading-order>
      <reading-options><reading id='Measurement.ForwardAveragePower' unit-kind='UnitKind.Power'><meter-scale unit-id='Unit.Watts'>2.5</meter-scale></reading></reading-options>
      <working-graph><graph type='Graph.TimeGraph'><name>Time</name><unit-kind-id>UnitKind.Power</unit-kind-id><unit-id>Unit.Watts</unit-id>
        <scaling loader='com.velnoria.brilano.android.graphing.GraphScaling$Custom$'><maximum>20</maximum></scaling><reading><id>Measurement.ForwardAveragePower</id></reading></graph></working-graph>
      <saved-graphs>
        <graph type='Graph.DataGraph'><name>Empty</name><unit-kind-id>UnitKind.Power</unit-kind-id><unit-id>Unit.Watts</unit-id><scaling loader='x'/></graph>
      </saved-graphs>
    </mode-setting>
    <mode-setting id='Mode.CCDF'>
      <logging-options><condition><reading><id>Measurement.CCDFFactor</id></reading><comparison>GreaterThan</comparison><value>1</value><value-unit>Unit.Bogus</value-unit></condition></logging-options>
    </mode-setting>
  </mode-settings>
  <reading-units>
    <reading-unit><unit-kind-id>UnitKind.Power</unit-kind-id><automatic-unit/></reading-unit>
    <reading-unit><reading-id>Measurement.Match</reading-id><unit-kind-id>UnitKind.Match</unit-kind-id><unit-id>Unit.VSWR</unit-id></reading-unit>
  </reading-units>
</session>";

        [Fact]
        public void OldFileIsUpgradedToTheCurrentFormat()
        {
            // The old format has its own Session type and serializer; Upgrade maps that object
            // onto the current types.
            var old = (Calrira.Sessions.Xml.Old.Session)new XmlSerializer(typeof(Calrira.Sessions.Xml.Old.Session)).Deserialize(new StringReader(OldFile));
            // Upgraded on a machine whose culture writes a decimal comma.
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, a culture-dependent decimal.Parse reads "2.5" as 25, with the dot taken
            // as a group separator, so the 2.5m and 30m checks below fail if Upgrade parses with
            // the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Calrira.Sessions.Xml.Session session;
            // finally restores the thread's culture even when Upgrade throws, so later tests on
            // the same thread do not run under de-DE.
            try { session = old.Upgrade(); } finally { CultureInfo.CurrentCulture = culture; }

            Assert.Equal(("5015", "A123", "Mode.AveragePower"), (session.Model, session.Serial, session.SelectedMode));
            // A config without a unit entry is dropped.
            var config = session.GlobalConfigValues.Single();
            // The unit kind and unit come from the matching sensor-config-unit entry; the value is
            // kept as the text "3".
            Assert.Equal(("Configuration.InputOffset", "UnitKind.Decibel", "Unit.Decibel", "3"), (config.ID, config.UnitKind, config.Unit, config.Value));

            var average = session.ModeSettings[0];
            // The interval time of 30 is kept as decimal 30, and its Seconds unit is checked on
            // the next line.
            Assert.Equal(30m, average.LoggingOptions.Interval.Time);
            Assert.Equal(LoggingIntervalUnit.Seconds, average.LoggingOptions.Interval.Unit);
            // The condition's unit kind is looked up from its unit.
            var condition = Assert.IsType<LoggingConditionComparison>(average.LoggingOptions.Condition);
            // UnitKind.Power is not in the old condition; it is derived from Unit.Milliwatts, and
            // 250 stays in milliwatts without conversion.
            Assert.Equal(("Measurement.ForwardAveragePower", LoggingConditionComparisonOperation.LessThan, 250m, "UnitKind.Power", "Unit.Milliwatts"),
                (condition.ReadingID, condition.Comparison, condition.Value, condition.UnitKind, condition.Unit));
            Assert.Equal(new[] { "Measurement.Match" }, average.ReadingOrder);
            // The old reading option carried only a scale maximum with a unit id.
            var scale = Assert.IsType<ScalingSettingCustom>(average.ReadingSettings.Single().MeterScale);
            // The old meter scale has only a maximum (2.5 W), so the custom scale comes out with a
            // Min of 0.
            Assert.Equal((0m, 2.5m, "Unit.Watts"), (scale.Min, scale.Max, scale.Unit));
            // The working graph is kept with its custom scale; the data graph without readings is dropped.
            var graph = Assert.IsType<TimeGraphSettings>(average.Graphs.Single());
            Assert.Equal(new[] { "Measurement.ForwardAveragePower" }, graph.Readings);
            // The custom maximum of 20 is read through the same culture as the 2.5 above.
            Assert.Equal(20m, Assert.IsType<ScalingSettingCustom>(graph.Scale).Max);
            // The graph's old unit-id becomes an explicit unit selection rather than automatic.
            Assert.Equal("Unit.Watts", Assert.IsType<UnitSelectionUnit>(graph.UnitSelection).Unit);

            // A condition on an unknown unit cannot be kept.
            Assert.Null(session.ModeSettings[1].LoggingOptions.Condition);

            // The first reading-unit has no reading-id, so it applies to its whole kind; its
            // automatic-unit element becomes an automatic selection.
            Assert.IsType<UnitApplicationUnitKind>(session.UnitSettings[0].AppliedTo);
            Assert.IsType<UnitSelectionAutomaticUnit>(session.UnitSettings[0].Selection);
            // The second reading-unit names Measurement.Match, so it applies to that reading, with
            // VSWR as its fixed unit.
            Assert.Equal("Measurement.Match", Assert.IsType<UnitApplicationReading>(session.UnitSettings[1].AppliedTo).ReadingID);
            Assert.Equal("Unit.VSWR", Assert.IsType<UnitSelectionUnit>(session.UnitSettings[1].Selection).Unit);
        }
    }
}
