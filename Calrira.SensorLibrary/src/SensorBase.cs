/*
 * Defines what a concrete sensor driver must supply: identity and settings, its modes, global
 * configurations and device functions, mode switching, and asynchronous reading of values. The
 * base class itself adds only a display name and disposal tracking, which raises an event so that
 * listeners can react when the sensor is disposed.
 */
using Calrira.SensorLibrary.Config;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary
{
    public abstract class SensorBase : ISensorInfo, IDisposable
    {
        /// <summary>
        /// Marked volatile so that IsDisposed read on other threads sees the latest write from
        /// Dispose.
        /// </summary>
        private volatile bool isDisposed;

        #region Dependency Properties
        public abstract string Model { get; }

        public abstract ModelFamily ModelFamily { get; }

        public abstract string Serial { get; }

        public abstract string FirmwareVersion { get; }

        public abstract double OffsetSettingValue { get; }

        public abstract int SmoothingSettingValue { get; }

        public abstract bool DataReady { get; set; }
        #endregion /Dependency Properties

        public abstract IReadOnlyList<SensorMode> Modes { get; }

        public abstract IReadOnlyList<IEditableConfig> GlobalConfigs { get; }
        public abstract IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; }

        public abstract IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; }

        public abstract SensorMode CurrentMode { get; }
        public abstract Task SetCurrentMode(SensorMode mode);

        public abstract Task<IReadOnlyList<ReadingResult>> ReadValues();

        /// <summary>
        /// For example, Model "X" with Serial "42" gives "X (42)".
        /// </summary>
        public virtual string Name
            => Model + " (" + Serial + ")";
        public bool IsDisposed => isDisposed;

        public event EventHandler Disposed;
        /// <summary>
        /// Overrides should call this base method, otherwise the flag stays false and Disposed
        /// never fires; every call raises the event again.
        /// </summary>
        public virtual void Dispose()
        {
            isDisposed = true;
            Disposed?.Invoke(this, new EventArgs());
        }

    }
}
