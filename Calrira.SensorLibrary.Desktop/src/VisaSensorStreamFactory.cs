/*
 * Polls a resource manager every 200 ms on a background task for USB instruments with one vendor
 * ID. It wraps each newly found instrument in a session-backed SCPI stream and reports arrivals
 * and departures through events raised on the main thread. The scan loop keeps the set of known
 * streams, and each pass splits the found resources into new ones and known ones. Known ones that
 * are not seen again are reported as removed. Initialize starts the scanning, InitialScan
 * completes after the first pass, and Dispose stops the loop and waits for it.
 */
using Calrira.Utilities;
using Calrira.UsbTmc;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Desktop
{
    /// <summary>
    /// Scans for USB test instruments of this vendor through a resource manager and reports them
    /// like the other factories.
    /// </summary>
    public class VisaSensorStreamFactory : ISensorStreamFactory
	{
		const int vendorID = 0x1422;
		private readonly IMainThreadRunner mainThreadRunner;
		private readonly IResourceManager resourceManager;
		/// <summary>
		/// Shared with the device notifier; Dispose pulses it while holding its lock so anything
		/// waiting on it wakes up.
		/// </summary>
		private AsyncMonitor monitor = new AsyncMonitor();
		private Task deviceScanTask;
		private DeviceNotifier notifier;
		private bool isDisposed;

		public IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories { get; } = new IConnectionInfoFactory[0];

		/// <summary>
		/// Completed with 0 after the first scan pass, whether or not devices were found; it backs
		/// InitialScan.
		/// </summary>
		private readonly TaskCompletionSource<int> initialScanResult = new TaskCompletionSource<int>();
		/// <summary>
		/// Set by Dispose, and the scan loop races event dispatch against it. Continuations run
		/// asynchronously so they don't execute inline inside Dispose.
		/// </summary>
		private readonly TaskCompletionSource<object> disposedSignal = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);


		public VisaSensorStreamFactory(IMainThreadRunner mainThreadRunner)
		{
			this.mainThreadRunner = mainThreadRunner;
			notifier = DeviceNotifier.Create(monitor);
			// If no resource manager can be created it stays null and every scan returns without
			// finding devices.
			try
			{
				resourceManager = ResourceManager.Create();
			}
			catch
			{

			}
		}

		#region ISensorStreamFactory

		public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
		public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

		public Task InitialScan
		{
			get => initialScanResult.Task;
		}

		/// <summary>
		/// Calling this again doesn't start a second scan loop, but it does call notifier.Start
		/// again.
		/// </summary>
		public void Initialize()
		{
			if (deviceScanTask == null)
			{
				deviceScanTask = Task.Run(ScanTaskFunc);
			}
			notifier.Start();
		}

		/// <summary>
		/// The flag ends the loop after its current pass. The signal releases a pending event
		/// dispatch, so the Wait at the end isn't held until the main thread runs the callback.
		/// </summary>
		public void Dispose()
		{
			isDisposed = true;
			disposedSignal.TrySetResult(null);
			notifier.Dispose();
			using (monitor.Enter())
			{
				monitor.PulseAll();
			}
			deviceScanTask?.Wait();
		}

		private class VisaDeviceDisconnectedEventArgs : DeviceDisconnectedEventArgs
		{
			private VisaSensorStream removedStream;

			public VisaDeviceDisconnectedEventArgs(VisaSensorStream removedStream)
			{
				this.removedStream = removedStream;
			}

			/// <summary>
			/// Compares by reference, so only the exact stream object reported by this factory
			/// counts as disconnected.
			/// </summary>
			public override bool MatchesDisconnectedDevice(SensorStream stream)
			{
				return stream == removedStream;
			}
		}

		#endregion

		/// <summary>
		/// The streams set is local to this loop. FindSensorStreams removes lost streams from it,
		/// and new ones are added only after their events have been dispatched or disposal has
		/// begun.
		/// </summary>
		private async Task ScanTaskFunc()
		{
			ISet<VisaSensorStream> streams = new HashSet<VisaSensorStream>();
			while (!isDisposed)
			{
				Thread.Sleep(200);
				List<VisaSensorStream> removedStreams = new List<VisaSensorStream>();
				List<VisaSensorStream> newSensorStreams = new List<VisaSensorStream>();

				FindSensorStreams(removedStreams, streams, newSensorStreams);

				if (removedStreams.Count > 0 || newSensorStreams.Count > 0)
				{
					// Disconnections are raised before connections. If disposal fires first, the
					// wait ends without waiting for the callback.
					await Task.WhenAny(mainThreadRunner.InvokeAsync(() =>
					{
						foreach (VisaSensorStream streamArgs in removedStreams)
						{
							DeviceDisconnected?.Invoke(this, new VisaDeviceDisconnectedEventArgs(streamArgs));
						}

						foreach (VisaSensorStream streamArgs in newSensorStreams)
						{
							DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(streamArgs, null));
						}
					}), disposedSignal.Task);
				}

				foreach (var newStream in newSensorStreams)
				{
					streams.Add(newStream);
				}

				if (!initialScanResult.Task.IsCompleted)
				{
					initialScanResult.SetResult(0);
				}
			}
		}

		/// <summary>
		/// Example: known {A, B} and found A and C gives notSeen {B}. C goes to newSensorStreams,
		/// and B is moved from keptStreams to removedStreams. When nothing matches, the not-found
		/// catch falls through and every known stream is reported removed. Any other failure
		/// returns early, so that pass reports no removals.
		/// </summary>
		private void FindSensorStreams(List<VisaSensorStream> removedStreams, ISet<VisaSensorStream> keptStreams, List<VisaSensorStream> newSensorStreams)
		{
			if (resourceManager == null)
			{
				return;
			}
			List<VisaSensorStream> notSeenVisaStreams = keptStreams.ToList();
			try
			{
				// Matches any product and serial on USB0 for this vendor, e.g.
				// USB0::0x1422::?*::?*::INSTR.
				IEnumerable<IResource> availableDevices = resourceManager.FindResources($"USB0::0x{vendorID:X4}::?*::?*::INSTR");
				foreach (IResource res in availableDevices)
				{
					// Known instruments are matched by resource name rather than by object.
					if (notSeenVisaStreams.RemoveAll(stream => stream.resource.name == res.name) <= 0)
					{
						try
						{
							// An instrument that fails to open is skipped this pass and tried
							// again on the next, because it never entered keptStreams.
							newSensorStreams.Add(new VisaSensorStream(res, res.Open()));
						}
						catch (Exception)
						{
							// dev not found
						}
					}
				}
			}
			catch (VisaException e) when (e.ErrorCode == -1073807343)
			{
				//VI_ERROR_RSRC_NFOUND, no matching resources were found

			}
			catch
			{
				//if there are no resources, we don't know
				return;
			}
			foreach (var stream in notSeenVisaStreams)
			{
				keptStreams.Remove(stream);
				removedStreams.Add(stream);
			}
		}


		sealed class VisaSensorStream : SensorStream.SCPISensorStream
		{
			internal readonly IResource resource;
			private readonly ISession session;
			private bool isDisposed = false;


			public VisaSensorStream(IResource resource, ISession session)
			{
				this.resource = resource;
				this.session = session;
				// Every new session starts with a 2000 ms timeout.
				session.Timeout = 2000;
			}

			/// <summary>
			/// The getter casts the session's unsigned timeout back to int.
			/// </summary>
			public override int Timeout
			{
				get => (int)session.Timeout;
				// Negative values are clamped to zero before the unsigned cast.
				set => session.Timeout = (uint)Math.Max(0, value);
			}

			public override bool IsSameDevice(SensorStream other)
			{
				// Reference equality, so two streams on the same resource name are still different
				// devices.
				return other == this;
			}

			/// <summary>
			/// Each operation checks the flag first, so calls after Dispose throw synchronously,
			/// naming the resource, instead of returning a faulted task.
			/// </summary>
			public override Task<byte[]> Read()
			{
				if (isDisposed)
				{
					throw new ObjectDisposedException(resource.name);
				}
				// The session calls are blocking, so they run on the thread pool to keep callers
				// asynchronous.
				return Task.Run(() => session.Read().ToArray());
			}

			public override Task Write(byte[] data)
			{
				if (isDisposed)
				{
					throw new ObjectDisposedException(resource.name);
				}
				return Task.Run(() =>
				{
					session.Write(data);
				});
			}

			public override Task<byte> ReadStatusByte()
			{
				if (isDisposed)
				{
					throw new ObjectDisposedException(resource.name);
				}
				return Task.Run(() => (byte)session.ReadStatusByte());
			}

			public override Task ClearDevice()
			{
				if (isDisposed)
				{
					throw new ObjectDisposedException(resource.name);
				}
				return Task.Run(() => session.Clear());
			}

			public override void Dispose()
			{
				isDisposed = true;
				session.Dispose();
			}
		}

	}
}
