using System;
using System.IO;
using Calrira.SensorLibrary;

namespace BrilaNo.AndroidApp {
	/// <summary>
	/// Locations on the shared storage for files the user is meant to see: exported sessions and
	/// sensor logs.
	/// </summary>
	internal static class FileHelper {
		/// <summary>
		/// The extension includes the leading dot, so callers append it directly to an ID.
		/// </summary>
		public static string SessionExtension { get; } = ".session";

		public static string ExternalBrilaNoDir =>
			Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Calrira RF Meter");

		public static string ExternalSessionsDir => Path.Combine(ExternalBrilaNoDir, "Sessions");

		public static string ExternalLogsDir => Path.Combine(ExternalBrilaNoDir, "Logs");

		/// <summary>
		/// Creates a new log file "Log-model-serial-time.log"; a name that is taken gets a
		/// counter, -1, -2 and so on.
		/// </summary>
		public static TextWriter OpenSensorLogForWriting(SensorBase sensor, DateTime timestamp) {
			Directory.CreateDirectory(ExternalLogsDir);
			var baseName = "Log-" + sensor.Model + "-" + sensor.Serial + "-" + timestamp.ToString("s").Replace(':', '_');
			for (int counter = 0; ; ++counter) {
				var file = Path.Combine(ExternalLogsDir, baseName + (counter == 0 ? "" : "-" + counter) + ".log");
				if (File.Exists(file)) {
					continue;
				}
				try {
					return new StreamWriter(new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite, 16 * 1024));
				}
				catch (IOException) when (File.Exists(file)) {
					// Created by someone else in the meantime: try the next name.
				}
			}
		}
	}
}
