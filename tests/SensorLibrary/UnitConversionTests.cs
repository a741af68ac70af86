using Calrira.SensorLibrary;
using Xunit;

namespace BrilaNo.Tests.SensorLibrary
{
    /// <summary>Units found by their stored IDs, converted through each kind's source unit.</summary>
    public class UnitConversionTests
    {
        private static NumUnit Unit(string id) => UnitKind.FindUnitForAnyUnitKind(new UnitID(id));

        [Theory]
        [InlineData("Unit.Milliwatts", 250, "Unit.Watts", 0.25)]
        [InlineData("Unit.Kilowatts", 1.5, "Unit.DecibelMilliWatts", 61.7609)]
        [InlineData("Unit.DecibelMilliWatts", 20, "Unit.Milliwatts", 100)]
        [InlineData("Unit.Rho", 0.5, "Unit.VSWR", 3)]
        [InlineData("Unit.VSWR", 3, "Unit.ReturnLoss", -6.0206)]
        [InlineData("Unit.ReturnLoss", -20, "Unit.MatchEfficiency", 99)]
        [InlineData("Unit.Gigahertz", 1.5, "Unit.Megahertz", 1500)]
        [InlineData("Unit.Microseconds", 250, "Unit.Milliseconds", 0.25)]
        public void ValueIsConvertedBetweenUnitsOfAKind(string from, double value, string to, double expected)
        {
            Assert.Equal(expected, Unit(from).ConvertTo(value, Unit(to)), 4);
        }

        [Fact]
        public void MatchLimitsHoldForDoubleAndDecimalValues()
        {
            // A total reflection caps VSWR at 100 and no reflection floors return loss at -200 dB,
            // on both paths; the decimal path must not divide by zero or take the log of zero.
            Assert.Equal(100, UnitKind.Match.ReflectionCoefficient.ConvertTo(1d, UnitKind.Match.VSWR));
            Assert.Equal(100m, UnitKind.Match.ReflectionCoefficient.ConvertTo(1m, UnitKind.Match.VSWR));
            Assert.Equal(-200, UnitKind.Match.ReflectionCoefficient.ConvertTo(0d, UnitKind.Match.ReturnLoss));
            Assert.Equal(-200m, UnitKind.Match.ReflectionCoefficient.ConvertTo(0m, UnitKind.Match.ReturnLoss));
        }

        [Fact]
        public void DisplayUnitIsInferredFromTheValueInTheSourceUnit()
        {
            Assert.Same(UnitKind.Power.Kilowatts, UnitKind.Power.InferUnit(1500, UnitKind.Power.Watts));
            Assert.Same(UnitKind.Power.Watts, UnitKind.Power.InferUnit(1500, UnitKind.Power.Milliwatts));
            Assert.Same(UnitKind.Power.Milliwatts, UnitKind.Power.InferUnit(0, UnitKind.Power.Watts));
            Assert.Same(UnitKind.Time.Microseconds, UnitKind.Time.InferUnit(5000, UnitKind.Time.Nanoseconds));
        }

        [Fact]
        public void UnknownUnitOrKindThrowsUnitNotFound()
        {
            Assert.Equal("Unit.Bogus", Assert.Throws<UnitNotFoundException>(() => Unit("Unit.Bogus")).ID);
            Assert.Throws<UnitNotFoundException>(() => UnitKind.FindUnitKind(new UnitKindID("UnitKind.Bogus")));
            // A unit of another kind is not found within a kind.
            Assert.Throws<UnitNotFoundException>(() => UnitKind.Power.FindUnit(UnitKind.Match.VSWR.ID));
        }
    }
}
