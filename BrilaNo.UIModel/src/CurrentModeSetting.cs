using System;
using System.Threading.Tasks;
using Calrira.Sessions.Xml;

namespace BrilaNo.UIModel
{
    using SensorLibrary;
    /// <summary>
    /// Tracks the active mode and mirrors it into the session setting.
    /// </summary>
    public class CurrentModeSetting
    {
        private readonly SessionData sessionData;
        private ModeID currentMode;

        public CurrentModeSetting(SessionData sessionData, ModeID currentMode)
        {
            this.sessionData = sessionData;
            this.currentMode = currentMode;
        }

        public ModeID CurrentModeID
        {
            get { return currentMode; }
        }

        /// <summary>
        /// The updater runs inside the modification lock, so the new ID and the saved value change
        /// together with no other edit between them; the session is then saved.
        /// </summary>
        public async Task UpdateCurrentMode(Func<Task<ModeID>> updaterFunc)
        {
            using (await sessionData.ModificationLock())
            {
                this.currentMode = await updaterFunc();
                this.sessionData.SessionSetting().SelectedMode = ToSession(sessionData.GetSensor());
                await this.sessionData.UpdateSessionData();
            }
        }

        /// <summary>
        /// Only the mode ID is stored; the sensor argument is unused.
        /// </summary>
        public string ToSession(SensorBase sensor)
        {
            return  currentMode.ID;
        }
    }
}
