/*
 * Implements ISystemData on Android by storing remembered devices and sessions as files under the
 * app's private files directory, with one file per session in a sessions subdirectory. Each
 * session file is named by its id plus FileHelper.SessionExtension. Every file operation runs on
 * the thread pool through Task.Run, and callers get open streams back, which they must dispose.
 * Reads use FileMode.Open, so a missing file faults the returned task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.Res;
using BrilaNo.AndroidApp;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;

namespace BrilaNo.AndroidApp {
	internal class SystemDataAndroid : ISystemData {
		public ILogHandler LogHandler { get; } = new AndroidLogHandler();

		private const string RememberedDevicesFileName = "remembered_devices";
		private const string SessionsDirectoryName = "sessions";
		private readonly Context context;

		public SystemDataAndroid(Context context) {
			this.context = context;
		}
		
		private string RememberedDevicesFilePath
		=> Path.Combine(context.FilesDir.AbsolutePath, RememberedDevicesFileName);

		private string SessionDirectory
		=> Path.Combine(context.FilesDir.AbsolutePath, SessionsDirectoryName);

		// run in background thread
		private static Task<Stream> OpenReadAsync(string filename)
		=> Task.Run(() => (Stream)new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
				bufferSize: 16384, useAsync: true)
		);

		/// <summary>
		/// FileMode.Create truncates any existing file, so each write replaces the earlier content.
		/// FileShare.ReadWrite lets other handles keep the file open at the same time.
		/// </summary>
		private static Task<Stream> OpenWriteAsync(string filename)
		=> Task.Run(() => (Stream)new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite,
				bufferSize: 16384, useAsync: true)
		);

		public Task<Stream> ReadRememberedDevices()
		=> OpenReadAsync(RememberedDevicesFilePath);

		public Task<Stream> WriteRememberedDevices()
		=> OpenWriteAsync(RememberedDevicesFilePath);

		/// <summary>
		/// Creates the sessions directory on first use, so a fresh install lists an empty set
		/// instead of throwing.
		/// </summary>
		public async Task<IEnumerable<SessionID>> FindSessions() {
			var ids = await Task.Run(() => {
				if (!Directory.Exists(SessionDirectory)) {
					Directory.CreateDirectory(SessionDirectory);
				}
				// The extension is matched case-insensitively. Each id is the file name without
				// its extension, which is the same value ReadSession and WriteSession append the
				// extension to.
				return Directory.GetFiles(SessionDirectory)
					.Where(filename => filename.EndsWith(FileHelper.SessionExtension, StringComparison.OrdinalIgnoreCase))
					.Select(filename => new SessionID(Path.GetFileNameWithoutExtension(filename))).ToList();
			});
			return ids;
		}

		public Task<Stream> ReadSession(SessionID id)
		=> OpenReadAsync(Path.Combine(SessionDirectory, id.ID + FileHelper.SessionExtension));

		public Task<Stream> WriteSession(SessionID id)
		=> OpenWriteAsync(Path.Combine(SessionDirectory, id.ID + FileHelper.SessionExtension));

		public async Task<Tuple<Stream, SessionID>> WriteNewSession() {
			return await Task.Run(() => {
				if (!Directory.Exists(SessionDirectory)) {
					Directory.CreateDirectory(SessionDirectory);
				}
				// Try up to 10000 times to find a new file name, in case it exists already, but don't
				// try forever to avoid an infinite loop
				for(int i = 0; i < 10000; ++i) {
					try {
						string id = Guid.NewGuid().ToString();
						string filePath = Path.Combine(SessionDirectory, id + FileHelper.SessionExtension);
						if(File.Exists(filePath)) {
							continue;
						}
						// CreateNew throws IOException if the name appeared after the File.Exists
						// check; the catch then moves on to the next GUID.
						Stream stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite,
							bufferSize: 16384, useAsync: true);
						return Tuple.Create(stream, new SessionID(id));
					}
					catch (IOException) {
						// File already exists, try again
					}
				}
				// Give up after 10000 tries, to avoid infinite loops
				throw new Exception("Could not create session.");
			});
		}

		public async Task RemoveSession(SessionID id) {
			await Task.Run(() => {
				string filePath = Path.Combine(SessionDirectory, id.ID + FileHelper.SessionExtension);
				// A missing file is ignored, so removing a session that is already gone still
				// succeeds.
				if (File.Exists(filePath)) {
					File.Delete(filePath);
				}
			});
		}
			
		/// <summary>
		/// Passes the sensor and timestamp straight to FileHelper.OpenSensorLogForWriting; the only
		/// thing added here is moving the call to the thread pool.
		/// </summary>
		public Task<TextWriter> OpenSensorLog(SensorBase sensor, DateTime timestamp) {
			return Task.Run(() => {
				// This can take a long time on an emulator, so do it in a background thread.
				return FileHelper.OpenSensorLogForWriting(sensor, timestamp);
			});
		}
	}
}
