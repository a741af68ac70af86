/*
 * Base exception for zero-calibration failures, so catching it also catches the not-supported and
 * power-over-limit subclasses. Its parameterless form uses the ZeroCalibrationError resource text.
 */
using System;

namespace Calrira.SensorLibrary.Errors
{
    public class ZeroCalibrationException : Exception
    {
        public ZeroCalibrationException() : this(Properties.Resources.ZeroCalibrationError)
        {
        }
        public ZeroCalibrationException(string message) : base(message)
        { }
        public ZeroCalibrationException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
