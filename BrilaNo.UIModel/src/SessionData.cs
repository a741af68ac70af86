using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.Sessions.Xml;
using Nito.AsyncEx;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// The session of one open sensor: unit choices, current mode, per-mode settings and global
    /// config values, loaded from its session model and written back through it.
    /// </summary>
    public sealed class SessionData
    {
        private readonly SensorBase sensor;

        /// <summary>
        /// Serializes edits of the session's parts; it is not reentrant.
        /// </summary>
        private readonly AsyncLock modificationLock = new AsyncLock();

        private Session session;

        private Dictionary<ModeID, ModeSessionData> modeDatas;

        private Dictionary<UnitKindPair<ConfigID>, ConfigData> globalConfigDatas;

        public SessionData(SensorBase sensor, SessionModelBase sessionModel)
        {
            this.sensor = sensor;
            SessionModel = sessionModel;
            Reload();
        }

        public SessionModelBase SessionModel { get; }

        public ReadingUnitSettingStore ReadingUnitStore { get; private set; }

        public CurrentModeSetting CurrentMode { get; private set; }

        /// <summary>
        /// Rebuilds every part from the session model's stored session, after it was changed from
        /// outside (a loaded preset, or another screen of the same session). A session that names
        /// no mode starts in the sensor's current mode.
        /// </summary>
        internal void Reload()
        {
            session = SessionModel.GetSession();

            ReadingUnitStore = new ReadingUnitSettingStore(this, session.UnitSettings);
            CurrentMode = new CurrentModeSetting(this,
                session.SelectedMode != null ? new ModeID(session.SelectedMode) : sensor.CurrentMode.ID);

            modeDatas = new Dictionary<ModeID, ModeSessionData>();
            foreach (var modeSetting in session.ModeSettings)
            {
                if (modeSetting.ID == null)
                {
                    continue;
                }
                modeDatas[new ModeID(modeSetting.ID)] = new ModeSessionData(this, modeSetting);
            }

            globalConfigDatas = new Dictionary<UnitKindPair<ConfigID>, ConfigData>(UnitKindPairComparer<ConfigID>.Instance);
            ConfigData.Create(this, session.GlobalConfigValues, globalConfigDatas);
        }

        public SensorBase GetSensor()
        {
            return sensor;
        }

        /// <summary>
        /// The session as last loaded or written; parts may set their own fields in it.
        /// </summary>
        public Session SessionSetting()
        {
            return session;
        }

        public async Task<IDisposable> ModificationLock()
        {
            return await modificationLock.LockAsync();
        }

        /// <summary>
        /// A mode the session has not seen yet gets empty settings, kept for later calls.
        /// </summary>
        public ModeSessionData ModeData(SensorMode mode)
        {
            ModeSessionData modeData;
            if (!modeDatas.TryGetValue(mode.ID, out modeData))
            {
                modeData = new ModeSessionData(this, new ModeSetting { ID = mode.ID.ID, Name = mode.Name });
                modeDatas.Add(mode.ID, modeData);
            }

            return modeData;
        }

        /// <summary>
        /// As ModeSessionData.ConfigData, for the configs that belong to no mode.
        /// </summary>
        public ConfigData GlobalConfigData(IEditableConfig config)
        {
            var configId = new UnitKindPair<ConfigID>(config.ID, config.Unit.UnitKind);
            ConfigData configData;
            if (!globalConfigDatas.TryGetValue(configId, out configData))
            {
                configData = new ConfigData(this, config.SerializeValue(config.Unit), config.Unit);
                globalConfigDatas.Add(configId, configData);
            }

            return configData;
        }

        public Task NotifyReadingScalingChanged(ReadingSetting readingSetting)
        {
            return UpdateSessionData();
        }

        public Task NotifySessionReadingOrderChanged(IEnumerable<ReadingID> readingOrder)
        {
            return UpdateSessionData();
        }

        /// <summary>
        /// Writes the whole session from its parts. It does not take the modification lock, so
        /// parts may call it while they hold it.
        /// </summary>
        public async Task UpdateSessionData()
        {
            session = ToSession();
            await SessionModel.UpdateSession(session, this);
        }

        /// <summary>
        /// Covers the sensor's modes and configs; the session model adds model, serial or name.
        /// Persistent configs keep their values in the device, not in the session.
        /// </summary>
        private Session ToSession()
        {
            return new Session
            {
                SelectedMode = CurrentMode.ToSession(sensor),
                GlobalConfigValues = sensor.GlobalConfigs.Where(config => !config.IsPersistentConfig)
                    .Select(config => GlobalConfigData(config).ToSession(sensor, config)).ToList(),
                ModeSettings = sensor.Modes.Select(mode => ModeData(mode).ToSession(sensor, mode)).ToList(),
                UnitSettings = ReadingUnitStore.ToSession(sensor),
            };
        }
    }
}
