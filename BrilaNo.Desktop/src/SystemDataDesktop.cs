/*
 * Desktop storage backend. Remembered devices and session files live under the per-user
 * application data folder, while sensor logs go to the user-visible logs folder from FileHelper.
 * Each public operation runs its blocking file work through Task.Run and returns an open stream or
 * writer that the caller must dispose. Session files are named by a GUID plus the session
 * extension. FindSessions first migrates files from an older model-families folder into new
 * sessions, then lists them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.UIModel;
using System.IO;
using Calrira.SensorLibrary;
	
namespace BrilaNo.Desktop
{
	internal class SystemDataDesktop : ISystemData
	{
		private const string RememberedDevicesFileName = "remembered_devices";
		private const string SessionsDirectoryName = "sessions";

		#region Private Members

		private string DataDirectory => Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Calrira RF Meter");

		private string RememberedDevicesFilePath => Path.Combine(DataDirectory, RememberedDevicesFileName);
		private string SessionDirectory => Path.Combine(DataDirectory, SessionsDirectoryName);

		/// <summary>
		/// Opens the file for async reading with a 16 KB buffer. FileShare.ReadWrite lets other
		/// handles read and write the same file at the same time. FileMode.Open fails if the file
		/// does not exist.
		/// </summary>
		private static Stream OpenRead(string filename) =>
			new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 16 * 1024, true);

		private static Stream OpenWrite(string filename) =>
			new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 16 * 1024, true);

		private void EnsureDataDirExists()
		{
			if (!Directory.Exists(DataDirectory))
				Directory.CreateDirectory(DataDirectory);
		}

		#endregion

		#region ISystemDataObject Members

		public ILogHandler LogHandler { get; } = new DesktopLogHandler();

		/// <summary>
		/// If the remembered-devices file is missing, the returned task faults, because OpenRead
		/// requires the file to exist.
		/// </summary>
		public Task<Stream> ReadRememberedDevices() => Task.Run(() => { EnsureDataDirExists(); return OpenRead(RememberedDevicesFilePath); });
		public Task<Stream> WriteRememberedDevices() => Task.Run(() => { EnsureDataDirExists(); return OpenWrite(RememberedDevicesFilePath); });

		public async Task<IEnumerable<SessionID>> FindSessions() => await Task.Run(async () =>
		{
			// Remove the Old "model-families" Directory is there is one.
			string SessionModelFamiliesDirName = Path.Combine(SessionDirectory, "model-families");
			if (Directory.Exists(SessionModelFamiliesDirName))
			{
				// Each old file, including those in subfolders, is copied into a freshly named
				// session. The folder is deleted afterwards, so the original file names are not
				// kept.
				var oldFilesList = Directory.EnumerateFiles(SessionModelFamiliesDirName, "*", SearchOption.AllDirectories).ToList();
				foreach (var oldFileName in oldFilesList)
				{
					using (var readStream = OpenRead(oldFileName))
					{
						Stream writeStream = null;
						try
						{
							writeStream = (await WriteNewSession()).Item1;

							await readStream.CopyToAsync(writeStream);
						}
						finally
						{
							writeStream.Dispose();
						}
					}
				}

				Directory.Delete(SessionModelFamiliesDirName, true);
			}

			if (!Directory.Exists(SessionDirectory))
				Directory.CreateDirectory(SessionDirectory);

			// Every file in the sessions folder counts, whatever its extension. The ID is the file
			// name without its extension; for example, abc.session gives abc.
			return Directory
				.EnumerateFiles(SessionDirectory)
				.Select(filename => new SessionID(Path.GetFileNameWithoutExtension(filename)))
				.ToList();
		});

		public Task<Stream> ReadSession(SessionID id) =>
			Task.Run(() => OpenRead(Path.Combine(SessionDirectory, id.ID + FileHelper.SessionExtension)));

		public Task<Stream> WriteSession(SessionID id) =>
			Task.Run(() => OpenWrite(Path.Combine(SessionDirectory, id.ID + FileHelper.SessionExtension)));

		public async Task<Tuple<Stream, SessionID>> WriteNewSession() => await Task.Run(() =>
		{
			if (!Directory.Exists(SessionDirectory))
				Directory.CreateDirectory(SessionDirectory);

			// Each attempt creates a file named by a fresh GUID. FileMode.CreateNew throws
			// IOException if the name was taken in the meantime, and that attempt is retried with
			// a new GUID, up to 10000 tries before giving up.
			for (int tryCounter = 0; tryCounter < 10000; tryCounter++)
			{
				try
				{
					var id = Guid.NewGuid().ToString();
					var filePath = Path.Combine(SessionDirectory, id + FileHelper.SessionExtension);

					// If file exist then let's try yet another Guid
					if (File.Exists(filePath))
						continue;

					return Tuple.Create<Stream, SessionID>(new FileStream(
						filePath,
						FileMode.CreateNew,
						FileAccess.Write,
						FileShare.ReadWrite,
						16 * 1024,
						true), new SessionID(id));
				}
				catch (IOException)
				{
					continue;
				}
			}

			throw new Exception("Could not create session.");
		});

		public async Task RemoveSession(SessionID id)
		{
			var filePath = Path.Combine(SessionDirectory, id.ID + FileHelper.SessionExtension);

			await Task.Run(() =>
			{
				// Removing an unknown ID does nothing.
				if (File.Exists(filePath))
					File.Delete(filePath);
			});
		}

		public Task<TextWriter> OpenSensorLog(SensorBase sensor, DateTime timestamp) => Task.Run(() =>
		{
			Directory.CreateDirectory(FileHelper.ExternalLogsDir);

			// The sortable "s" format contains colons, which Windows file names reject, so they
			// are replaced with underscores.
			var safeDateString = timestamp.ToString("s").Replace(':', '_');
			var file = Path.Combine(
				FileHelper.ExternalLogsDir,
				"Log-" + sensor.Model + "-" + sensor.Serial + "-" + safeDateString + ".log");

			// For model M and serial S, the names tried are Log-M-S-<time>.log, then
			// Log-M-S-<time>-1.log, then -2.log and so on, skipping names that already exist.
			int appendCounter = 0;
			for (; ; )
			{
				if (!File.Exists(file))
				{
					try
					{
						// A failure to create the file is swallowed and the next suffix is tried
						// while the counter is below 1000. After that the IOException propagates
						// and faults the task.
						return (TextWriter)new StreamWriter(new FileStream(
							file,
							FileMode.CreateNew,
							FileAccess.Write,
							FileShare.ReadWrite,
							16 * 1024,
							true));
					}
					catch (IOException) when (appendCounter < 1000)
					{
					}
				}

				appendCounter++;
				file = Path.Combine(
					FileHelper.ExternalLogsDir,
					$"Log-{sensor.Model}-{sensor.Serial}-{safeDateString}-{appendCounter}.log");
			}
		});

		#endregion
	}
}
