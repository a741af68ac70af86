/*
 * Turns device discovery replies into connection infos and reports them through DeviceFound.
 * Subclasses implement Scan and pass each received reply to HandleResponse. A reply carrying the
 * CPM marker becomes an HTTP CPM connection named by the site title read from the reply. Any other
 * reply's address is probed for BPME, and a BPME connection is reported only if that probe
 * succeeds.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Network.Sockets
{
	public abstract class XPortDeviceScannerBase : IDeviceScanner
	{
		protected const ushort xportPortNumber = 30718;
		protected const int bufferSize = 130;
		protected const int responseTimeout = 3000;

		// Offset of the "CPM" marker in the discovery response.
		private const int CPMIdentifierOffset = 93;

		// Offset of the zero-terminated site title of CPM devices in the discovery response.
		private const int CPMSiteTitleOffset = 106;

		protected readonly ILogHandler logHandler;
		private readonly HTTPSensorStreamFactory httpFactory;
		private readonly BPMESocketStreamFactory bpmeFactory;

		public abstract Task Scan();

		public XPortDeviceScannerBase(ILogHandler logHandler, HTTPSensorStreamFactory httpFactory, BPMESocketStreamFactory bpmeFactory)
		{
			this.logHandler = logHandler;
			this.httpFactory = httpFactory;
			this.bpmeFactory = bpmeFactory;
		}

		public void Initialize()
		{
		}

		/// <summary>
		/// A reply that matches neither device type yields null, so no event is raised for it.
		/// </summary>
		protected async Task HandleResponse(String address, Byte[] data, Int32 length)
		{
			var connectionInfo = await this.CreateConnectionInfo(address, data, length);
			if (connectionInfo != null)
			{
				this.NotifyDeviceFound(connectionInfo);
			}
		}

		private async Task<IConnectionInfo> CreateConnectionInfo(String address, Byte[] data, Int32 length)
		{
			// The length check keeps the three marker bytes at offsets 93 to 95 inside the
			// received data.
			if (length > CPMIdentifierOffset + 3 && data[CPMIdentifierOffset] == 0x43 && data[CPMIdentifierOffset + 1] == 0x50 && data[CPMIdentifierOffset + 2] == 0x4D)
			{
				var siteTitle = "";
				// When length is 106 or less, the title stays empty. For example, a 100-byte reply
				// gives an empty title.
				if (CPMSiteTitleOffset < length)
				{
					// If no terminator is found, the title runs to the received length. A
					// terminator at 110 yields the four bytes 106 to 109.
					int terminator = Array.IndexOf(data, (Byte)0, CPMSiteTitleOffset);
					if (terminator < 0)
					{
						siteTitle = Encoding.UTF8.GetString(data, CPMSiteTitleOffset, length - CPMSiteTitleOffset);
					}
					else
					{
						siteTitle = Encoding.UTF8.GetString(data, CPMSiteTitleOffset, terminator - CPMSiteTitleOffset);
					}
				}

				return this.httpFactory.CreateCPMConnection(siteTitle, address);
			}
			else
			{
				// Each non-CPM reply costs a network probe, which is awaited before the result is
				// decided.
				if (await this.bpmeFactory.TestBPMEConnection(address))
				{
					return this.bpmeFactory.CreateBPMEConnection(address);
				}

				return null;
			}
		}

		public event EventHandler<DeviceFoundEventArgs> DeviceFound;

		private void NotifyDeviceFound(IConnectionInfo connectionInfo)
		{
			// The null-conditional call skips raising when nothing is subscribed. Handlers run on
			// the thread that handled the reply.
			this.DeviceFound?.Invoke(this, new DeviceFoundEventArgs(connectionInfo));
		}

		public void Dispose()
		{
			// Required by interface, but unused
		}
	}
}
