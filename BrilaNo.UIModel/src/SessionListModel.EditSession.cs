using System;
using System.Threading.Tasks;

namespace BrilaNo.UIModel
{
    internal partial class SessionListModel<TSensorModel>
    {
        private sealed partial class SessionEntry
        {
            private sealed partial class EditSessionAction
            {
                /// <summary>
                /// A session open on a sensor screen is refused. Otherwise it is opened on a
                /// DummySensor built from the session, so it can be edited without its sensor.
                /// </summary>
                public async Task Run(ISessionListView<TSensorModel> view)
                {
                    if (sessionModel.SessionInUse())
                    {
                        await view.ShowErrorMessage(BrilaNo.UIModel.Properties.Resources.SessionInUseEdit);
                        return;
                    }

                    TSensorModel sensorModel;
                    try
                    {
                        sensorModel = await view.ShowTaskMessage(
                            () => parent.context.CreateSensorModel(new DummySensor(sessionModel)),
                            BrilaNo.UIModel.Properties.Resources.PleaseWait);
                    }
                    catch (Exception ex)
                    {
                        parent.context.SystemData.LogHandler.LogException(ex);
                        await view.ShowErrorMessage(BrilaNo.CommonResources.Properties.Resources.ErrorEditingSessionMessage);
                        return;
                    }

                    view.OpenSensorView(sensorModel);
                }
            }
        }
    }
}
