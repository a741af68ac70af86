/*
 * Clamps negative power readings to zero, turns a forward/reflected power pair into a reflection
 * coefficient, and parses numbers in invariant culture, yielding NaN instead of throwing.
 */
using System;
using System.Globalization;
using Calrira.SensorLibrary.Sensors.Properties;
using Nito.AsyncEx;

namespace Calrira.SensorLibrary.Sensors
{
    internal static class CommonOperations
    {
        public static double AdjustPowerReading(double value)
        {
            return value >= 0 ? value : 0;
        }

        public static double CalculateMatchReflectionCoeff(double forward, double reflected)
        {
            // Example: forward 4, reflected 1 gives sqrt(0.25) = 0.5; reflected above forward, or
            // a NaN input that fails the comparison, gives NaN, and 0/0 also yields NaN.
            return forward >= reflected
                ? Math.Sqrt(AdjustPowerReading(reflected) / AdjustPowerReading(forward))
                : double.NaN;
        }

        public static double ParseDoubleOrNaN(string str)
        {
            return double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result) ? result : double.NaN;
        }
    }
}
