/*
 * Carries a message plus the DllNotFoundException raised when the native VISA library cannot be
 * loaded.
 */
using System;

namespace Calrira.UsbTmc
{
    internal class VisaLoadException : Exception
{
	public VisaLoadException(string message, Exception innerException)
		: base(message, innerException)
	{ }
}
}
