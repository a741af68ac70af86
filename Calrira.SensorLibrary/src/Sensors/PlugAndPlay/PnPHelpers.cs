/*
 * Converts an "H:M:S" string into a total number of seconds, reading each part as an
 * invariant-culture integer.
 */
using System;
using System.Globalization;

namespace Calrira.SensorLibrary.Sensors.PlugAndPlay
{
    internal static class PnPHelpers
    {
        public static int ParseTimespan(string str)
        {
            var parts = str?.Split(':');
            if( parts == null || parts.Length != 3 )
            {
                throw new Exception("Invalid timespan " + str);
            }
            int hours = int.Parse(parts[0], CultureInfo.InvariantCulture);
            int minutes = int.Parse(parts[1], CultureInfo.InvariantCulture);
            int seconds = int.Parse(parts[2], CultureInfo.InvariantCulture);
            // For example, "01:02:03" gives ((1*60)+2)*60+3 = 3723 seconds.
            return ((hours * 60) + minutes) * 60 + seconds;
        }
    }
}
