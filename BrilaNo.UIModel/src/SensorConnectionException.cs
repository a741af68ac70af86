/*
 * Exception type with only a parameterless constructor, so it carries the default message.
 */
using System;

namespace BrilaNo.UIModel
{
    class SensorConnectionException : Exception
    {
        public SensorConnectionException() : base() { }
    }
}
