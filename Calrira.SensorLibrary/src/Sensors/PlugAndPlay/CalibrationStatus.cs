/*
 * Holds an immutable calibration-status definition made of a query string, a 32-bit mask and a
 * 32-bit expected value, compared by value on all three.
 */
using System;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay {
    public sealed class CalibrationStatus : IEquatable<CalibrationStatus> {
        public CalibrationStatus(String query, UInt32 mask, UInt32 okValue) {
            Query = query;
            Mask = mask;
            OkValue = okValue;
        }

        public String Query { get; }

        public UInt32 Mask { get; }

        public UInt32 OkValue { get; }

        public Boolean Equals(CalibrationStatus other) {
            return other != null && Query == other.Query && Mask == other.Mask && OkValue == other.OkValue;
        }

        public override Boolean Equals(Object obj) {
            return Equals(obj as CalibrationStatus);
        }

        /// <summary>
        /// Hashing on Query alone keeps equal objects hashing alike, and it requires Query to be
        /// non-null.
        /// </summary>
        public override Int32 GetHashCode() {
            return Query.GetHashCode();
        }
    }
}
