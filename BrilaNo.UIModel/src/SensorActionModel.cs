using System.Threading.Tasks;
using BrilaNo.CommonResources;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// Presents an action whether (ex. zero cal) for the UI.
    /// </summary>
    class SensorActionModel : ISensorActionModelDeviceFunction
    {
        private IDeviceFunction deviceFunction;

        /// <summary>
        /// Presents an action model whether (ex. zero cal) for the UI.
        /// </summary>
        /// <param name="deviceFunction">Device function</param>
        private SensorActionModel(IDeviceFunction deviceFunction)
        {
            this.deviceFunction = deviceFunction;
        }

        /// <summary>
        /// Name of the action.
        /// </summary>
        public string Name
        {
            get
            {
                return deviceFunction.Name;
            }
        }

        public IDeviceFunction DeviceFunction
        {
            get
            {
                return deviceFunction;
            }
        }

        /// <summary>
        /// Runs the sensor action
        /// </summary>
        /// <param name="view">Sensor view to use to interact with the user while running this action.</param>
        /// <returns>A task that will complete when action finishes.</returns>
        public Task Run(ISensorView view)
        {
            // The view is not used here; the function runs with no prompt.
            return deviceFunction.Run();
        }

        /// <summary>
        /// Zero calibration gets a wrapper that asks the user to confirm first; every other
        /// function runs directly.
        /// </summary>
        public static ISensorActionModelDeviceFunction Create(IDeviceFunction deviceFunction)
        {
            if (deviceFunction.ID == DeviceFunctionIDs.ZeroCalibration)
            {
                return new SensorActionModelZeroCal(deviceFunction);
            }
            return new SensorActionModel(deviceFunction);
        }

        private class SensorActionModelZeroCal : ISensorActionModelDeviceFunction
        {
            private readonly IDeviceFunction deviceFunction;

            public SensorActionModelZeroCal(IDeviceFunction deviceFunction)
            {
                this.deviceFunction = deviceFunction;
            }

            public string Name
            {
                get
                {
                    return deviceFunction.Name;
                }
            }

            public IDeviceFunction DeviceFunction
            {
                get
                {
                    return deviceFunction;
                }
            }

            public async Task Run(ISensorView view)
            {
                var questionStr = Properties.Resources.ZeroCalibrationConfirm;
                var actionStr = Properties.Resources.PerformZeroCalibration;
                // The calibration runs only when the view returns true; otherwise the task
                // completes without running anything.
                if (await view.ShowConfirmationDialog(actionStr, questionStr))
                {
                    await deviceFunction.Run();
                }
            }
        }
    }
}
