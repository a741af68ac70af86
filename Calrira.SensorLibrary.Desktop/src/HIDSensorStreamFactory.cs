/*
 * Finds HID devices of one vendor ID with HidSharp and exposes each opened device as a sensor
 * stream. Initialize starts a loop that runs about every 200 ms. Each pass compares the devices
 * enumerated now with the streams opened earlier, opens the new ones, and raises
 * DeviceDisconnected and then DeviceConnected through IMainThreadRunner. InitialScan completes
 * after the first pass. Dispose sets the stop flag, releases any wait on event delivery, stops the
 * notifier and blocks until the loop returns.
 */
using Calrira.Utilities;
using HidSharp;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Desktop
{
    public class HIDSensorStreamFactory : ISensorStreamFactory
	{
		const int vendorID = 0x1422;
		private readonly IMainThreadRunner mainThreadRunner;
		private HidSharp.HidDeviceLoader loader = new HidSharp.HidDeviceLoader();
		/// <summary>
		/// Shared with the notifier, which pulses it on device changes.
		/// </summary>
		private AsyncMonitor monitor = new AsyncMonitor();
		private Task deviceScanTask;
		private DeviceNotifier notifier;
		private bool isDisposed;

		public IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories { get; } = new IConnectionInfoFactory[0];

		private readonly TaskCompletionSource<object> initialScanResult = new TaskCompletionSource<object>();
		/// <summary>
		/// RunContinuationsAsynchronously keeps TrySetResult in Dispose from running the scan
		/// loop's continuation inline on the disposing thread.
		/// </summary>
		private readonly TaskCompletionSource<object> disposedSignal = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);


		public HIDSensorStreamFactory(IMainThreadRunner mainThreadRunner)
		{
			this.mainThreadRunner = mainThreadRunner;
			notifier = DeviceNotifier.Create(monitor);
		}

		#region ISensorStreamFactory

		public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
		public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

		public Task InitialScan
		{
			get => initialScanResult.Task;
		}

		public void Initialize()
		{
			if (deviceScanTask == null)
			{
				deviceScanTask = Task.Run(ScanTaskFunc);
			}
			notifier.Start();
		}

		public void Dispose()
		{
			isDisposed = true;
			disposedSignal.TrySetResult(null);
			notifier.Dispose();
			using (monitor.Enter())
			{
				monitor.PulseAll();
			}
			// Blocks the caller until the loop finishes its current pass; an exception from the
			// loop would surface here wrapped in an AggregateException.
			deviceScanTask?.Wait();
		}

		private class HIDDeviceDisconnectedEventArgs : DeviceDisconnectedEventArgs
		{
			private readonly DesktopHIDSensorStream stream;

			public HIDDeviceDisconnectedEventArgs(DesktopHIDSensorStream stream)
			{
				this.stream = stream;
			}

			public override bool MatchesDisconnectedDevice(SensorStream stream)
			{
				// Matching is by reference, so only the exact stream object that was reported as
				// connected matches.
				return stream == this.stream;
			}
		}

		#endregion

		private async Task ScanTaskFunc()
		{
			ISet<DesktopHIDSensorStream> streams = new HashSet<DesktopHIDSensorStream>();
			while (!isDisposed)
			{
				// The pause blocks a pool thread for 200 ms on each pass.
				Thread.Sleep(200);
				List<DesktopHIDSensorStream> removedStreams = new List<DesktopHIDSensorStream>();
				List<DesktopHIDSensorStream> newSensorStreams = new List<DesktopHIDSensorStream>();

				FindSensorStreams(removedStreams, streams, newSensorStreams);

				if (removedStreams.Count > 0 || newSensorStreams.Count > 0)
				{
					// Disconnects are raised before connects within one batch, and the loop waits
					// for the handlers before it records the new streams, unless disposed meanwhile.
					await Task.WhenAny(mainThreadRunner.InvokeAsync(() =>
					{
						foreach (DesktopHIDSensorStream streamArgs in removedStreams)
						{
							DeviceDisconnected?.Invoke(this, new HIDDeviceDisconnectedEventArgs(streamArgs));
						}

						foreach (DesktopHIDSensorStream streamArgs in newSensorStreams)
						{
							DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(streamArgs, null));
						}
					}), disposedSignal.Task);
				}

				// Streams that have gone were already dropped from the set inside
				// FindSensorStreams; new ones are only recorded after their events.
				foreach (var newStream in newSensorStreams)
				{
					streams.Add(newStream);
				}

				// This completes after the first pass even when no device was found.
				if (!initialScanResult.Task.IsCompleted)
				{
					initialScanResult.SetResult(null);
				}
			}
		}

		private void FindSensorStreams(List<DesktopHIDSensorStream> removedStreams, ISet<DesktopHIDSensorStream> keptStreams, List<DesktopHIDSensorStream> newSensorStreams)
		{
			// Every tracked stream starts out as unseen and is struck off when its device is
			// enumerated. For example, with kept {A, B} and enumeration returning B and C, A is
			// reported as removed, C is opened as new, and B stays.
			List<DesktopHIDSensorStream> notSeenHidStreams = keptStreams.ToList();
			foreach (HidDevice device in loader.GetDevices(vendorID))
			{
				// RemoveAll returning zero means no tracked stream holds this device, so it is
				// treated as new.
				if (notSeenHidStreams.RemoveAll(sensorStream => sensorStream.stream.Device == device) <= 0)
				{
					try
					{
						// A device that fails to open is not recorded, so the next pass tries it
						// again.
						if (device.TryOpen(out HidStream stream))
						{
							newSensorStreams.Add(new DesktopHIDSensorStream(stream));
						}
					}
					catch (Exception)
					{
						// dev not found
					}
				}
			}
			foreach (var stream in notSeenHidStreams)
			{
				keptStreams.Remove(stream);
				removedStreams.Add(stream);
			}
		}


		class DesktopHIDSensorStream : SensorStream.HIDSensorStream
		{
			internal readonly HidStream stream;

			public DesktopHIDSensorStream(HidStream stream)
			{
				this.stream = stream;
			}

			public override ushort VendorID { get => (ushort)stream.Device.VendorID; }

			public override ushort ProductID { get => (ushort)stream.Device.ProductID; }

			public override Option<string> SerialNumber => Option.Create(stream.Device.SerialNumber);

			public override int Timeout
			{
				get => stream.ReadTimeout;
				set
				{
					// One value sets both the read timeout and the write timeout.
					stream.ReadTimeout = value;
					stream.WriteTimeout = value;
				}
			}

			public override async Task<byte[]> Read()
			{
				byte[] buff = new byte[stream.Device.MaxInputReportLength];
				int bytesRead = await stream.ReadAsync(buff, 0, buff.Length);
				// A leading zero byte is taken as a report ID and dropped. For example, 65 bytes
				// read with buff[0] == 0 gives 64 bytes.
				if (buff.Length != 0 && buff[0] == 0)
				{
					//windows style hid buffer
					return buff.Take(bytesRead).Skip(1).ToArray();
				}
				if (buff.Length > bytesRead)
				{
					//linux style hid buffer
					return buff.Take(bytesRead).ToArray();
				}
				return buff;
			}

			public override async Task Write(byte[] data, byte padding)
			{
				// Zero padding disables padding. With a maximum of 65, 10 data bytes and padding
				// 0xFF, 55 padding bytes are appended for 65 in total; longer data is sent as is.
				if (padding != 0 && data.Length < (stream.Device.MaxOutputReportLength))
				{
					data = data.Concat(Enumerable.Repeat(padding, stream.Device.MaxOutputReportLength - data.Length)).ToArray();
				}

				await stream.WriteAsync(data, 0, data.Length);
			}

			public override bool IsSameDevice(SensorStream other)
			{
				return other == this;
			}

			public override void Dispose()
			{
				stream.Dispose();
			}
		}
	}
}
