using System;

namespace Calrira.UsbTmc
{
    /// <summary>
    /// Raised when a VISA call returns a negative (error) status.
    /// </summary>
    public class VisaException : Exception
{
	public VisaException(int status)
		: base(string.Format("VISA error 0x{0:X8}", status))
	{
		ErrorCode = status;
	}

	/// <summary>
	/// The VISA status code, e.g. VI_ERROR_RSRC_NFOUND (0xBFFF0011).
	/// </summary>
	public int ErrorCode { get; }
}
}
