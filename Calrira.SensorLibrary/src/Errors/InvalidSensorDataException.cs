/*
 * Exception for invalid sensor data. It adds no members and forwards the message and inner
 * exception to Exception.
 */
using System;

namespace Calrira.SensorLibrary.Errors
{
    public class InvalidSensorDataException : Exception
    {
        public InvalidSensorDataException()
        {
        }
        public InvalidSensorDataException(string message) : base(message)
        { }
        public InvalidSensorDataException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
