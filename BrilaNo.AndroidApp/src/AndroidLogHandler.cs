using System;
using Android.Util;
using Calrira.SensorLibrary;

namespace BrilaNo.AndroidApp {
	/// <summary>
	/// Writes the sensor library's log lines to the Android log under LogTag.Value.
	/// </summary>
	internal class AndroidLogHandler : ILogHandler {
		public void LogDebug(string message) => Log.Debug(LogTag.Value, message);

		public void LogWarning(string message) => Log.Warn(LogTag.Value, message);

		public void LogError(string message) => Log.Error(LogTag.Value, message);

		public void LogException(Exception ex) => Log.Error(LogTag.Value, ex.ToString());
	}
}
