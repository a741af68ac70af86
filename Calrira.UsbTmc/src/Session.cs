/*
 * Wraps one native VISA session handle for instrument I/O: writes, reads, device clear,
 * status-byte reads and attribute queries. Each call passes the stored id to NativeMethods and
 * turns a negative status into a VisaException. Reads go through a retry helper that checks
 * elapsed time against Timeout. The Timeout setter pushes the value to the native session, and
 * Dispose or the finalizer closes the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calrira.UsbTmc
{
    internal class Session : ISession
{
	private readonly uint id;
	private uint timeout;

	public Session(uint id, uint timeout)
	{
		this.id = id;
		this.timeout = timeout;
	}

	~Session()
	{
		Dispose(false);
	}
	
	public uint Timeout
	{
		get { return timeout; }
		set
		{
			timeout = value;
			NativeMethods.viSetAttribute(id, VisaAttributes.VI_ATTR_TMO_VALUE, value);
		}
	}

	/// <summary>
	/// Runs body up to five times. A non-negative status returns the value, while any error other
	/// than a timeout, or a timeout once elapsed time exceeds Timeout milliseconds, throws at once.
	/// For example, with Timeout 2000 a timeout after 500 ms is retried.
	/// </summary>
	private T ReadTimeoutWorkaround<T>(Func<Tuple<T, int>> body)
	{
		var start = DateTime.Now;

		for (int i = 0; i < 5; i++)
		{
			var result = body();
			if (result.Item2 >= 0)
				return result.Item1;

			if (result.Item2 != VisaErrorCodes.VI_ERROR_TMO ||
			    (DateTime.Now - start).TotalMilliseconds > Timeout)
				throw new VisaException(result.Item2);
		}

		throw new VisaException(VisaErrorCodes.VI_ERROR_TMO);
	}

	public ushort ReadStatusByte()
	{
		return this.WithTimeout(1000, () => ReadTimeoutWorkaround(() =>
		{
			ushort status;

			int code = NativeMethods.viReadSTB(id, out status);
			return Tuple.Create(status, code);
		}));
	}

	public IEnumerable<byte> Read()
	{
		var buffer = new byte[16384];
		var bytesRead = ReadTimeoutWorkaround(() =>
		{
			uint returnCount;

			int code = NativeMethods.viRead(id, buffer, (uint)buffer.Length, out returnCount);
			return Tuple.Create(returnCount, code);
		});

		// Each call reads at most 16384 bytes and yields only the first bytesRead of them.
		return buffer.Take((int)bytesRead);
	}

	public void Write(byte[] buffer)
	{
		uint returnCount;
		int code = NativeMethods.viWrite(id, buffer, (uint)buffer.Length, out returnCount);
		if (code < 0)
			throw new VisaException(code);
	}

	public void Clear()
	{
		int code = NativeMethods.viClear(id);
		if (code < 0)
			throw new VisaException(code);
	}

	public string GetResourceImplementationVersion()
	{
		uint status;

		// Visa guarantees a best effort.
		NativeMethods.viGetAttributeUInt32(id, VisaAttributes.VI_ATTR_RSRC_IMPL_VERSION, out status);
		// Splits the packed value: bits 20 and up are major, bits 8–19 minor, bits 0–7 patch, so
		// 0x00501003 gives "5.16.3".
		uint major = status >> 20;
		uint minor = status >> 8 & 0xFFF;
		uint patch = status & 0xFF;
		return string.Format("{0}.{1}.{2}", major, minor, patch);
	}

	public string GetResourceManufacturerName()
	{
		var buffer = new StringBuilder(64);

		// Visa guarantees a best effort.
		NativeMethods.viGetAttributeString(id, VisaAttributes.VI_ATTR_RSRC_MANF_NAME, buffer);
		return buffer.ToString();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	
	private void Dispose(bool disposing)
	{
		NativeMethods.viClose(id);
	}
}
}
