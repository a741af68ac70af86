/*
 * Reads session XML written in the older layout and converts it into the current
 * Calrira.Sessions.Xml model. The entry point is Session.Upgrade, which calls Upgrade on each
 * nested object in turn. The session-level SensorConfigUnits table is passed down to every
 * SensorConfig, both global and per mode, so that each value can pick up its unit kind and unit by
 * matching ID. Parts that cannot be converted come back as null. Graphs and global config values
 * filter those nulls out; optional single elements simply stay null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml.Old {
    [XmlType, XmlRoot("session")]
    public sealed class Session {
        [XmlAttribute("version")]
        public uint Version { get; set; }

        [XmlElement("sensor-model")]
        public string Model { get; set; }

        [XmlElement("model-family")]
        public string ModelFamily { get; set; }

        [XmlElement("sensor-serial")]
        public string Serial { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("mode")]
        public string Mode { get; set; }

        /// <summary>
        /// Config entries carry only an ID and a raw value. Their unit information lives in the
        /// separate SensorConfigUnits list and is joined to them by ID during Upgrade.
        /// </summary>
        [XmlArray("sensor-configs"), XmlArrayItem("sensor-config")]
        public List<SensorConfig> SensorConfigs { get; set; } = new List<SensorConfig>();

        [XmlArray("sensor-config-units"), XmlArrayItem("sensor-config-unit")]
        public List<SensorConfigUnit> SensorConfigUnits { get; set; } = new List<SensorConfigUnit>();

        [XmlArray("mode-settings"), XmlArrayItem("mode-setting")]
        public List<ModeSetting> ModeSettings { get; set; } = new List<ModeSetting>();

        [XmlArray("reading-units"), XmlArrayItem("reading-unit")]
        public List<ReadingUnitMapEntry> UnitSettings { get; set; } = new List<ReadingUnitMapEntry>();

        /// <summary>
        /// Version is copied exactly as read and is not set to Xml.Session.CurrentVersion. Mode
        /// becomes SelectedMode. A global config whose ID has no entry in SensorConfigUnits is
        /// dropped. For example, configs "a" and "b" with a unit entry only for "a" give one
        /// GlobalConfigValue.
        /// </summary>
        public Xml.Session Upgrade() => new Xml.Session {
            Version = Version,
            Model = Model,
            ModelFamily = ModelFamily,
            Serial = Serial,
            Name = Name,
            GlobalConfigValues = (from config in SensorConfigs
                                  select config.Upgrade(SensorConfigUnits)).Where(config => config != null).ToList(),
            SelectedMode = Mode,
            ModeSettings = (from mode in ModeSettings
                            select mode.Upgrade(SensorConfigUnits)).ToList(),
            UnitSettings = (from unitSetting in UnitSettings
                            select unitSetting.Upgrade()).ToList(),
        };
    }

    public sealed class SensorConfig {
        [XmlElement("id")]
        public string ID { get; set; }

        [XmlElement("value")]
        public string Value { get; set; }

        /// <summary>
        /// Takes the first unit entry whose ID equals this ID, using ordinal, case-sensitive string
        /// comparison, so later duplicates are ignored. For example, for ID "a" with entries ("a",
        /// k1, u1) and ("a", k2, u2), the result gets UnitKind k1 and Unit u1. With no match it
        /// returns null. Name and Type on the new ConfigValue stay unset.
        /// </summary>
        public ConfigValue Upgrade(List<SensorConfigUnit> sensorConfigUnits) {
            var unitInfo = sensorConfigUnits.FirstOrDefault(configUnit => configUnit.ID == ID);
            if (unitInfo == null)
                return null;
            return new ConfigValue {
                ID = ID,
                UnitKind = unitInfo.UnitKindId,
                Unit = unitInfo.UnitId,
                Value = Value
            };
        }
    }

    public sealed class SensorConfigUnit {
        [XmlElement("id")]
        public string ID { get; set; }

        [XmlElement("unit-kind-id")]
        public string UnitKindId { get; set; }

        [XmlElement("unit-id")]
        public string UnitId { get; set; }
    }

    public sealed class ModeSetting {
        [XmlAttribute("id")]
        public string ID { get; set; }

        [XmlArray("sensor-configs"), XmlArrayItem("sensor-config")]
        public List<SensorConfig> SensorConfigs { get; set; } = new List<SensorConfig>();

        [XmlElement("logging-options")]
        public LoggingOptions LoggingOptions { get; set; }

        [XmlArray("reading-order"), XmlArrayItem("reading-id")]
        public List<string> ReadingOrder { get; set; } = new List<string>();

        [XmlArray("reading-options"), XmlArrayItem("reading")]
        public List<ReadingOptions> ReadingOptions { get; set; } = new List<ReadingOptions>();

        /// <summary>
        /// Because this is XmlElement rather than XmlArray, each &lt;working-graph&gt; element
        /// appears directly under the mode setting with no wrapper. Each one wraps at most one
        /// &lt;graph&gt;.
        /// </summary>
        [XmlElement("working-graph")]
        public List<WorkingGraph> WorkingGraphs { get; set; } = new List<WorkingGraph>();

        [XmlArray("saved-graphs"), XmlArrayItem("graph")]
        public List<GraphData> SavedGraphs { get; set; } = new List<GraphData>();

        /// <summary>
        /// Graphs are built from the working graphs first, then the saved graphs, keeping document
        /// order. A working graph with no inner &lt;graph&gt;, and any graph whose Upgrade returns
        /// null, is dropped. For example, two working graphs (one empty) plus one saved graph of an
        /// unknown type give one graph. ReadingOrder is assigned as the same list instance, not a
        /// copy.
        /// </summary>
        public Xml.ModeSetting Upgrade(List<SensorConfigUnit> sensorConfigUnits) => new Xml.ModeSetting {
            ID = ID,

            ConfigValues = (from config in SensorConfigs
                            select config.Upgrade(sensorConfigUnits)).ToList(),

            ReadingOrder = ReadingOrder,

            ReadingSettings = (from readingOpt in ReadingOptions
                               select readingOpt.Upgrade()).ToList(),

            Graphs = (from graph in WorkingGraphs.Select(graph => graph.Graph).Concat(SavedGraphs)
                      select graph?.Upgrade()).Where(graph => graph != null).ToList(),

            LoggingOptions = LoggingOptions?.Upgrade()
        };
    }

    public class ReadingOptions {
        [XmlAttribute("id")]
        public string ReadingID { get; set; }

        [XmlAttribute("unit-kind")]
        public string UnitKindID { get; set; }

        [XmlElement("meter-scale")]
        public ReadingOptionsMeterScale MeterScale { get; set; }

        /// <summary>
        /// ReadingName, Unit and the X-axis fields of the new ReadingSetting stay unset. MeterScale
        /// is null when the element is absent or its text cannot be parsed.
        /// </summary>
        public ReadingSetting Upgrade() => new ReadingSetting {
            ReadingID = ReadingID,
            UnitKind = UnitKindID,
            MeterScale = MeterScale?.Upgrade(),
        };
    }

    public class ReadingOptionsMeterScale {
        [XmlAttribute("unit-id")]
        public string UnitID { get; set; }

        [XmlText]
        public string Value { get; set; }

        /// <summary>
        /// The element text becomes the upper bound of a custom scale that starts at zero. For
        /// example, text "12.5" gives Max 12.5, Min 0 and Unit set to UnitID. Parsing uses the
        /// invariant culture, so the result does not depend on the machine's locale. Missing or
        /// non-numeric text throws, and the catch turns that into null.
        /// </summary>
        public ScalingSetting Upgrade() {
            try {
                return new ScalingSettingCustom {
                    Unit = UnitID,
                    Max = decimal.Parse(Value, CultureInfo.InvariantCulture),
                    Min = decimal.Zero,
                };
            } catch {
                return null;
            }
        }
    }

    public sealed class WorkingGraph {
        [XmlElement("graph")]
        public GraphData Graph { get; set; }
    }

    public sealed class GraphData {
        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("unit-kind-id")]
        public string UnitKindId { get; set; }

        [XmlElement("unit-id")]
        public string UnitId { get; set; }

        [XmlElement("scaling")]
        public SerializedGraphScaling Scaling { get; set; }

        [XmlElement("reading")]
        public List<SerializedReading> Readings { get; set; }

        /// <summary>
        /// Type must match one of the three strings exactly, including case. Any other value gives
        /// null. Any exception while building, such as a null Readings list, is caught and also
        /// gives null, and ModeSetting.Upgrade then drops the graph.
        /// </summary>
        public GraphSettings Upgrade() {
            try {
                switch (Type) {
                    case "Graph.BarGraph":
                        return new BarGraphSettings {
                            Name = Name,
                            UnitKindID = UnitKindId,
                            UnitSelection = new UnitSelectionUnit { Unit = UnitId },
                            Readings = (from reading in Readings
                                        select reading.ID).ToList(),
                            Scale = Scaling.Upgrade(UnitId),
                        };
                    case "Graph.TimeGraph":
                        return new TimeGraphSettings {
                            Name = Name,
                            UnitKindID = UnitKindId,
                            UnitSelection = new UnitSelectionUnit { Unit = UnitId },
                            Readings = (from reading in Readings
                                        select reading.ID).ToList(),
                            Scale = Scaling.Upgrade(UnitId),
                        };
                    // A data set graph keeps only the first reading ID. For example, readings r1
                    // and r2 give Reading "r1". An empty list makes First throw, so the graph
                    // becomes null.
                    case "Graph.DataGraph":
                        return new DataSetGraphSettings {
                            Name = Name,
                            UnitKindID = UnitKindId,
                            UnitSelection = new UnitSelectionUnit { Unit  = UnitId},
                            Reading = (from reading in Readings
                                       select reading.ID).First(),
                            Scale = Scaling.Upgrade(UnitId),
                        };
                    default:
                        return null;
                }
            } catch {
                return null;
            }
        }
    }

    public sealed class LoggingOptions {
        [XmlElement("interval")]
        public LoggingOptionsInterval Interval { get; set; }

        [XmlElement("condition")]
        public ConditionReadingComparison Condition { get; set; }

        /// <summary>
        /// A missing interval or condition element stays null in the result instead of failing the
        /// whole upgrade.
        /// </summary>
        public Xml.LoggingOptions Upgrade() => new Xml.LoggingOptions {
            Interval = Interval?.Upgrade(),
            Condition = Condition?.Upgrade(),
        };
    }
}
