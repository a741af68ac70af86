/*
 * Zero-calibration failure for power over a limit, also caught by ZeroCalibrationException
 * handlers. Its parameterless constructor takes the same ZeroCalibrationError resource text as the
 * base default.
 */
using System;

namespace Calrira.SensorLibrary.Errors
{
    public class ZeroCalibrationPowerOverLimitException : ZeroCalibrationException
    {
        public ZeroCalibrationPowerOverLimitException() : this(Properties.Resources.ZeroCalibrationError)
        {
        }
        public ZeroCalibrationPowerOverLimitException(string message) : base(message)
        { }
        public ZeroCalibrationPowerOverLimitException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
