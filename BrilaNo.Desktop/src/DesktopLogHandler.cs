using System;
using System.Diagnostics;
using Calrira.SensorLibrary;

namespace BrilaNo.Desktop
{
	/// <summary>
	/// Sends library log output to the trace listeners (the debugger output window by default);
	/// debug lines only reach them in debug builds.
	/// </summary>
	internal sealed class DesktopLogHandler : ILogHandler
	{
		private const string Category = "BrilaNo";

		public void LogDebug(string message) => Debug.WriteLine(message, Category);

		public void LogWarning(string message) => Trace.TraceWarning(message);

		public void LogError(string message) => Trace.TraceError(message);

		public void LogException(Exception ex) => Trace.TraceError(ex.ToString());
	}
}
