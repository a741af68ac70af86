/*
 * Zero-calibration failure for unsupported calibration. It derives from ZeroCalibrationException,
 * so handlers of that type catch it, and its default message is the ZeroCalibrationNotSupported
 * resource.
 */
using System;

namespace Calrira.SensorLibrary.Errors
{
    public class ZeroCalibrationNotSupportedException : ZeroCalibrationException
    {
        public ZeroCalibrationNotSupportedException() : this(Properties.Resources.ZeroCalibrationNotSupported)
        {
        }
        public ZeroCalibrationNotSupportedException(string message) : base(message)
        { }
        public ZeroCalibrationNotSupportedException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
