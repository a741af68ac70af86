/*
 * Models the entries of a device list that a view can connect to, edit, forget or remove.
 * `DefaultAction` asks a subclass's `ConnectSensor` for an optional sensor, logs and reports any
 * exception thrown while connecting, and opens a sensor view only when a sensor comes back.
 * Remembered and found entries both connect through their device info under a progress message.
 * They add the resulting sensor to the shared `DeviceList` and let the new entry's `ConnectSensor`
 * supply the final result. `DeviceInfoEntryBase` holds an enabled flag that raises
 * `PropertyChanged` only when its value actually changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BrilaNo.UIModel.Properties;
using Calrira.SensorLibrary;
using Calrira.Utilities;

#region Source Code Exclamation

#pragma warning disable CS1591

#endregion

namespace BrilaNo.UIModel
{
    public abstract class ConnectableEntry<TSensorModel> : IListEntry<IDeviceListView<TSensorModel>>, INotifyPropertyChanged
        where TSensorModel : ISensorModel
    {
        public ConnectableEntry(DeviceListModel<TSensorModel> deviceList)
        {
            DeviceList = deviceList;
        }

        protected DeviceListModel<TSensorModel> DeviceList { get; }

        public abstract string Name { get; }
        public abstract bool IsEnabled { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void TriggerPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Runs the connect flow for this entry. The try block covers only connecting, so each
        /// failure there ends the action with an error message instead of propagating to the
        /// caller.
        /// </summary>
        public async Task DefaultAction(IDeviceListView<TSensorModel> view)
        {
            TSensorModel device;
            try
            {
                var optionalDevice = await ConnectSensor(view);
                // An Option without a value ends the action silently: nothing is logged, no error
                // is shown and no sensor view is opened.
                if (optionalDevice.HasValue == false)
                {
                    return;
                }

                device = optionalDevice.Value;
            }
            catch (Exception ex)
            {
                // Exceptions are logged through the context's log handler before the user sees the
                // generic connection error, so the details survive while the message stays
                // general.
                DeviceList.ContextModel.SystemData.LogHandler.LogException(ex);
                await view.ShowErrorMessage(Resources.ErrorConnectingToSensor);
                return;
            }

            // This call sits outside the try block, so its exceptions are neither logged here nor
            // reported as a connection error.
            DeviceList.OpenSensorView(view, device);
        }

        public abstract IReadOnlyList<IListEntryActionModel<IDeviceListView<TSensorModel>>> Actions { get; }

        /// <summary>
        /// Subclasses return an Option with a value for a connected sensor and one without a value
        /// when no sensor should be opened.
        /// </summary>
        internal abstract Task<Option<TSensorModel>> ConnectSensor(IDeviceListView<TSensorModel> view);
    }

    public abstract class DeviceInfoEntryBase<TSensorModel> : ConnectableEntry<TSensorModel>
        where TSensorModel : ISensorModel
    {
        /// <summary>
        /// Entries start enabled, and `IsEnabled` reads this field.
        /// </summary>
        private bool isEnabled = true;

        public DeviceInfoEntryBase(DeviceListModel<TSensorModel> deviceList)
            : base(deviceList)
        {
        }

        public abstract IRemoteDeviceInfo DeviceInfo { get; }

        public override string Name => DeviceInfo.Message;
        public override bool IsEnabled => isEnabled;

        public void SetEnabled(bool value)
        {
            // Setting the current value again raises no event, so listeners are notified only on
            // real changes.
            if (isEnabled != value)
            {
                isEnabled = value;
                TriggerPropertyChanged(nameof(IsEnabled));
            }
        }
    }

    public sealed class ConnectionInfoEntryRemembered<TSensorModel> : DeviceInfoEntryBase<TSensorModel>
        where TSensorModel : ISensorModel
    {
        public ConnectionInfoEntryRemembered(DeviceListModel<TSensorModel> deviceList, IConnectionInfo info)
            : base(deviceList)
        {
            ConnectionInfo = info;

            // The action list is built once in the constructor, with Edit first and then Forget,
            // and it cannot be modified afterwards.
            Actions = new IListEntryActionModel<IDeviceListView<TSensorModel>>[]
            {
                new EditAction(this),
                new ForgetAction(this),
            }.AsReadOnly();
        }

        public IConnectionInfo ConnectionInfo { get; }

        public override IRemoteDeviceInfo DeviceInfo => ConnectionInfo;

        internal override async Task<Option<TSensorModel>> ConnectSensor(IDeviceListView<TSensorModel> view)
        {
            // The whole connect sequence runs inside the view's progress message. The result comes
            // from the sensor entry that `AddSensorEntry` returns, not from this entry, so the
            // Option is whatever that entry's `ConnectSensor` produces.
            return await view.ShowTaskMessage(async () =>
            {
                var deviceList = DeviceList;
                var sensor = await DeviceInfo.Connect();
                var foundEntry = deviceList.AddSensorEntry(sensor);
                return await foundEntry.ConnectSensor(view);
            }, Resources.ConnectingToSensor);
        }

        public override IReadOnlyList<IListEntryActionModel<IDeviceListView<TSensorModel>>> Actions { get; }

        private class EditAction : IListEntryActionModel<IDeviceListView<TSensorModel>>
        {
            private readonly ConnectionInfoEntryRemembered<TSensorModel> entry;

            public EditAction(ConnectionInfoEntryRemembered<TSensorModel> entry)
            {
                this.entry = entry;
            }

            public string Name => Resources.EditDevice;
            public bool IsDestructive => false;

            public async Task Run(IDeviceListView<TSensorModel> view)
            {
                var factory = entry.ConnectionInfo.Factory;
                var model = new ConnectionInfoPropertyEditorModel(factory, entry.ConnectionInfo.ToFieldValues());
                // The editor model starts from the current field values, and the edit is applied
                // only when the view reports success and the edited values are valid. Otherwise
                // the stored connection info is left unchanged.
                bool result = await view.EditProperties(model);
                if (result && model.IsValid)
                {
                    // A new connection info is built by the same factory from the edited fields
                    // and then swapped in for the old one in the device list.
                    var connectionInfo = factory.Create(model.ToFieldValues());
                    await entry.DeviceList.ReplaceConnectionInfoEntry(entry.ConnectionInfo, connectionInfo);
                }
            }
        }

        private class ForgetAction : IListEntryActionModel<IDeviceListView<TSensorModel>>
        {
            private readonly ConnectionInfoEntryRemembered<TSensorModel> entry;

            public ForgetAction(ConnectionInfoEntryRemembered<TSensorModel> entry)
            {
                this.entry = entry;
            }

            public string Name => Resources.ForgetDevice;
            public bool IsDestructive => true;

            public async Task Run(IDeviceListView<TSensorModel> view)
            {
                // Removes this remembered connection info from the device list. The entry itself
                // keeps its `ConnectionInfo` reference.
                await entry.DeviceList.RemoveConnectionInfoEntry(entry.ConnectionInfo);
            }
        }
    }

    public sealed class DeviceInfoEntryFound<TSensorModel> : DeviceInfoEntryBase<TSensorModel>
        where TSensorModel : ISensorModel
    {
        public DeviceInfoEntryFound(DeviceListModel<TSensorModel> deviceList, IRemoteDeviceInfo info)
            : base(deviceList)
        {
            DeviceInfo = info;

            Actions = new IListEntryActionModel<IDeviceListView<TSensorModel>>[]
            {
                new RemoveAction(this),
            }.AsReadOnly();
        }

        public override IRemoteDeviceInfo DeviceInfo { get; }

        internal override async Task<Option<TSensorModel>> ConnectSensor(IDeviceListView<TSensorModel> view)
        {
            // Only found devices whose info also implements `IConnectionInfo` are remembered
            // before connecting. Other devices simply leave the found list.
            var connectionInfo = DeviceInfo as IConnectionInfo;
            if (connectionInfo != null)
            {
                await DeviceList.RememberDevice(connectionInfo);
            }

            // The found entry is removed before connecting starts, so it is gone from the found
            // list even if the connection later fails.
            DeviceList.RemoveFoundDeviceInfoEntry(DeviceInfo);

            return await view.ShowTaskMessage(async () =>
            {
                var deviceList = DeviceList;
                var sensor = await DeviceInfo.Connect();
                var foundEntry = deviceList.AddSensorEntry(sensor);
                return await foundEntry.ConnectSensor(view);
            }, Resources.ConnectingToSensor);
        }

        public override IReadOnlyList<IListEntryActionModel<IDeviceListView<TSensorModel>>> Actions { get; }

        private class RemoveAction : IListEntryActionModel<IDeviceListView<TSensorModel>>
        {
            private readonly DeviceInfoEntryFound<TSensorModel> entry;

            public RemoveAction(DeviceInfoEntryFound<TSensorModel> entry)
            {
                this.entry = entry;
            }

            public string Name => Resources.Remove;
            public bool IsDestructive => true;

            /// <summary>
            /// Removal happens synchronously, so an already completed task is returned instead of
            /// an async method.
            /// </summary>
            public Task Run(IDeviceListView<TSensorModel> view)
            {
                entry.DeviceList.RemoveFoundDeviceInfoEntry(entry.DeviceInfo);
                return Task.FromResult(0);
            }
        }
    }
}
