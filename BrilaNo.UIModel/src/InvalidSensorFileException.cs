/*
 * Defines an assembly-internal exception type whose three constructors pass the message and inner
 * exception straight to Exception and add no state of their own.
 */
using System;
using Calrira.SensorLibrary.Sensors;
using static Calrira.SensorLibrary.Reading;
using static Calrira.SensorLibrary.ReadingResult;
using Calrira.SensorLibrary;
using Calrira.Utilities;
using BrilaNo.UIModel.Properties;

#pragma warning disable 1591


namespace BrilaNo.UIModel
{
    class InvalidSensorFileException : Exception
    {
        public InvalidSensorFileException() : base()
        { }
        public InvalidSensorFileException(string message) : base(message)
        { }
        public InvalidSensorFileException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
