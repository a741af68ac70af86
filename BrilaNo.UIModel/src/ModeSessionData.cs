/*
 * Holds the stored state of one sensor mode: config values, reading settings, reading order, graph
 * settings and logging options. The constructor builds it from a saved ModeSetting, and ToSession
 * turns it back into one. Config and reading entries are kept in dictionaries keyed by ID plus
 * unit kind. ReadingData and ConfigData create and keep a default entry the first time a key is
 * asked for, so ToSession has an entry for every reading of the mode and every non-persistent
 * config. Logging options change only under the session's modification lock, and each change is
 * followed by a session save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.UIModel.Properties;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.Sessions.Xml;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    public class ModeSessionData
    {
        private readonly SessionData sessionData;
        /// <summary>
        /// Keys pair a config ID with its unit kind, so one ID under two unit kinds holds two
        /// separate entries; the comparer passed in decides key equality.
        /// </summary>
        private readonly Dictionary<UnitKindPair<ConfigID>, ConfigData> configDatas
            = new Dictionary<UnitKindPair<ConfigID>, ConfigData>(UnitKindPairComparer<ConfigID>.Instance);
        private readonly Dictionary<UnitKindPair<ReadingID>, ReadingSetting> readingSettings
            = new Dictionary<UnitKindPair<ReadingID>, ReadingSetting>(UnitKindPairComparer<ReadingID>.Instance);

        public ModeSessionData(SessionData sessionData, ModeSetting modeSetting)
        {
            this.sessionData = sessionData;
            // Fills configDatas from the saved config values; the dictionary is handed to the
            // static Create, which adds the entries.
            UIModel.ConfigData.Create(sessionData, modeSetting.ConfigValues, configDatas);
            ReadingOrder = new ReadingOrder(sessionData, modeSetting.ReadingOrder);
            GraphSettingManager = new GraphSettingManager(sessionData, modeSetting.Graphs);
            // With no saved logging options, both the interval and the condition start as None.
            this.loggingOptions = (modeSetting.LoggingOptions == null)
                ? new LoggingOptions(Option.None<LoggingInterval>(), 
                                     Option.None<LoggingCondition>())
                : LoggingOptions.FromXml(modeSetting.LoggingOptions);
            foreach (var readingSetting in modeSetting.ReadingSettings)
            {
                // Saved entries with no ID or no unit kind are skipped, and the rest still load.
                if (readingSetting.ReadingID == null || readingSetting.UnitKind == null)
                {
                    continue;
                }

                UnitKind unitKind;
                try
                {
                    unitKind = UnitKind.FindUnitKind(new UnitKindID(readingSetting.UnitKind));
                }
                catch (UnitNotFoundException exception)
                {
                    // An unknown unit kind is logged and only that entry is dropped, so one bad
                    // entry does not stop the mode from loading.
                    sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(exception);
                    continue;
                }

                var unitKindPair = new UnitKindPair<ReadingID>(new ReadingID(readingSetting.ReadingID), unitKind);

                var data = new ReadingSetting(sessionData, unitKind, readingSetting);
                // Dictionary.Add throws on a key already present, so two saved entries with the
                // same ID and unit kind end construction with an exception.
                readingSettings.Add(unitKindPair, data);
            }
        }

        public ReadingOrder ReadingOrder { get; }
        public GraphSettingManager GraphSettingManager { get; }

        private LoggingOptions loggingOptions;

        public LoggingOptions LoggingOptions
        {
            get { return loggingOptions; }
        }
        /// <summary>
        /// The new options are stored and the session is saved inside the same lock, so no other
        /// edit can come between the change and the save.
        /// </summary>
        public async Task UpdateLoggingOptions(LoggingOptions loggingOptions)
        {
            using (await sessionData.ModificationLock())
            {
                this.loggingOptions = loggingOptions;
                await sessionData.UpdateSessionData();
            }
        }

        /// <summary>
        /// Persistent configs are left out of ConfigValues. Each reading's entry comes from
        /// ReadingData, which first adds a default entry for any reading not seen before.
        /// </summary>
        public ModeSetting ToSession(SensorBase sensor, SensorMode mode)
        {
            return new ModeSetting
            {
                ID = mode.ID.ID,
                Name = mode.Name,
                ConfigValues = mode.Configs.Where(config => !config.IsPersistentConfig).Select(
                        config => ConfigData(config).ToSession(sensor, config)).ToList(),
                ReadingOrder = ReadingOrder.ToSession(sensor, mode),
                LoggingOptions = LoggingOptions.ToXml(),
                ReadingSettings = mode.Readings.Select(
                        reading => ReadingData(reading).ToSession(sensor, mode, reading)).ToList(),
                Graphs = GraphSettingManager.ToSession()
            };
        }

        public ReadingSetting ReadingData(Reading reading)
        {
            var readingID = new UnitKindPair<ReadingID>(reading.ID, reading.Unit.UnitKind);
            ReadingSetting readingSetting;
            // A reading with no entry gets one built from an empty XML reading setting, and it is
            // stored so later calls return the same object.
            if (!readingSettings.TryGetValue(readingID, out readingSetting))
            {
                readingSetting = new ReadingSetting(sessionData, reading.Unit.UnitKind,
                                                    new Sessions.Xml.ReadingSetting());
                readingSettings.Add(readingID, readingSetting);
            }

            return readingSetting;
        }

        public ConfigData ConfigData(IEditableConfig config)
        {
            var configId = new UnitKindPair<ConfigID>(config.ID, config.Unit.UnitKind);
            ConfigData configData;
            if (!configDatas.TryGetValue(configId, out configData))
            {
                // A new entry starts from the config's current value, serialized in the config's
                // own unit.
                configData = new ConfigData(sessionData, config.SerializeValue(config.Unit), config.Unit);
                configDatas.Add(configId, configData);
            }

            return configData;
        }
    }
}
