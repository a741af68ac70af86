/*
 * Defines the current session XML schema as classes for XmlSerializer. Session is the root, and it
 * holds global config values, per-mode settings and unit settings. Properties that can hold
 * several concrete types list one XmlElement or XmlArrayItem per subclass, so the element name
 * decides which class is created. Each abstract base exposes a generic Visit method, and each
 * subclass calls the matching method on a visitor interface, so callers can branch on the concrete
 * type without casts. The Old namespace builds these objects from the earlier layout.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml {
    [XmlType, XmlRoot("session")]
    public sealed class Session {
        [XmlAttribute("version")]
        public uint Version { get; set; }

        [XmlElement("model")]
        public string Model { get; set; }

        [XmlElement("model-family")]
        public string ModelFamily { get; set; }

        [XmlElement("serial")]
        public string Serial { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("selected-mode")]
        public string SelectedMode { get; set; }

        [XmlArray("global-config-values"), XmlArrayItem("config-value")]
        public List<ConfigValue> GlobalConfigValues { get; set; } = new List<ConfigValue>();

        [XmlArray("mode-settings"), XmlArrayItem("mode-setting")]
        public List<ModeSetting> ModeSettings { get; set; } = new List<ModeSetting>();

        [XmlArray("unit-settings"), XmlArrayItem("unit-setting")]
        public List<UnitSetting> UnitSettings { get; set; } = new List<UnitSetting>();

        /// <summary>
        /// Being static and get-only, this value is never written to or read from XML. The version
        /// attribute holds whatever the file itself carried.
        /// </summary>
        public static uint CurrentVersion { get; } = 6;
    }

    [XmlType]
    public sealed class ConfigValue {
        [XmlElement("id")]
        public string ID { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("unit-kind")]
        public string UnitKind { get; set; }

        [XmlElement("unit")]
        public string Unit { get; set; }

        [XmlElement("value")]
        public string Value { get; set; }

        /// <summary>
        /// The element name picks the subclass. A &lt;choice-type&gt; element creates a
        /// ConfigValueTypeChoice, &lt;ranged-type&gt; a ConfigValueTypeRanged, and
        /// &lt;string-type&gt; a ConfigValueTypeString. With none of them present, Type stays null.
        /// </summary>
        [XmlElement("choice-type", typeof(ConfigValueTypeChoice))]
        [XmlElement("ranged-type", typeof(ConfigValueTypeRanged))]
        [XmlElement("string-type", typeof(ConfigValueTypeString))]
        public ConfigValueType Type { get; set; }
    }

    [XmlType]
    public abstract class ConfigValueType {
        /// <summary>
        /// Double dispatch: each subclass overrides this to call its own visitor method, so one
        /// visitor class handles every config type.
        /// </summary>
        public abstract TResult Visit<TResult>(IConfigValueTypeVistor<TResult> visitor);

        /// <summary>
        /// The internal constructor keeps subclasses to this assembly, so the three mapped element
        /// names cover every possible type.
        /// </summary>
        internal ConfigValueType() {
        }
    }

    [XmlType]
    public sealed class ConfigValueTypeChoice_Choice {
        [XmlElement("id")]
        public string ID { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }
    }

    [XmlType]
    public sealed class ConfigValueTypeChoice : ConfigValueType {
        /// <summary>
        /// XmlElement on a list writes each &lt;choice&gt; directly inside the type element, with
        /// no wrapping array element.
        /// </summary>
        [XmlElement("choice")]
        public List<ConfigValueTypeChoice_Choice> Choices { get; set; }

        public override TResult Visit<TResult>(IConfigValueTypeVistor<TResult> visitor) =>
            visitor.VisitChoiceValue(this);
    }

    [XmlType]
    public sealed class ConfigValueTypeRanged : ConfigValueType {
        /// <summary>
        /// Min, Max and AllowFraction keep their defaults (0, 0 and false) when their elements are
        /// absent.
        /// </summary>
        [XmlElement("min")]
        public decimal Min { get; set; }

        [XmlElement("max")]
        public decimal Max { get; set; }

        [XmlElement("allow-fraction")]
        public bool AllowFraction { get; set; }

        public override TResult Visit<TResult>(IConfigValueTypeVistor<TResult> visitor) =>
            visitor.VisitRangedValue(this);
    }

    [XmlType]
    public sealed class ConfigValueTypeString : ConfigValueType {
        /// <summary>
        /// MaxLength is 0 when the element is absent, because the serializer leaves unset
        /// properties at their defaults.
        /// </summary>
        [XmlElement("max-length")]
        public int MaxLength { get; set; }

        public override TResult Visit<TResult>(IConfigValueTypeVistor<TResult> visitor) =>
            visitor.VisitStringValue(this);
    }

    [XmlType]
    public sealed class ModeSetting {
        [XmlAttribute("id")]
        public string ID { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("logging-options")]
        public LoggingOptions LoggingOptions { get; set; }

        [XmlArray("config-values"), XmlArrayItem("config-value")]
        public List<ConfigValue> ConfigValues { get; set; } = new List<ConfigValue>();

        [XmlArray("reading-order"), XmlArrayItem("reading")]
        public List<string> ReadingOrder { get; set; } = new List<string>();

        [XmlArray("reading-settings"), XmlArrayItem("reading-setting")]
        public List<ReadingSetting> ReadingSettings { get; set; } = new List<ReadingSetting>();

        /// <summary>
        /// Each item's element name picks its class, and list order follows document order. For
        /// example, &lt;graphs&gt;&lt;bar-graph/&gt;&lt;dataset-graph/&gt;&lt;/graphs&gt; yields a
        /// BarGraphSettings followed by a DataSetGraphSettings.
        /// </summary>
        [XmlArray("graphs"),
            XmlArrayItem("bar-graph", typeof(BarGraphSettings)),
            XmlArrayItem("time-graph", typeof(TimeGraphSettings)),
            XmlArrayItem("dataset-graph", typeof(DataSetGraphSettings))]
        public List<GraphSettings> Graphs { get; set; } = new List<GraphSettings>();
    }

    [XmlType]
    public sealed class LoggingOptions {
        [XmlElement("interval")]
        public LoggingInterval Interval { get; set; }

        /// <summary>
        /// Only a &lt;condition-comparison&gt; element is mapped, so LoggingConditionComparison is
        /// the only subclass read from XML. Without that element, Condition is null.
        /// </summary>
        [XmlElement("condition-comparison", typeof(LoggingConditionComparison))]
        public LoggingCondition Condition { get; set; }
    }

    [XmlType]
    public sealed class LoggingInterval {
        [XmlElement("time")]
        public decimal Time { get; set; }

        [XmlElement("unit")]
        public LoggingIntervalUnit Unit { get; set; }
    }

    [XmlType]
    public abstract class LoggingCondition {
        public abstract TResult Visit<TResult>(ILoggingConditionVisitor<TResult> visitor);

        internal LoggingCondition() {
        }
    }

    [XmlType]
    public sealed class LoggingConditionComparison : LoggingCondition {
        [XmlElement("reading")]
        public string ReadingID { get; set; }

        [XmlElement("comparison")]
        public LoggingConditionComparisonOperation Comparison { get; set; }

        /// <summary>
        /// The threshold Value is expressed in its own UnitKind and Unit, which are stored beside
        /// it.
        /// </summary>
        [XmlElement("value")]
        public decimal Value { get; set; }

        [XmlElement("value-unit-kind")]
        public string UnitKind { get; set; }

        [XmlElement("value-unit")]
        public string Unit { get; set; }

        public override TResult Visit<TResult>(ILoggingConditionVisitor<TResult> visitor) => visitor.VisitComparison(this);
    }

    [XmlType]
    public sealed class ReadingSetting {
        /// <summary>
        /// The reading ID, name, unit and unit kind are written as attributes of
        /// &lt;reading-setting&gt;. The X-axis unit fields and the scale are child elements.
        /// </summary>
        [XmlAttribute("reading")]
        public string ReadingID { get; set; }

        [XmlAttribute("name")]
        public string ReadingName { get; set; }

        [XmlAttribute("unit")]
        public string Unit { get; set; }

        [XmlAttribute("unit-kind")]
        public string UnitKind { get; set; }

        [XmlElement("x-unit-kind")]
        public string XUnitKind { get; set; }

        [XmlElement("x-unit")]
        public string XUnit { get; set; }

        /// <summary>
        /// Same three-way element mapping as the graph scales. MeterScale is null when none of the
        /// three elements is present.
        /// </summary>
        [XmlElement("automatic-scaling", typeof(ScalingSettingAutomatic))]
        [XmlElement("full-scale", typeof(ScalingSettingFullScale))]
        [XmlElement("custom-scale", typeof(ScalingSettingCustom))]
        public ScalingSetting MeterScale { get; set; }
        
        [XmlElement("type")]
        public ReadingSettingType Type {get;set;}
    }

    [XmlType]
    public abstract class ScalingSetting {
        public abstract TResult Visit<TResult>(IScalingSettingVisitor<TResult> visitor);
    }

    /// <summary>
    /// This subclass carries no data, so an empty &lt;automatic-scaling/&gt; element is enough to
    /// select it. ScalingSettingFullScale works the same way with &lt;full-scale/&gt;.
    /// </summary>
    [XmlType]
    public sealed class ScalingSettingAutomatic : ScalingSetting {
        public override TResult Visit<TResult>(IScalingSettingVisitor<TResult> visitor) => visitor.VisitAutomaticScaling(this);
    }

    [XmlType]
    public sealed class ScalingSettingFullScale : ScalingSetting {
        public override TResult Visit<TResult>(IScalingSettingVisitor<TResult> visitor) => visitor.VisitFullScale(this);
    }

    /// <summary>
    /// Holds an explicit range with its unit. The old-format upgrade fills it with Min 0 and Max
    /// taken from the meter-scale text.
    /// </summary>
    [XmlType]
    public sealed class ScalingSettingCustom : ScalingSetting {
        [XmlElement("max")]
        public decimal Max { get; set; }

        [XmlElement("min")]
        public decimal Min { get; set; }

        [XmlElement("unit")]
        public string Unit { get; set; }

        public override TResult Visit<TResult>(IScalingSettingVisitor<TResult> visitor) => visitor.VisitCustomScale(this);
    }

    [XmlType]
    public sealed class UnitSetting {
        /// <summary>
        /// AppliedTo chooses the target: &lt;applied-to-reading&gt; targets one reading, and
        /// &lt;applied-to-unitkind&gt; targets every reading of a unit kind. Selection then picks
        /// an automatic or a fixed unit for that target.
        /// </summary>
        [XmlElement("applied-to-reading", typeof(UnitApplicationReading))]
        [XmlElement("applied-to-unitkind", typeof(UnitApplicationUnitKind))]
        public UnitApplication AppliedTo { get; set; }

        [XmlElement("automatic-unit", typeof(UnitSelectionAutomaticUnit))]
        [XmlElement("unit", typeof(UnitSelectionUnit))]
        public UnitSelection Selection { get; set; }
    }

    [XmlType]
    public abstract class UnitApplication {
        /// <summary>
        /// Abstract, so each subclass stores UnitKind itself and re-declares the same element
        /// mapping on its override.
        /// </summary>
        [XmlElement("unit-kind")]
        public abstract string UnitKind { get; set; }

        public abstract TResult Visit<TResult>(IUnitApplicationVisitor<TResult> visitor);

        internal UnitApplication() {
        }
    }

    [XmlType]
    public sealed class UnitApplicationReading : UnitApplication {
        /// <summary>
        /// A reading target carries both the reading ID and its unit kind. The unit-kind target
        /// carries only the unit kind.
        /// </summary>
        [XmlElement("reading")]
        public string ReadingID { get; set; }

        [XmlElement("unit-kind")]
        public override string UnitKind { get; set; }

        public override TResult Visit<TResult>(IUnitApplicationVisitor<TResult> visitor) => visitor.VisitReading(this);
    }

    [XmlType]
    public sealed class UnitApplicationUnitKind : UnitApplication {
        [XmlElement("unit-kind")]
        public override string UnitKind { get; set; }

        public override TResult Visit<TResult>(IUnitApplicationVisitor<TResult> visitor) => visitor.VisitUnitKind(this);
    }

    [XmlType]
    public abstract class UnitSelection {
        public abstract TResult Visit<TResult>(IUnitSelectionVisitor<TResult> visitor);

        internal UnitSelection() {
        }
    }

    [XmlType]
    public sealed class UnitSelectionAutomaticUnit : UnitSelection {
        public override TResult Visit<TResult>(IUnitSelectionVisitor<TResult> visitor) => visitor.VisitAutomaticUnit(this);
    }

    [XmlType]
    public sealed class UnitSelectionUnit : UnitSelection {
        /// <summary>
        /// XmlText makes the unit ID the text content of the &lt;unit&gt; element itself rather
        /// than a child element.
        /// </summary>
        [XmlText]
        public string Unit { get; set; }

        public override TResult Visit<TResult>(IUnitSelectionVisitor<TResult> visitor) => visitor.VisitUnit(this);
    }

    [XmlType]
    public abstract class GraphSettings {
        public abstract TResult Visit<TResult>(IGraphSettingVisitor<TResult> visitor);

        internal GraphSettings() {
        }
    }

    /// <summary>
    /// Bar and time graphs have identical fields. They differ only in their element name in the
    /// graphs list and in the visitor method they call.
    /// </summary>
    [XmlType]
    public sealed class BarGraphSettings : GraphSettings {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("unit-kind")]
        public string UnitKindID { get; set; }

        /// <summary>
        /// Readings has no initializer, so it stays null unless it is set in code or read from a
        /// &lt;readings&gt; element.
        /// </summary>
        [XmlArray("readings"), XmlArrayItem("reading")]
        public List<string> Readings { get; set; }

        [XmlElement("automatic-scaling", typeof(ScalingSettingAutomatic))]
        [XmlElement("full-scale", typeof(ScalingSettingFullScale))]
        [XmlElement("custom-scale", typeof(ScalingSettingCustom))]
        public ScalingSetting Scale { get; set; }

        [XmlElement("automatic-unit", typeof(UnitSelectionAutomaticUnit))]
        [XmlElement("unit", typeof(UnitSelectionUnit))]
        public UnitSelection UnitSelection { get; set; }

        public override TResult Visit<TResult>(IGraphSettingVisitor<TResult> visitor) => visitor.VisitBarGraph(this);
    }

    [XmlType]
    public sealed class TimeGraphSettings : GraphSettings {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("unit-kind")]
        public string UnitKindID { get; set; }

        [XmlArray("readings"), XmlArrayItem("reading")]
        public List<string> Readings { get; set; }

        [XmlElement("automatic-scaling", typeof(ScalingSettingAutomatic))]
        [XmlElement("full-scale", typeof(ScalingSettingFullScale))]
        [XmlElement("custom-scale", typeof(ScalingSettingCustom))]
        public ScalingSetting Scale { get; set; }

        [XmlElement("automatic-unit", typeof(UnitSelectionAutomaticUnit))]
        [XmlElement("unit", typeof(UnitSelectionUnit))]
        public UnitSelection UnitSelection { get; set; }

        public override TResult Visit<TResult>(IGraphSettingVisitor<TResult> visitor) => visitor.VisitTimeGraph(this);
    }

    [XmlType]
    public sealed class DataSetGraphSettings : GraphSettings {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("unit-kind")]
        public string UnitKindID { get; set; }

        /// <summary>
        /// A data set graph shows a single reading, stored as one ID rather than a list.
        /// </summary>
        [XmlElement("reading")]
        public string Reading { get; set; }

        [XmlElement("automatic-scaling", typeof(ScalingSettingAutomatic))]
        [XmlElement("full-scale", typeof(ScalingSettingFullScale))]
        [XmlElement("custom-scale", typeof(ScalingSettingCustom))]
        public ScalingSetting Scale { get; set; }

        [XmlElement("automatic-unit", typeof(UnitSelectionAutomaticUnit))]
        [XmlElement("unit", typeof(UnitSelectionUnit))]
        public UnitSelection UnitSelection { get; set; }

        [XmlArray("markers"), XmlArrayItem("marker")]
        public List<GraphMarker> Markers { get; set; }

        public override TResult Visit<TResult>(IGraphSettingVisitor<TResult> visitor) => visitor.VisitDataSetGraph(this);
    }

    [XmlType]
    public sealed class GraphMarker {
        /// <summary>
        /// With no XML attribute, the serializer writes this as a child element named "Value" by
        /// default.
        /// </summary>
        public double Value { get; set; }
    }
}
