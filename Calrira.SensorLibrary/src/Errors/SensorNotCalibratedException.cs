/*
 * A not-calibrated error derived from IOException, so general IOException handlers also catch it;
 * its constructors mirror SensorIOException.
 */
using System;

namespace Calrira.SensorLibrary.Errors {
    public class SensorNotCalibratedException : System.IO.IOException {
        public SensorNotCalibratedException() { }
        public SensorNotCalibratedException(string message) : base(message) { }
        public SensorNotCalibratedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
