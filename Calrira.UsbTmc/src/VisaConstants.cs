namespace Calrira.UsbTmc
{
    /// <summary>
    /// VISA values used by this library, as the VISA specification defines them.
    /// </summary>
    internal static class VisaConstants
{
	public const int VI_FIND_BUFLEN = 256;
	public const uint VI_NO_LOCK = 0;
	public const uint VI_TMO_IMMEDIATE = 0;
}

    internal static class VisaAttributes
{
	public const uint VI_ATTR_RSRC_IMPL_VERSION = 0x3FFF0003;
	public const uint VI_ATTR_TMO_VALUE = 0x3FFF001A;
	public const uint VI_ATTR_RSRC_MANF_NAME = 0xBFFF0174;
}

    internal static class VisaErrorCodes
{
	public const int VI_ERROR_TMO = unchecked((int)0xBFFF0015);
}
}
