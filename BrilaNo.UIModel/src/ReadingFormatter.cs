/*
 * Builds display strings for readings: a number formatted for its unit, then a separator and the
 * unit's short name. FormatForUnit picks a fixed-point format string per unit. Only the power
 * units look at max to choose the digits. The double overloads show NaN as a dash. The decimal
 * overloads skip unit-based formatting entirely.
 */
using System;
using Calrira.SensorLibrary;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    internal static class ReadingFormatter
    {
        public static string FormatForUnit(NumUnit unit, double max)
        {
            if (unit == UnitKind.Power.Watts || unit == UnitKind.Power.Kilowatts || unit == UnitKind.Power.Milliwatts)
            {
				// Decimals shrink as max grows. For max 250, (int)Log10 is 2, giving "F1". For max
				// 0.5 the log truncates to 0, giving "F3". From max 1000 up the result stays "F0",
				// because the outer Math.Max keeps it from going negative.
				return "F" + Math.Max(0, 3 - Math.Max((int)Math.Log10(max), 0)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (unit == UnitKind.Power.dBm)
            {
                return "F2";
            }
            else if (unit == UnitKind.Match.ReflectionCoefficient)
            {
                return "F3";
            }
            else if (unit == UnitKind.Match.VSWR)
            {
                return "F2";
            }
            else if (unit == UnitKind.Match.ReturnLoss)
            {
                return "F2";
            }
            else if (unit == UnitKind.Match.MatchEfficiency)
            {
                return "F2";
            }
            else if (unit == UnitKind.Temperature.Celsius)
            {
                return "F1";
            }
			else if (unit == UnitKind.Frequency.Hertz)
			{
				return "F0";
			}
			else if (unit == UnitKind.Frequency.Kilohertz || unit == UnitKind.Frequency.Megahertz || unit == UnitKind.Frequency.Gigahertz)
			{
				return "F3";
			}
			else if(unit == UnitKind.PercentKind.Percent)
			{
				return "F2";
			}
			else if(unit == UnitKind.DecibelKind.Decibels)
			{
				return "F2";
			}
			else if(unit == UnitKind.Time.Seconds || unit == UnitKind.Time.Milliseconds || unit == UnitKind.Time.Microseconds || unit == UnitKind.Time.Nanoseconds)
			{
				return "F3";
			}
            else
            {
                // Plain "F" takes its number of decimals from the current culture.
                return "F";
            }
        }

        public static string Format(string separator, NumUnit unit, double value, double max)
        {
            // NaN becomes "-" rather than the culture's NaN text.
            string formattedNumber = (double.IsNaN(value) ? "-" : value.ToString(FormatForUnit(unit, max)));
            return formattedNumber + separator + unit.ShortName;
        }

        public static string Format(string separator, Option<NumUnit> unit, double value, double max)
        {
			string formattedNumber = (double.IsNaN(value) ? "-" : value.ToString(unit.HasValue ? FormatForUnit(unit.Value, max) : "F"));
            // With no unit there is no separator or suffix, and the number uses plain "F".
            return formattedNumber + (unit.HasValue ? separator + unit.Value.ShortName : "");
        }

        public static string Format(string separator, NumUnit unit, decimal value)
        {
            // A decimal keeps its own scale here, so 1.50m prints as "1.50" without rounding.
            string formattedNumber = value.ToString();
            return formattedNumber + separator + unit.ShortName;
        }

        public static string Format(string separator, Option<NumUnit> unit, decimal value)
        {
            string formattedNumber = value.ToString();
            return formattedNumber + (unit.HasValue ? separator + unit.Value.ShortName : "");
        }
    }
}
