/*
 * Declares P/Invoke bindings to the VISA library for the USB-TMC types. The usual order is to open
 * a resource manager session and find resources with viFindRsrc and viFindNext. A found name is
 * then opened with viOpen, which gives an instrument session for reads, writes, attributes and
 * clears, and viClose ends it. Each function returns a VISA status, and a negative value is an
 * error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Calrira.UsbTmc
{
    /// <summary>
    /// Calls into the installed VISA library. When it is missing, the first call throws
    /// DllNotFoundException.
    /// </summary>
    internal static class NativeMethods
{
	private const string VisaLibrary = "visa32";

	[DllImport(VisaLibrary, CharSet = CharSet.Ansi)]
	public static extern int viOpenDefaultRM(out uint sesn);

	/// <summary>
	/// desc receives the first match, so the builder needs room for VI_FIND_BUFLEN characters.
	/// findList and retCnt drive the later viFindNext calls.
	/// </summary>
	[DllImport(VisaLibrary, CharSet = CharSet.Ansi)]
	public static extern int viFindRsrc(uint sesn, string expr, out uint findList, out uint retCnt, StringBuilder desc);

	[DllImport(VisaLibrary, CharSet = CharSet.Ansi)]
	public static extern int viFindNext(uint findList, StringBuilder desc);

	/// <summary>
	/// On success, vi holds the new instrument session and the caller owns it until viClose.
	/// </summary>
	[DllImport(VisaLibrary, CharSet = CharSet.Ansi)]
	public static extern int viOpen(uint sesn, string name, uint mode, uint timeout, out uint vi);

	[DllImport(VisaLibrary)]
	public static extern int viClose(uint vi);

	// ViAttrState is pointer-sized: 32 bits in 32-bit processes, 64 bits in 64-bit ones.
	[DllImport(VisaLibrary)]
	public static extern int viSetAttribute(uint vi, uint attribute, UIntPtr attrState);

	/// <summary>
	/// viGetAttribute is bound twice with different out types. Use this one only for 32-bit
	/// attributes such as VI_ATTR_TMO_VALUE.
	/// </summary>
	[DllImport(VisaLibrary, EntryPoint = "viGetAttribute")]
	public static extern int viGetAttributeUInt32(uint vi, uint attribute, out uint attrState);

	/// <summary>
	/// This binding is for string attributes such as VI_ATTR_RSRC_MANF_NAME. The builder must be
	/// large enough for the returned text.
	/// </summary>
	[DllImport(VisaLibrary, EntryPoint = "viGetAttribute", CharSet = CharSet.Ansi)]
	public static extern int viGetAttributeString(uint vi, uint attribute, StringBuilder attrState);

	[DllImport(VisaLibrary)]
	public static extern int viReadSTB(uint vi, out ushort status);

	/// <summary>
	/// retCount gives the bytes actually placed in buffer, which can be fewer than count.
	/// </summary>
	[DllImport(VisaLibrary)]
	public static extern int viRead(uint vi, byte[] buffer, uint count, out uint retCount);

	[DllImport(VisaLibrary)]
	public static extern int viWrite(uint vi, byte[] buffer, uint count, out uint retCount);

	[DllImport(VisaLibrary)]
	public static extern int viClear(uint vi);
}
}
