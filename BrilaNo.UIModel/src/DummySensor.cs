/*
 * Stands in for a sensor when no device is attached, building everything from a saved session. The
 * constructor reads the session's XML, turns each mode setting into a SensorMode with its readings
 * and configs, turns the global config values into editable configs, and selects the session's
 * chosen mode. Configs are made by a visitor over the config value type, and all of them share
 * this sensor's AsyncLock. ReadValues then yields placeholder results for the current mode, built
 * by a second visitor over each reading, and SetCurrentMode switches which mode those results come
 * from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrilaNo.CommonResources;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Sensors;
using Calrira.Sessions.Xml;
using Calrira.Utilities;
using Nito.AsyncEx;

namespace BrilaNo.UIModel
{
	public sealed class DummySensor : SensorBase
    {
        /// <summary>
        /// Empty arrays rather than null, so callers can enumerate these lists without a check.
        /// </summary>
        public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; } = new IDeviceFunction[0];
        /// <summary>
        /// No device is behind these: no offset or smoothing, and no plug-and-play configs.
        /// </summary>
        public override double OffsetSettingValue { get; }
        public override int SmoothingSettingValue { get; }
        public override bool DataReady { get; set; }
        public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; } = new IEditableConfig[0];

        public DummySensor(SessionModelBase session)
        {
            SessionModel = session;
            // For a serial session the model name comes from that session; for any other session,
            // or when that name is null, the model family's name is used instead.
            Model = (session is SessionModelSerial ? ((SessionModelSerial) session).Model : null) ?? session.ModelFamily.Name;
            ModelFamily = session.ModelFamily;

            // Same fallback as the model: a non-serial session, or a serial session with a null
            // serial, gets the library's unknown-serial resource text.
            Serial = (session is SessionModelSerial ? ((SessionModelSerial)session).Serial : null) ?? Calrira.SensorLibrary.Sensors.Properties.Resources.SerialUnknown;

            Session sessionXml = session.GetSession();

            // Keyed by mode ID so the selected mode can be looked up after the loop;
            // Dictionary.Add throws ArgumentException if two mode settings share an ID.
            Dictionary<string, SensorMode> modes = new Dictionary<string, SensorMode>();
            foreach (ModeSetting mode in sessionXml.ModeSettings)
            {
                modes.Add(mode.ID, CreateMode(mode));
            }
            Modes = modes.Values.ToList().AsReadOnly();

            // Global configs go through the same CreateConfig path as per-mode configs, so they
            // also share this sensor's lock.
            GlobalConfigs = sessionXml.GlobalConfigValues.Select(CreateConfig).ToList().AsReadOnly();

            // Must run after the loop fills the dictionary; throws KeyNotFoundException when the
            // selected mode ID matches none of the mode settings.
            currentMode = modes[sessionXml.SelectedMode];
        }

        /// <summary>
        /// The session this sensor was built from, which its sensor model edits.
        /// </summary>
        public SessionModelBase SessionModel { get; }
        public override String Model { get; }
        public override String Serial { get; }
        /// <summary>
        /// No value is assigned anywhere in this class, so this reads as null.
        /// </summary>
        public override String FirmwareVersion { get; }
        public override ModelFamily ModelFamily { get; }
        public override IReadOnlyList<SensorMode> Modes { get; }
        public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; }

        private SensorMode currentMode;
        public override SensorMode CurrentMode => currentMode;

        /// <summary>
        /// One lock per sensor; every config built here returns it as its SensorLock, so all
        /// configs of this sensor hand their base classes the same lock object.
        /// </summary>
        private readonly AsyncLock Lock = new AsyncLock();

        /// <summary>
        /// Builds one placeholder result per reading of the current mode; nothing is measured. A
        /// mode with no readings gives an empty list. With no device to wait for, one batch is
        /// given per second, so the reading loop does not spin.
        /// </summary>
        public override async Task<IReadOnlyList<ReadingResult>> ReadValues()
        {
            await Task.Delay(1000);
            return currentMode.Readings.Select(CreateReadingResult).ToList();
        }

        /// <summary>
        /// Only swaps the field that the next ReadValues call reads from; nothing is sent to a
        /// device, so an already completed task is returned.
        /// </summary>
        public override Task SetCurrentMode(SensorMode mode)
        {
            currentMode = mode;
            return Task.FromResult(0);
        }

        /// <summary>
        /// Each mode gets its readings converted by CreateReading and its configs by CreateConfig,
        /// and no device functions.
        /// </summary>
        private SensorMode CreateMode(ModeSetting mode)
        {
            return new SensorMode(new ModeID(mode.ID), mode.Name,
                mode.ReadingSettings.Select(CreateReading).ToList().AsReadOnly(),
                mode.ConfigValues.Select(CreateConfig).ToList().AsReadOnly(), new IDeviceFunction[0]);
        }

        /// <summary>
        /// Double dispatch: the config's value type calls back the matching visit method, which
        /// picks the choice, ranged or string wrapper for this config.
        /// </summary>
        private IEditableConfig CreateConfig(ConfigValue config)
        {
            return config.Type.Visit(new ConfigCreator(this, config));
        }

        /// <summary>
        /// Carries the sensor and the config value into the visit, since each visit method receives
        /// only the type-specific details.
        /// </summary>
        private sealed class ConfigCreator : IConfigValueTypeVistor<IEditableConfig>
        {
            private readonly DummySensor sensor;
            private readonly ConfigValue config;

            public ConfigCreator(DummySensor sensor, ConfigValue config)
            {
                this.sensor = sensor;
                this.config = config;
            }

            public IEditableConfig VisitChoiceValue(ConfigValueTypeChoice configValueTypeChoice) =>
                new DummyChoiceConfig(sensor, config, configValueTypeChoice);

            public IEditableConfig VisitRangedValue(ConfigValueTypeRanged configValueTypeRanged) =>
                new DummyRangedConfig(sensor, config, configValueTypeRanged);

            public IEditableConfig VisitStringValue(ConfigValueTypeString configValueTypeString) =>
                new DummyStringConfig(sensor, config, configValueTypeString);
        }

        private sealed class DummyChoiceConfig : ChoiceConfig
        {
            private readonly DummySensor sensor;

            public DummyChoiceConfig(DummySensor sensor, ConfigValue config, ConfigValueTypeChoice configChoice)
            {
                this.sensor = sensor;

                ID = new ConfigID(config.ID);
                Name = config.Name;
                // Choice and ChoiceID are fully qualified to name the sensor library's config
                // types rather than the session XML's choice entries being read here.
                Choices =
                    configChoice.Choices.Select(ch => new Calrira.SensorLibrary.Config.Choice(new Calrira.SensorLibrary.Config.ChoiceID(ch.ID), ch.Name))
                        .ToList().AsReadOnly();
                // Starts on the choice whose ID equals the stored value; First throws
                // InvalidOperationException when no choice matches.
                ValueInternal = Choices.First(ch => ch.ID.ID == config.Value);
            }

            public override ConfigID ID { get; }
            public override String Name { get; }
            public override IReadOnlyList<Calrira.SensorLibrary.Config.Choice> Choices { get; }
            public override String Description => String.Empty;
            public override Boolean InvalidatesDevice => false;
            public override Boolean IsPersistentConfig => false;

            protected override AsyncLock SensorLock => sensor.Lock;
            protected override Calrira.SensorLibrary.Config.Choice ValueInternal { get; set; }

            /// <summary>
            /// There is no device to push a change to, so an update finishes at once.
            /// </summary>
            protected override Task OnUpdated()
            {
                return Task.FromResult(0);
            }
        }

        private sealed class DummyRangedConfig : RangedConfig
        {
            private readonly DummySensor sensor;

            public DummyRangedConfig(DummySensor sensor, ConfigValue config, ConfigValueTypeRanged configRanged)
            {
                this.sensor = sensor;

                ID = new ConfigID(config.ID);
                Name = config.Name;
                Max = configRanged.Max;
                Min = configRanged.Min;
                AllowFraction = configRanged.AllowFraction;
                // The unit is resolved from the config's unit-kind and unit IDs, the same two-step
                // lookup CreateReading uses for reading units.
                Unit = UnitKind.FindUnitKind(new UnitKindID(config.UnitKind)).FindUnit(new UnitID(config.Unit));
            }

            public override ConfigID ID { get; }
            public override String Name { get; }
            public override decimal Max { get; }
            public override decimal Min { get; }
            public override Boolean AllowFraction { get; }
            public override NumUnit Unit { get; }
            public override String Description => String.Empty;
            public override Boolean InvalidatesDevice => false;
            public override Boolean IsPersistentConfig => false;

            protected override AsyncLock SensorLock => sensor.Lock;
            protected override decimal ValueInternal { get; set; }

            protected override Task OnUpdated()
            {
                return Task.FromResult(0);
            }
        }

        private sealed class DummyStringConfig : StringConfig
        {
            private readonly DummySensor sensor;

            public DummyStringConfig(DummySensor sensor, ConfigValue config, ConfigValueTypeString configString)
            {
                this.sensor = sensor;

                ID = new ConfigID(config.ID);
                Name = config.Name;
                MaxLength = configString.MaxLength;
            }

            /// <summary>
            /// Starts as an empty string rather than null.
            /// </summary>
            protected override string ValueInternal { get; set; } = string.Empty;

            public override ConfigID ID { get; }
            public override String Name { get; }
            public override Int32 MaxLength { get; }
            public override String Description => String.Empty;
            public override Boolean InvalidatesDevice => false;
            public override Boolean IsPersistentConfig => false;

            protected override AsyncLock SensorLock => sensor.Lock;

            protected override Task OnUpdated()
            {
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Holds no state, so a single static instance serves every sensor and every call.
        /// </summary>
        private static readonly ReadingResultCreator readingResultCreator = new ReadingResultCreator();

        /// <summary>
        /// Maps each reading subclass to a result of the matching shape, all stamped with the
        /// current time and a Normal status.
        /// </summary>
        private sealed class ReadingResultCreator : IReadingVisitor<ReadingResult>
        {
            public ReadingResultCreator() { }

            /// <summary>
            /// NaN marks "no value" while keeping the reading's status Normal so the UI still draws it.
            /// For example, the array result below holds 100 NaN points.
            /// </summary>
            public ReadingResult VisitDoubleReading(Reading.DoubleReading reading) =>
                new ReadingResult.DoubleResult(reading, Double.NaN, 1000, DateTime.Now, ReadingStatus.Normal);

            public ReadingResult VisitDoubleArrayReading(Reading.DoubleArrayReading reading) =>
                new ReadingResult.DoubleArrayResult(reading, Enumerable.Repeat(Double.NaN, 100).ToArray(), 1000, 0, 1,
                    DateTime.Now, ReadingStatus.Normal);

            /// <summary>
            /// A dash is shown in place of text for string readings.
            /// </summary>
            public ReadingResult VisitStringReading(Reading.StringReading reading) =>
                new ReadingResult.StringResult(reading, "-", DateTime.Now, ReadingStatus.Normal);
        }

        /// <summary>
        /// Each setting type maps to the Reading subclass of the same shape: a double reading gets
        /// one unit, an array reading gets a unit for its values and one for its x axis, and a
        /// string reading gets none.
        /// </summary>
        private Reading CreateReading(Calrira.Sessions.Xml.ReadingSetting readingSetting)
        {
            switch (readingSetting.Type)
            {
                case ReadingSettingType.Double:
                    return new Reading.DoubleReading(new ReadingID(readingSetting.ReadingID), readingSetting.ReadingName,
                        UnitKind.FindUnitKind(new UnitKindID(readingSetting.UnitKind))
                            .FindUnit(new UnitID(readingSetting.Unit)));
                case ReadingSettingType.DoubleArray:
                    return new Reading.DoubleArrayReading(new ReadingID(readingSetting.ReadingID),
                        readingSetting.ReadingName,
                        UnitKind.FindUnitKind(new UnitKindID(readingSetting.UnitKind))
                            .FindUnit(new UnitID(readingSetting.Unit)),
                        UnitKind.FindUnitKind(new UnitKindID(readingSetting.XUnitKind))
                            .FindUnit(new UnitID(readingSetting.XUnit)));
                case ReadingSettingType.String:
                    return new Reading.StringReading(new ReadingID(readingSetting.ReadingID),
                        readingSetting.ReadingName);
                default:
                    // Any other ReadingSettingType value aborts the constructor, since modes and
                    // their readings are all built there.
                    throw new Exception("Invalid reading type");
            }
        }

        private ReadingResult CreateReadingResult(Reading reading)
        {
            // Dispatches on the reading's subclass to the matching ReadingResultCreator method.
            return reading.Visit(readingResultCreator);
        }
    }
}
