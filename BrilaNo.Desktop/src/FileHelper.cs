/*
 * Fixed file locations shared by the desktop code: the session file extension, plus a user-visible
 * folder under the Personal (Documents) folder with Sessions and Logs subfolders.
 */
using Calrira.SensorLibrary;
using BrilaNo.UIModel;
using System;
using System.IO;

namespace BrilaNo.Desktop
{
	public static class FileHelper
	{
		#region Public Members

		public static string SessionExtension { get; } = ".session";

		public static string ExternalBrilaNoDir { get; } = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.Personal),
			"Calrira RF Meter");

		public static string ExternalSessionsDir { get; } = Path.Combine(ExternalBrilaNoDir, "Sessions");

		public static string ExternalLogsDir { get; } = Path.Combine(ExternalBrilaNoDir, "Logs");

		#endregion
	}
}
