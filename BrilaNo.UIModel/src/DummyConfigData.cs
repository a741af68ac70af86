/*
 * Holds a unit as config data; an update awaits the given updater and keeps only the unit from its
 * result, dropping the string part.
 */
using System;
using System.Threading.Tasks;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    internal class DummyConfigData : IConfigData
    {
        public DummyConfigData(NumUnit unit)
        {
            Unit = unit;
        }

        public NumUnit Unit { get; private set; }

        public async Task UpdateConfigValue(Func<Task<Tuple<String, NumUnit>>> configUpdater)
        {
            var valAndUnit = await configUpdater();
            Unit = valAndUnit.Item2;
        }
    }
}
