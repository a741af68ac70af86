/*
 * Exception for a rejected configuration value. Its three constructors pass the message and inner
 * exception straight to Exception.
 */
using System;

namespace Calrira.SensorLibrary.Config
{
    public class InvalidConfigValueException : Exception
    {
        public InvalidConfigValueException()
        {
        }
        public InvalidConfigValueException(string message) : base(message)
        { }
        public InvalidConfigValueException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
