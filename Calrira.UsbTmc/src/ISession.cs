using System;
using System.Collections.Generic;

namespace Calrira.UsbTmc
{
    /// <summary>
    /// An open VISA session to one instrument; Dispose closes it.
    /// </summary>
    public interface ISession : IDisposable
{
	/// <summary>
	/// The I/O timeout in milliseconds.
	/// </summary>
	uint Timeout { get; set; }

	IEnumerable<byte> Read();

	void Write(byte[] buffer);

	ushort ReadStatusByte();

	void Clear();
}
}
