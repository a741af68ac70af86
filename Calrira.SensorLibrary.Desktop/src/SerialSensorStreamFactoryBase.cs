/*
 * Finds serial sensors by listing port names, letting a subclass filter them, and probing each
 * port that is not yet tracked. A probe opens the port at 9600 baud, 8 data bits, no parity and
 * one stop bit, sends 'I' and reads an identification reply. The scan loop runs about every 200
 * ms. Each pass raises disconnects before connects through IMainThreadRunner and records new
 * streams keyed by port name. InitialScan completes after the first pass. Dispose stops the
 * notifier and the loop and waits for the loop to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calrira.SensorLibrary.Errors;
using Nito.AsyncEx;
using RJCP.IO.Ports;

namespace Calrira.SensorLibrary.Desktop
{
    public abstract class SerialSensorStreamFactoryBase : ISensorStreamFactory
	{
		const int vendorID = 0x1422;
		private readonly IMainThreadRunner mainThreadRunner;
		private AsyncMonitor monitor = new AsyncMonitor();
		private Task deviceScanTask;
		private DeviceNotifier notifier;
		private bool isDisposed;

		public IEnumerable<IConnectionInfoFactory> ConnectionInfoFactories { get; } = new IConnectionInfoFactory[0];

		private readonly TaskCompletionSource<object> initialScanResult = new TaskCompletionSource<object>();
		private readonly TaskCompletionSource<object> disposedSignal = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

		public SerialSensorStreamFactoryBase(IMainThreadRunner mainThreadRunner)
		{
			this.mainThreadRunner = mainThreadRunner;
			notifier = DeviceNotifier.Create(monitor);
		}

		/// <summary>
		/// Every name returned here is opened and sent an 'I' byte on the next scan if it is not
		/// already tracked.
		/// </summary>
		protected abstract IEnumerable<string> FilterPortNames(IEnumerable<string> portNames);

		#region ISensorStreamFactory
		public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
		public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

		public Task InitialScan { get => initialScanResult.Task; }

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
			deviceScanTask?.Wait();
		}

		private class SerialDeviceDisconnectedEventArgs : DeviceDisconnectedEventArgs
		{
			private readonly DesktopSerialSensorStream stream;

			public SerialDeviceDisconnectedEventArgs(DesktopSerialSensorStream stream)
			{
				this.stream = stream;
			}

			public override bool MatchesDisconnectedDevice(SensorStream stream)
			{
				return stream == this.stream;
			}
		}
		#endregion

		private async Task ScanTaskFunc()
		{
			// Keyed by port name, so a port that is already tracked is never probed again while it
			// stays listed.
			Dictionary<string, DesktopSerialSensorStream> streams = new Dictionary<string, DesktopSerialSensorStream>();
			while (!isDisposed)
			{
				Thread.Sleep(200);
				List<DesktopSerialSensorStream> removedStreams = new List<DesktopSerialSensorStream>();
				List<DesktopSerialSensorStream> newSensorStreams = new List<DesktopSerialSensorStream>();

				// Awaited because probing a new port writes to it and waits for its reply before
				// the pass can continue.
				await FindSensorStreams(removedStreams, streams, newSensorStreams);

				if (removedStreams.Count > 0 || newSensorStreams.Count > 0)
				{
					// The wait ends either when the handlers have run or when Dispose completes
					// disposedSignal, so disposal is not held up by event delivery.
					await Task.WhenAny(mainThreadRunner.InvokeAsync(() =>
					{
						foreach (var streamArgs in removedStreams)
						{
							DeviceDisconnected?.Invoke(this, new SerialDeviceDisconnectedEventArgs(streamArgs));
						}

						foreach (var streamArgs in newSensorStreams)
						{
							DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(streamArgs, null));
						}
					}), disposedSignal.Task);
				}

				
				foreach (var newStream in newSensorStreams)
				{
					streams.Add(newStream.PortName, newStream);
				}

				if (!initialScanResult.Task.IsCompleted)
				{
					initialScanResult.SetResult(null);
				}
			}
		}

		/// <summary>
		/// Check all ports and attempt devices.
		/// </summary>
		/// <param name="removedStreams">Streams that could no longer be connected to.</param>
		/// <param name="keptStreams">Streams that could still be connected to.</param>
		/// <param name="newSensorStreams">New streams that are available.</param>
		private async Task FindSensorStreams(List<DesktopSerialSensorStream> removedStreams, Dictionary<string, DesktopSerialSensorStream> keptStreams, List<DesktopSerialSensorStream> newSensorStreams)
		{
			List<DesktopSerialSensorStream> notSeenSerialStreams = keptStreams.Values.ToList();
			foreach (var port in FilterPortNames(SerialPortStream.GetPortNames()))
			{
				// Ports are matched by name, so a device that reappears on the same port name
				// counts as the same stream.
				if (notSeenSerialStreams.RemoveAll(sensorStream => sensorStream.PortName == port) <= 0)
				{
					//There was nothing in notSeenSerialStreams that was removed here, so it wasn't in keptStreams
					// => this is a new stream
					SerialPortStream portStream = null;
					try
					{
						portStream = new SerialPortStream(port, 9600, 8, Parity.None, StopBits.One);
						portStream.Open();
						portStream.WriteTimeout = 2000;
						portStream.ReadTimeout = 2000;

						// A write or read failure here, including a zero-byte read, goes to the
						// catch block, and the port is probed again on the next pass.
						var identification = await ReadIdentification(portStream);

						newSensorStreams.Add(new DesktopSerialSensorStream(portStream, identification));
					}
					catch (Exception)
					{
						//dev not found
						portStream?.Dispose();
					}
				}
			}
			foreach (var stream in notSeenSerialStreams)
			{
				// Dropping the name from the dictionary lets the port be probed afresh if it is
				// listed again.
				keptStreams.Remove(stream.PortName);
				removedStreams.Add(stream);
			}
		}

		private async Task<byte[]> ReadIdentification(SerialPortStream portStream)
		{
			await portStream.WriteAsync(new byte[] { (byte)'I' }, 0, 1);

			// Replies are capped at 40 bytes; reading stops once the buffer is full, even without
			// a terminator.
			byte[] buffer = new byte[40];
			int offset = 0;
			do
			{
				int newBytes = await portStream.ReadAsync(buffer, offset, buffer.Length - offset);
				if (newBytes <= 0)
				{
					throw new SensorIOException();
				}
				// Reads accumulate into one buffer, so a reply that arrives in pieces is joined.
				offset += newBytes;

			} while (!IsIDBufferFull(buffer, offset));
			// The trimmed copy keeps the terminator. For example, "ABC\r\n" yields 5 bytes, while
			// "AB\r\nX" has offset 5 and its last two bytes are "\nX", so reading continues.
			if (offset == buffer.Length)
			{
				return buffer;
			}
			else
			{
				return buffer.Take(offset).ToArray();
			}
		}

		/// <summary>
		/// Only the last two bytes received so far are checked, so a CR LF that is followed by more
		/// bytes does not end the read.
		/// </summary>
		private bool IsIDBufferFull(byte[] buffer, int offset)
		{
			//if we have received something longer than the max id length, we have all of it
			if (offset == buffer.Length)
			{
				return true;
			}

			//the pattern that separates the identification from the rest of the data
			return offset >= 2 && (buffer[offset - 2] == '\r' && buffer[offset - 1] == '\n');
		}

		private sealed class DesktopSerialSensorStream : SensorStream.IdentificationSensorStream
		{
			private readonly SerialPortStream portStream;

			public DesktopSerialSensorStream(SerialPortStream portStream, byte[] identification)
			{
				this.portStream = portStream;
				// The identification is stored as read, including any trailing CR LF.
				this.Identification = identification;
			}

			public override string ConnectionDescription => portStream.PortName;

			public override byte[] Identification { get; }

			public string PortName => portStream.PortName;

			public override int Timeout
			{
				get => portStream.ReadTimeout;
				set
				{
					// One value sets both the write timeout and the read timeout.
					portStream.WriteTimeout = value;
					portStream.ReadTimeout = value;
				}
			}

			public override void Dispose()
			{
				portStream.Dispose();
			}

			public override bool IsSameDevice(SensorStream other)
			{
				return other == this;
			}

			/// <summary>
			/// Reads a fixed number of bytes.
			/// </summary>
			/// <param name="bytesToRead">The number of bytes to read</param>
			/// <returns>An array with bytesToRead bytes in it.</returns>
			public override async Task<byte[]> Read(int bytesToRead)
			{
				// The read loops until exactly bytesToRead bytes arrive; a request for 0 returns
				// an empty array without reading.
				byte[] buffer = new byte[bytesToRead];
				int offset = 0;
				while (offset < buffer.Length)
				{
					int bytesRead = await portStream.ReadAsync(buffer, offset, buffer.Length - offset);
					if (bytesRead <= 0)
					{
						throw new SensorIOException();
					}
					offset += bytesRead;
				}
				return buffer;
			}


			public override Task Write(byte[] data)
			{
				// The whole array is written with no padding or framing.
				return portStream.WriteAsync(data, 0, data.Length);
			}
		}
	}
}
