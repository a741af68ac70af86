/*
 * Exception for a sensor timeout. It carries no extra state, only the message and inner exception
 * passed to Exception.
 */
using System;

namespace Calrira.SensorLibrary.Errors
{
    public class SensorTimeoutException : Exception
    {
        public SensorTimeoutException()
        {
        }
        public SensorTimeoutException(string message) : base(message)
        { }
        public SensorTimeoutException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
