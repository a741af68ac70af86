/*
 * Contract for a config value that is changed through an async updater callback and that exposes
 * its unit.
 */
using Calrira.SensorLibrary;
using System.Threading.Tasks;
using System;

namespace BrilaNo.UIModel
{
    internal interface IConfigData
    {
        Task UpdateConfigValue(Func<Task<Tuple<string, NumUnit>>> configUpdater);
        NumUnit Unit { get; }
    }
}
