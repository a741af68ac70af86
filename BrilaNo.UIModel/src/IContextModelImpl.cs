/*
 * Extends IContextModelBase for internal use with a session manager obtained as a task, system
 * data, and adding or removing logged sensors.
 */
using System.Threading.Tasks;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    internal interface IContextModelImpl : IContextModelBase
    {
        Task<SessionManager> SessionManagerTask { get; }

        ISystemData SystemData { get; }

        void AddLoggedSensor(SensorModelData sensorModelData);
        void RemoveLoggedSensor(SensorModelData sensorModelData);

    }
}
