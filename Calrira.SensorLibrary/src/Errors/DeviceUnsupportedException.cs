/*
 * Raised for an unsupported device; it carries no message.
 */
using System;

namespace Calrira.SensorLibrary.Errors {
    public class DeviceUnsupportedException : Exception {
        public DeviceUnsupportedException() { }
    }
}
