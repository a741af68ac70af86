// Stand-in for LibUsbDotNet (the package is not available here): only the platform test the
// desktop device notifier makes.
using System;

namespace LibUsbDotNet
{
    public static class UsbDevice
    {
        /// <summary>
        /// True on Unix-like systems (Linux, macOS), where there is no Windows device-change
        /// notification and callers poll instead.
        /// </summary>
        public static bool IsLinux => Environment.OSVersion.Platform == PlatformID.Unix;
    }
}
