/*
 * Device-list entry for a sensor that already exists. Its name comes from the sensor, it is always
 * enabled, and connecting simply awaits the model task supplied at construction. A sensor with a
 * remote stream gets one non-destructive Disconnect action; any other sensor gets no actions.
 */
using System;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.Utilities;
using BrilaNo.UIModel.Properties;
using System.Collections.Generic;
using Nito.AsyncEx;

namespace BrilaNo.UIModel
{
    public sealed class SensorEntry<TSensorModel> : ConnectableEntry<TSensorModel> where TSensorModel : ISensorModel
    {
        public SensorEntry(DeviceListModel<TSensorModel> deviceList, Sensor sensor, Task<TSensorModel> sensorModelTask) : base(deviceList)
        {
            Sensor = sensor;
            SensorModelTask = sensorModelTask;
            // Only remote streams can be disconnected from the list, so only they get an action.
            if (sensor.Stream is IRemoteSensorStream remoteSensor)
            {
                this.Actions = new IListEntryActionModel<IDeviceListView<TSensorModel>>[] { new DisconnectAction(remoteSensor) }.AsReadOnly();
            }
            else
            {
                this.Actions = new IListEntryActionModel<IDeviceListView<TSensorModel>>[0];
            }
        }

        public Sensor Sensor { get; }
        public Task<TSensorModel> SensorModelTask { get; }
        public override string Name => Sensor.Name;

        public override bool IsEnabled => true;

        internal override async Task<Option<TSensorModel>> ConnectSensor(IDeviceListView<TSensorModel> view)
        {
            // Every connect awaits the same task, so repeated connects return the same model. If
            // the task faulted, the await rethrows instead of returning an empty option.
            return Option.Some(await SensorModelTask);
        }
        
        public override IReadOnlyList<IListEntryActionModel<IDeviceListView<TSensorModel>>> Actions { get; }

        private class DisconnectAction : IListEntryActionModel<IDeviceListView<TSensorModel>>
        {
            readonly IRemoteSensorStream stream;

            public DisconnectAction(IRemoteSensorStream stream)
            {
                this.stream = stream;
            }

            public string Name => Resources.Disconnect;
            public bool IsDestructive => false;

            public Task Run(IDeviceListView<TSensorModel> view)
            {
                stream.Disconnect();
                // Disconnect runs synchronously, and an already completed task is returned
                // afterwards.
                return Task.FromResult(0);
            }
        }
    }
}
