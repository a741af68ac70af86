/*
 * An IOException subtype for sensor I/O failures, so handlers that catch IOException also catch
 * it.
 */
using System;

namespace Calrira.SensorLibrary.Errors {

    public class SensorIOException : System.IO.IOException {
        public SensorIOException() { }
        public SensorIOException(string message) : base(message) { }
        public SensorIOException(string message, Exception innerException) : base(message, innerException) { }
    }
}
