/*
 * Exception for a finished device. It adds no state and only forwards the message and inner
 * exception to Exception.
 */
using System;

namespace Calrira.SensorLibrary.Errors
{
    public class DeviceFinishedException : Exception
    {
        public DeviceFinishedException()
        {
        }
        public DeviceFinishedException(string message) : base(message)
        { }
        public DeviceFinishedException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
