using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.Sessions.Xml;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// The saved value of one config: its serialized text and the unit it was written in.
    /// </summary>
    public class ConfigData : IConfigData
    {
        private static readonly ConfigTypeCreator configTypeCreator = new ConfigTypeCreator();
        private readonly SessionData sessionData;

        public ConfigData(SessionData sessionData, string serializedValue, NumUnit unit)
        {
            this.sessionData = sessionData;
            SerializedValue = serializedValue;
            Unit = unit;
        }

        /// <summary>
        /// Fills configDatas from the saved values. Entries missing an ID or unit kind are skipped;
        /// an unknown unit is logged and the entry skipped, so one bad entry does not stop the rest.
        /// </summary>
        public static void Create(SessionData sessionData, List<ConfigValue> configValues, Dictionary<UnitKindPair<ConfigID>, ConfigData> configDatas)
        {
            foreach (var configValue in configValues)
            {
                if (configValue.ID == null || configValue.UnitKind == null || configValue.Unit == null)
                {
                    continue;
                }

                NumUnit unit;
                try
                {
                    unit = UnitKind.FindUnitKind(new UnitKindID(configValue.UnitKind)).FindUnit(new UnitID(configValue.Unit));
                }
                catch (UnitNotFoundException exception)
                {
                    sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(exception);
                    continue;
                }

                // A second entry with the same ID and unit kind replaces the first.
                configDatas[new UnitKindPair<ConfigID>(new ConfigID(configValue.ID), unit.UnitKind)] =
                    new ConfigData(sessionData, configValue.Value, unit);
            }
        }

        public string SerializedValue { get; private set; }

        public NumUnit Unit { get; private set; }

        /// <summary>
        /// The updater runs under the session's modification lock; its value and unit are kept and
        /// the session saved.
        /// </summary>
        public async Task UpdateConfigValue(Func<Task<Tuple<string, NumUnit>>> configUpdater)
        {
            using (await sessionData.ModificationLock())
            {
                var valueAndUnit = await configUpdater();
                SerializedValue = valueAndUnit.Item1;
                Unit = valueAndUnit.Item2;
                await sessionData.UpdateSessionData();
            }
        }

        /// <summary>
        /// Also writes the config's name and type (choices, range or length), so a session can be
        /// opened without its sensor.
        /// </summary>
        public ConfigValue ToSession(SensorBase sensor, IEditableConfig config)
        {
            return new ConfigValue
            {
                ID = config.ID.ID,
                Name = config.Name,
                UnitKind = Unit.UnitKind.ID.ID,
                Unit = Unit.ID.ID,
                Value = SerializedValue,
                Type = config.Metadata.Visit(configTypeCreator),
            };
        }

        private sealed class ConfigTypeCreator : IConfigMetadataVisitor<ConfigValueType>
        {
            public ConfigValueType VisitRangedConfigMetadata(RangedConfigMetadata metadata)
            {
                return new ConfigValueTypeRanged { Min = metadata.Min, Max = metadata.Max, AllowFraction = metadata.AllowFraction };
            }

            public ConfigValueType VisitChoiceConfigMetadata(ChoiceConfigMetadata metadata)
            {
                return new ConfigValueTypeChoice
                {
                    Choices = metadata.Choices.Select(choice => new ConfigValueTypeChoice_Choice { ID = choice.ID.ID, Name = choice.Name }).ToList()
                };
            }

            public ConfigValueType VisitStringConfigMetadata(StringConfigMetadata metadata)
            {
                return new ConfigValueTypeString { MaxLength = metadata.MaxLength };
            }
        }
    }
}
