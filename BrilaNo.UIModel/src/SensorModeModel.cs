using System.ComponentModel;
using System.Threading.Tasks;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// One measurement mode in the sensor screen's mode list.
    /// </summary>
    internal sealed class SensorModeModel : ISensorModeModel
    {
        private readonly SensorModelData sensor;

        public SensorModeModel(SensorModelData sensor, SensorMode mode)
        {
            this.sensor = sensor;
            Mode = mode;
        }

        public SensorMode Mode { get; }

        public string Name => Mode.Name;

        public bool IsSelected => sensor.IsCurrentMode(Mode);

        public event PropertyChangedEventHandler PropertyChanged;

        public Task SwitchTo(ISensorView view)
        {
            return sensor.SwitchToMode(view, Mode);
        }

        /// <summary>
        /// Called on every mode model after the sensor's mode may have changed.
        /// </summary>
        public void UpdateIsSelected()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
