/*
 * Defines a fixed set of measurement kinds, each a singleton that holds its units, and converts
 * values by routing each one through its kind's source unit. A value in any unit goes into
 * source-unit terms with ConvertToSourceUnit and comes out with the target unit's
 * ConvertFromSourceUnit, so two units of one kind never convert directly into each other.
 * InferUnit follows the same route: it first converts to the source unit, then lets the kind
 * choose a display unit from that number. The static constructor collects the eight kind
 * singletons into AllUnitKinds, which the static lookup methods search. Each unit refers back to
 * its kind through those same static properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Calrira.SensorLibrary
{
    /// <summary>
    /// Subclasses can only be declared in this assembly because the constructor is internal. The
    /// built-in kinds are nested below, and the static property initializers create one instance of
    /// each.
    /// </summary>
    public abstract class UnitKind
    {
        // A number of different UnitKinds. We might have more over time or not.
        // The built-in Unit.Kind's are useful for things like equality
        // comparisons and switch statements.
        public static PowerType Power { get; } = new PowerType();
        public static MatchType Match { get; } = new MatchType();
        public static FrequencyType Frequency { get; } = new FrequencyType();
        public static TemperatureType Temperature { get; } = new TemperatureType();
        public static TimeType Time { get; } = new TimeType();
        public static DecibelKindType DecibelKind { get; } = new DecibelKindType();
        public static PercentKindType PercentKind { get; } = new PercentKindType();

        /// <summary>
        /// NoneUnitKind is added last to AllUnitKinds, so searches that span kinds reach its single
        /// unit only after checking every other kind's units.
        /// </summary>
        public static NoneUnitKindType NoneUnitKind { get; } = new NoneUnitKindType();

        /// <summary>
        /// Assigned once in the static constructor, which runs after all the property initializers
        /// above, so it never holds a null kind. A kind that is added as a property but left out of
        /// that list cannot be found by FindUnitKind or FindUnitForAnyUnitKind.
        /// </summary>
        public static IReadOnlyList<UnitKind> AllUnitKinds { get; }

        /// <summary>
        /// Internal, so only code in this assembly can derive new kinds; other code works with the
        /// singleton instances.
        /// </summary>
        internal UnitKind()
        {
        }

        /// <summary>
        /// Key that FindUnitKind compares against when it searches AllUnitKinds.
        /// </summary>
        public abstract UnitKindID ID { get; }
        public abstract string Name { get; }

        // What is this which can be typecast to double, capable of representing absolutely, for example, the reflection coefficient?
        public abstract NumUnit SourceUnit { get; }

        // Units of this kind which should be presented before others.
        public abstract NumUnit DefaultUnit { get; }

        // All units of this kind.
        public abstract IReadOnlyList<NumUnit> Units { get; }

        /// <summary>
        /// Scans Units in list order and returns the first unit whose ID equals id. For example,
        /// PowerType given the milliwatts ID returns the second entry of its list, while an ID
        /// belonging to another kind throws.
        /// </summary>
        public NumUnit FindUnit(UnitID id)
        {
            try
            {
                return Units.First(unit => unit.ID == id);
            }
            catch (InvalidOperationException e)
            {
                // Enumerable.First throws InvalidOperationException when nothing matches,
                // including when Units is empty. It is rethrown as UnitNotFoundException with the
                // original as the inner exception, so callers see one exception type for a missing
                // unit.
                throw new UnitNotFoundException(id, e);
            }
        }

        // Reasonable conversions from default source units to this unit kind's units, as you would want it.
        // These are all pretty subjective and most certainly don't handle all cases.
        internal abstract NumUnit InferUnitFromSourceUnitValue(double sourceUnitValue);
        /// <summary>
        /// Overload that also receives the unit used before. The base version discards
        /// previousUnit, and no kind in this file overrides it, so the choice depends on the value
        /// alone.
        /// </summary>
        internal virtual NumUnit InferUnitFromSourceUnitValue(double sourceUnitValue, NumUnit previousUnit)
        {
            return InferUnitFromSourceUnitValue(sourceUnitValue);
        }

        /// <summary>
        /// Converts value into the kind's source unit using valueUnit's own conversion, so the
        /// number must be expressed in valueUnit. For example, InferUnit(40, Power.dBm) gives
        /// 10^((40-30)/10) = 10 W, and PowerType then chooses Watts.
        /// </summary>
        public NumUnit InferUnit(double value, NumUnit valueUnit)
        {
            return InferUnitFromSourceUnitValue(valueUnit.ConvertToSourceUnit(value));
        }

        /// <summary>
        /// Same as the two-argument form, except previousUnit is passed to the three-argument
        /// InferUnitFromSourceUnitValue, where the base implementation ignores it.
        /// </summary>
        public NumUnit InferUnit(double value, NumUnit valueUnit, NumUnit previousUnit)
        {
            return InferUnitFromSourceUnitValue(valueUnit.ConvertToSourceUnit(value), previousUnit);
        }

        // Finds the unit kind with the specified ID.
        public static UnitKind FindUnitKind(UnitKindID id)
        {
            try
            {
                // Searches AllUnitKinds in the order the static constructor built it, from Power
                // first to NoneUnitKind last. If nothing matches, First throws
                // InvalidOperationException, which is rethrown as UnitNotFoundException carrying
                // the kind ID.
                return AllUnitKinds.First(unitKind => unitKind.ID == id);
            }
            catch(InvalidOperationException e)
            {
                throw new UnitNotFoundException(id, e);
            }
        }


        // Finds the specified unit in any one unit kind.
        public static NumUnit FindUnitForAnyUnitKind(UnitID id)
        {
            try
            {
                // Flattens every kind's Units in AllUnitKinds order and takes the first ID match,
                // so if two kinds shared a unit ID, the earlier kind would win. A Time unit, for
                // example, is reached only after all the Power, Match, Frequency and Temperature
                // units have been checked.
                return AllUnitKinds.SelectMany(unitKind => unitKind.Units).First(unit => unit.ID == id);
            }
            catch (InvalidOperationException e)
            {
                // Wraps the InvalidOperationException from First, so a missing unit ID surfaces as
                // UnitNotFoundException just as it does in FindUnit.
                throw new UnitNotFoundException(id, e);
            }
        }

        // Built-in unit kinds. These are all singletons.
        public sealed class PowerType : UnitKind
        {
            /// <summary>
            /// Compared by FindUnitKind; each kind class creates its own ID with a different
            /// string.
            /// </summary>
            private UnitKindID id = new UnitKindID("UnitKind.Power");
            public override UnitKindID ID { get { return id; } }

            private string name = "Power";
            public override string Name { get { return name; } }


            /// <summary>
            /// Public handles to this kind's units. The unit classes are private nested types, so
            /// callers reach units only through these properties or through Units.
            /// </summary>
            public NumUnit Watts { get { return watts; } }
            public NumUnit Milliwatts { get { return milliwatts; } }
            public NumUnit Kilowatts { get { return kilowatts; } }
            public NumUnit dBm { get { return decibelmilliwatts; } }


            /// <summary>
            /// Instance field initializers run before the constructor body, so these fields are
            /// already set when the constructor reads them through the properties above.
            /// </summary>
            private NumUnit watts = new WattsType();
            private NumUnit milliwatts = new MilliwattsType();
            private NumUnit kilowatts = new KilowattsType();
            private NumUnit decibelmilliwatts = new dBmType();

            internal PowerType()
            {
                // The order of this list becomes the order of Units, which FindUnit and
                // FindUnitForAnyUnitKind follow. The ReadOnlyCollection wrapper exposes the list
                // without any way to change it.
                var list = new List<NumUnit>();

                list.Add(Watts);
                list.Add(Milliwatts);
                list.Add(Kilowatts);
                list.Add(dBm);

                Units = new ReadOnlyCollection<NumUnit>(list);
            }

            /// <summary>
            /// Watts is the pivot that every power conversion passes through. For example, 2500 mW
            /// becomes 2.5 W through Milliwatts.ConvertToSourceUnit, then 2.5 kW... rather, 0.0025
            /// kW through Kilowatts.ConvertFromSourceUnit.
            /// </summary>
            public override NumUnit SourceUnit { get { return Watts; } }

            public override NumUnit DefaultUnit { get { return Watts; } }

            /// <summary>
            /// A get-only auto-property, assignable only in the constructor, so this kind's unit
            /// list is fixed once it is built.
            /// </summary>
            public override IReadOnlyList<NumUnit> Units { get; }

            internal override NumUnit InferUnitFromSourceUnitValue(double sourceUnitValue)
            {
                // Chooses by magnitude in watts: 1500 gives Kilowatts, 3 gives Watts and 0.25
                // gives Milliwatts. Negative values stay in Watts, while exactly 0 falls through
                // to Milliwatts, and dBm is never chosen. NaN fails every comparison and also ends
                // in Milliwatts.
                if (sourceUnitValue >= 1000)
                    return Kilowatts;

                else if (sourceUnitValue >= 1)
                    return Watts;

                else if (sourceUnitValue < 0)
                    return Watts;

                else
                    return Milliwatts;
            }

            sealed class WattsType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Watts");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Watts"; } }
                public override string ShortName { get { return "W"; } }

                /// <summary>
                /// Reads the static Power property when called rather than storing it, so it does
                /// not matter that this unit is created inside the PowerType constructor, before
                /// Power has been assigned.
                /// </summary>
                public override UnitKind UnitKind { get { return Power; } }


                /// <summary>
                /// Identity conversions, because watts are the source unit.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return value; }
                internal override double ConvertToSourceUnit(double value) { return value; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }

            sealed class MilliwattsType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Milliwatts");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Milliwatts"; } }
                public override string ShortName { get { return "mW"; } }

                public override UnitKind UnitKind { get { return Power; } }


                /// <summary>
                /// Watts times 1000: 0.25 W gives 250 mW, and ConvertToSourceUnit divides by 1000
                /// to undo it.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return value * 1000; }
                internal override double ConvertToSourceUnit(double value) { return value / 1000; }

                /// <summary>
                /// The decimal overloads mirror the double ones using decimal arithmetic; a product
                /// beyond decimal's range throws OverflowException.
                /// </summary>
                internal override decimal ConvertFromSourceUnit(decimal value) { return value * 1000; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value / 1000; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }

            sealed class KilowattsType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Kilowatts");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Kilowatts"; } }
                public override string ShortName { get { return "kW"; } }

                public override UnitKind UnitKind { get { return Power; } }


                /// <summary>
                /// Watts divided by 1000: 2500 W gives 2.5 kW, and the inverse multiplies by 1000.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return value / 1000; }
                internal override double ConvertToSourceUnit(double value) { return value * 1000; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value / 1000; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value * 1000; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }

            sealed class dBmType : NumUnit
            {
                private UnitID id = new UnitID("Unit.DecibelMilliWatts");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "dBm"; } }
                public override string ShortName { get { return "dBm"; } }

                public override UnitKind UnitKind { get { return Power; } }


                /// <summary>
                /// Logarithmic relative to one milliwatt: 1 W gives 30 + 10*log10(1) = 30 dBm,
                /// 0.001 W gives 0 dBm, and 0 W gives negative infinity in double arithmetic. The
                /// inverse maps 40 dBm to 10^((40-30)/10) = 10 W.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return 30 + 10 * Math.Log10(value); }
                internal override double ConvertToSourceUnit(double value) { return Math.Pow(10, (value - 30) / 10); }

                /// <summary>
                /// The decimal forms compute Log10 and Pow in double, so precision is limited to
                /// double. A zero or negative input produces an infinite or NaN logarithm, and
                /// casting that to decimal throws OverflowException.
                /// </summary>
                internal override decimal ConvertFromSourceUnit(decimal value) { return 30 + 10 * (decimal)Math.Log10((double)value); }
                internal override decimal ConvertToSourceUnit(decimal value) { return (decimal)Math.Pow(10, (double)((value - 30) / 10)); }

                /// <summary>
                /// Works in dB, so the minimum is thirty dB below the maximum: a maximum of 20 dBm
                /// gives a minimum of -10 dBm.
                /// </summary>
                public override double InferMinimumFromMaximum(double max) { return max - 30; }
            }
        }

        public sealed class MatchType : UnitKind
        {
            private UnitKindID id = new UnitKindID("UnitKind.Match");
            public override UnitKindID ID { get { return id; } }

            private string name = "Match";
            public override string Name { get { return name; } }

            public NumUnit ReflectionCoefficient { get { return rho; } }
            public NumUnit VSWR { get { return vswr; } }
            public NumUnit ReturnLoss { get { return returnLoss; } }
            public NumUnit MatchEfficiency { get { return matchEfficiency; } }

            /// <summary>
            /// Each field holds this kind's only instance of the matching private unit class, and
            /// Units lists these same objects.
            /// </summary>
            private NumUnit rho = new ReflectionCoefficientType();
            private NumUnit vswr = new VSWRType();
            private NumUnit returnLoss = new ReturnLossType();
            private NumUnit matchEfficiency = new MatchEfficiencyType();

            internal MatchType()
            {
                var list = new List<NumUnit>();

                list.Add(ReflectionCoefficient);
                list.Add(VSWR);
                list.Add(ReturnLoss);
                list.Add(MatchEfficiency);

                Units = new ReadOnlyCollection<NumUnit>(list);
            }

            /// <summary>
            /// The reflection coefficient magnitude is the pivot, and VSWR, return loss and
            /// efficiency are each computed from ρ. Converting VSWR 3 to return loss therefore goes
            /// 3 to ρ 0.5, then to 20*log10(0.5) ≈ -6.02 dB.
            /// </summary>
            public override NumUnit SourceUnit { get { return ReflectionCoefficient; } }

            public override NumUnit DefaultUnit { get { return VSWR; } }

            public override IReadOnlyList<NumUnit> Units { get; }

            /// <summary>
            /// Always returns VSWR whatever the value, unlike PowerType and TimeType, which choose
            /// by magnitude.
            /// </summary>
            internal override NumUnit InferUnitFromSourceUnitValue(double sourceUnitValue)
            {
                return DefaultUnit;
            }

            sealed class ReflectionCoefficientType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Rho");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Reflection Coefficient"; } }
                public override string ShortName { get { return "ρ"; } }

                /// <summary>
                /// Reads the static Match property at call time, so it works even though this unit
                /// is constructed inside the MatchType constructor.
                /// </summary>
                public override UnitKind UnitKind { get { return Match; } }


                internal override double ConvertFromSourceUnit(double value) { return value; }
                internal override double ConvertToSourceUnit(double value) { return value; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }

            sealed class VSWRType : NumUnit
            {
                private UnitID id = new UnitID("Unit.VSWR");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "VSWR"; } }
                public override string ShortName { get { return "VSWR"; } }

                public override UnitKind UnitKind { get { return Match; } }


                /// <summary>
                /// VSWR = (1+ρ)/(1-ρ), capped at 100: ρ 0.5 gives 3 and ρ 0 gives 1. At ρ = 1 the
                /// double division gives positive infinity, which Math.Min turns into 100.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return Math.Min((1 + value) / (1 - value), 100); }
                /// <summary>
                /// The inverse is (VSWR-1)/(VSWR+1), so 3 gives 0.5. Because of the cap, ρ 1
                /// converted to VSWR and back comes out as 99/101 ≈ 0.980.
                /// </summary>
                internal override double ConvertToSourceUnit(double value) { return (value - 1) / (value + 1); }

                /// <summary>
                /// Decimal division by zero throws DivideByZeroException instead of producing
                /// infinity, so ρ exactly 1 is mapped to the cap of 100 before any division.
                /// </summary>
                internal override decimal ConvertFromSourceUnit(decimal value) { return value == 1 ? 100 : Math.Min((1 + value) / (1 - value), 100); }
                internal override decimal ConvertToSourceUnit(decimal value) { return (value - 1) / (value + 1); }

                /// <summary>
                /// A VSWR of 1 corresponds to ρ 0, the lowest value ConvertFromSourceUnit gives for
                /// ρ from 0 to 1.
                /// </summary>
                public override double InferMinimumFromMaximum(double max) { return 1; }
            }

            sealed class ReturnLossType : NumUnit
            {
                private UnitID id = new UnitID("Unit.ReturnLoss");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Return Loss (dB)"; } }
                public override string ShortName { get { return "RL (dB)"; } }

                public override UnitKind UnitKind { get { return Match; } }


                /// <summary>
                /// Return loss here is 20*log10(ρ), which is negative for ρ below 1: ρ 0.1 gives
                /// -20 dB. ρ 0 gives negative infinity, which Math.Max raises to the floor of -200.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return Math.Max(20 * Math.Log10(value), -200); }
                /// <summary>
                /// The inverse is 10^(RL/20): -20 dB gives 0.1, and the -200 floor maps back to
                /// 1e-10 rather than 0.
                /// </summary>
                internal override double ConvertToSourceUnit(double value) { return Math.Pow(10, value / 20); }

                /// <summary>
                /// Non-positive ρ returns -200 before the logarithm is taken, because casting an
                /// infinite or NaN double to decimal would throw OverflowException.
                /// </summary>
                internal override decimal ConvertFromSourceUnit(decimal value) { return value <= 0 ? -200 : Math.Max(20 * (decimal)Math.Log10((double)value), -200); }
                internal override decimal ConvertToSourceUnit(decimal value) { return (decimal)Math.Pow(10, (double)value / 20); }

                /// <summary>
                /// Matches the -200 floor that ConvertFromSourceUnit applies.
                /// </summary>
                public override double InferMinimumFromMaximum(double max) { return -200; }
            }

            sealed class MatchEfficiencyType : NumUnit
            {
                private UnitID id = new UnitID("Unit.MatchEfficiency");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Match Efficiency (%)"; } }
                public override string ShortName { get { return "Eff. (%)"; } }

                public override UnitKind UnitKind { get { return Match; } }


                /// <summary>
                /// Efficiency = 100*(1-ρ²): ρ 0.5 gives 75%, ρ 0 gives 100% and ρ 1 gives 0%.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return 100 * (1 - value * value); }
                /// <summary>
                /// The inverse is sqrt(1 - eff/100), so 75 gives 0.5. Above 100% the argument is
                /// negative and Math.Sqrt returns NaN; in the decimal form below, that NaN cast to
                /// decimal throws OverflowException.
                /// </summary>
                internal override double ConvertToSourceUnit(double value) { return Math.Sqrt(1 - value / 100); }

                /// <summary>
                /// Squaring keeps the sign of ρ from mattering, so ρ -0.5 also gives 75%, while the
                /// inverse always returns the non-negative root.
                /// </summary>
                internal override decimal ConvertFromSourceUnit(decimal value) { return 100 * (1 - value * value); }
                internal override decimal ConvertToSourceUnit(decimal value) { return (decimal)Math.Sqrt(1 - (double)value / 100); }

                public override double InferMinimumFromMaximum(double max) { return 100; }
            }
        }

        public sealed class FrequencyType : UnitKind
        {
            private UnitKindID id = new UnitKindID("UnitKind.Frequency");
            public override UnitKindID ID { get { return id; } }

            private string name = "Frequency";
            public override string Name { get { return name; } }
            

            public NumUnit Hertz { get { return hertz; } }
            public NumUnit Kilohertz { get { return kilohertz; } }
            public NumUnit Megahertz { get { return megahertz; } }
            public NumUnit Gigahertz { get { return gigahertz; } }

            private NumUnit hertz = new HertzType();
            private NumUnit kilohertz = new KilohertzType();
            private NumUnit megahertz = new MegahertzType();
            private NumUnit gigahertz = new GigahertzType();

            internal FrequencyType()
            {
                var list = new List<NumUnit>();

                list.Add(Hertz);
                list.Add(Kilohertz);
                list.Add(Megahertz);
                list.Add(Gigahertz);

                Units = new ReadOnlyCollection<NumUnit>(list);
            }

            /// <summary>
            /// Hertz is the pivot: 2.4e9 Hz becomes 2400 MHz through
            /// Megahertz.ConvertFromSourceUnit, and 2.4 GHz returns to 2.4e9 Hz through
            /// Gigahertz.ConvertToSourceUnit.
            /// </summary>
            public override NumUnit SourceUnit { get { return Hertz; } }

            /// <summary>
            /// The default is Megahertz even though values are stored and converted in hertz.
            /// </summary>
            public override NumUnit DefaultUnit { get { return Megahertz; } }

            public override IReadOnlyList<NumUnit> Units { get; }

            /// <summary>
            /// Always returns Megahertz whatever the magnitude, so a 50 Hz value is still shown as
            /// 0.00005 MHz.
            /// </summary>
            internal override NumUnit InferUnitFromSourceUnitValue(double sourceUnitValue)
            {
                return DefaultUnit;
            }

            sealed class HertzType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Hertz");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Hertz"; } }
                public override string ShortName { get { return "Hz"; } }

                public override UnitKind UnitKind { get { return Frequency; } }


                /// <summary>
                /// Identity conversions, because hertz are the source unit.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return value; }
                internal override double ConvertToSourceUnit(double value) { return value; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }

            sealed class KilohertzType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Kilohertz");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Kilohertz"; } }
                public override string ShortName { get { return "kHz"; } }

                public override UnitKind UnitKind { get { return Frequency; } }


                /// <summary>
                /// Hertz divided by 1000: 2500 Hz gives 2.5 kHz, and the inverse multiplies back.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return value / 1000; }
                internal override double ConvertToSourceUnit(double value) { return value * 1000; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value / 1000; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value * 1000; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }

            sealed class MegahertzType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Megahertz");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Megahertz"; } }
                public override string ShortName { get { return "MHz"; } }

                public override UnitKind UnitKind { get { return Frequency; } }


                internal override double ConvertFromSourceUnit(double value) { return value / 1000000; }
                internal override double ConvertToSourceUnit(double value) { return value * 1000000; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value / 1000000; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value * 1000000; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }

            sealed class GigahertzType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Gigahertz");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Gigahertz"; } }
                public override string ShortName { get { return "GHz"; } }

                public override UnitKind UnitKind { get { return Frequency; } }


                internal override double ConvertFromSourceUnit(double value) { return value / 1000000000; }
                internal override double ConvertToSourceUnit(double value) { return value * 1000000000; }

                /// <summary>
                /// Multiplying a decimal by 1e9 throws OverflowException if the product exceeds
                /// decimal's range of roughly 7.9e28.
                /// </summary>
                internal override decimal ConvertFromSourceUnit(decimal value) { return value / 1000000000; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value * 1000000000; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }
        }

        public sealed class TemperatureType : UnitKind
        {
            private UnitKindID id = new UnitKindID("UnitKind.Temperature");
            public override UnitKindID ID { get { return id; } }

            private string name = "Temperature";
            public override string Name { get { return name; } }
            

            /// <summary>
            /// Celsius is the only unit, so it is the source, default and inferred unit, and every
            /// conversion is the identity.
            /// </summary>
            public NumUnit Celsius { get { return celsius; } }

            private NumUnit celsius = new CelsiusType();

            internal TemperatureType()
            {
                var list = new List<NumUnit>();

                list.Add(Celsius);

                Units = new ReadOnlyCollection<NumUnit>(list);
            }

            public override NumUnit SourceUnit { get { return Celsius; } }

            public override NumUnit DefaultUnit { get { return Celsius; } }

            public override IReadOnlyList<NumUnit> Units { get; }

            /// <summary>
            /// With a single unit there is nothing to choose, so Celsius is returned for every
            /// value.
            /// </summary>
            internal override NumUnit InferUnitFromSourceUnitValue(double sourceUnitValue)
            {
                return DefaultUnit;
            }

            sealed class CelsiusType : NumUnit
            {
                private UnitID id = new UnitID("Unit.CelsiusDegrees");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Celsius"; } }
                public override string ShortName { get { return "°C"; } }

                public override UnitKind UnitKind { get { return Temperature; } }


                internal override double ConvertFromSourceUnit(double value) { return value; }
                internal override double ConvertToSourceUnit(double value) { return value; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value; }

                /// <summary>
                /// The minimum is one hundred degrees below the maximum: a maximum of 85 gives -15.
                /// </summary>
                public override double InferMinimumFromMaximum(double max) { return max - 100; }
            }
        }

        public sealed class TimeType : UnitKind
        {
            private UnitKindID id = new UnitKindID("UnitKind.Time");
            public override UnitKindID ID { get { return id; } }

            private string name = "Time";
            public override string Name { get { return name; } }
            

            public NumUnit Seconds { get { return seconds; } }
            public NumUnit Milliseconds { get { return millis; } }
            public NumUnit Microseconds { get { return micros; } }
            public NumUnit Nanoseconds { get { return nanos; } }

            private NumUnit seconds = new SecondsType();
            private NumUnit millis = new MillisecondsType();
            private NumUnit micros = new MicrosecondsType();
            private NumUnit nanos = new NanosecondsType();

            internal TimeType()
            {
                var list = new List<NumUnit>();

                list.Add(Seconds);
                list.Add(Milliseconds);
                list.Add(Microseconds);
                list.Add(Nanoseconds);

                Units = new ReadOnlyCollection<NumUnit>(list);
            }

            /// <summary>
            /// Seconds is the pivot: 0.0025 s becomes 2.5 ms through
            /// Milliseconds.ConvertFromSourceUnit.
            /// </summary>
            public override NumUnit SourceUnit { get { return Seconds; } }

            public override NumUnit DefaultUnit { get { return Seconds; } }

            public override IReadOnlyList<NumUnit> Units { get; }

            internal override NumUnit InferUnitFromSourceUnitValue(double sourceUnitValue)
            {
                // Chooses by magnitude in seconds: 2, or any value at or below 0, gives Seconds;
                // 0.0025 gives Milliseconds; 0.00002 gives Microseconds; and 0.0000005 gives
                // Nanoseconds. NaN fails every comparison and ends in Nanoseconds.
                if (sourceUnitValue >= 1 || sourceUnitValue <= 0)
                    return Seconds;

                else if (sourceUnitValue >= .001)
                    return Milliseconds;

                else if (sourceUnitValue >= .000001)
                    return Microseconds;

                else
                    return Nanoseconds;
            }

            sealed class SecondsType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Seconds");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Seconds"; } }
                public override string ShortName { get { return "sec"; } }

                public override UnitKind UnitKind { get { return Time; } }


                internal override double ConvertFromSourceUnit(double value) { return value; }
                internal override double ConvertToSourceUnit(double value) { return value; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }

            sealed class MillisecondsType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Milliseconds");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Milliseconds"; } }
                public override string ShortName { get { return "ms"; } }

                public override UnitKind UnitKind { get { return Time; } }


                /// <summary>
                /// Seconds times 1000: 0.0025 s gives 2.5 ms, and ConvertToSourceUnit divides by
                /// 1000 to undo it.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return value * 1000; }
                internal override double ConvertToSourceUnit(double value) { return value / 1000; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value * 1000; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value / 1000; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }

            sealed class MicrosecondsType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Microseconds");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Microseconds"; } }
                public override string ShortName { get { return "μs"; } }

                public override UnitKind UnitKind { get { return Time; } }


                /// <summary>
                /// Seconds times 1e6: 0.00002 s gives 20 μs.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return value * 1000000; }
                internal override double ConvertToSourceUnit(double value) { return value / 1000000; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value * 1000000; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value / 1000000; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }

            sealed class NanosecondsType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Nanoseconds");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Nanoseconds"; } }
                public override string ShortName { get { return "ns"; } }

                public override UnitKind UnitKind { get { return Time; } }


                /// <summary>
                /// Seconds times 1e9: 5e-7 s gives 500 ns. In the decimal overloads, a product past
                /// decimal's range throws OverflowException.
                /// </summary>
                internal override double ConvertFromSourceUnit(double value) { return value * 1000000000; }
                internal override double ConvertToSourceUnit(double value) { return value / 1000000000; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value * 1000000000; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value / 1000000000; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }
        }

        public sealed class DecibelKindType : UnitKind
        {
            private UnitKindID id = new UnitKindID("UnitKind.DecibelKind");
            public override UnitKindID ID { get { return id; } }

            private string name = "Decibels";
            public override string Name { get { return name; } }
            

            /// <summary>
            /// A single unit, so the source, default and inferred units coincide and all
            /// conversions are the identity.
            /// </summary>
            public NumUnit Decibels { get { return db; } }

            private NumUnit db = new DecibelsType();

            internal DecibelKindType()
            {
                var list = new List<NumUnit>();

                list.Add(Decibels);

                Units = new ReadOnlyCollection<NumUnit>(list);
            }

            public override NumUnit SourceUnit { get { return Decibels; } }

            public override NumUnit DefaultUnit { get { return Decibels; } }

            public override IReadOnlyList<NumUnit> Units { get; }

            internal override NumUnit InferUnitFromSourceUnitValue(double sourceUnitValue)
            {
                return DefaultUnit;
            }

            sealed class DecibelsType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Decibel");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Decibels"; } }
                public override string ShortName { get { return "dB"; } }

                /// <summary>
                /// Belongs to the DecibelKind singleton, separate from Power's dBm, so FindUnit on
                /// Power cannot return it.
                /// </summary>
                public override UnitKind UnitKind { get { return DecibelKind; } }


                internal override double ConvertFromSourceUnit(double value) { return value; }
                internal override double ConvertToSourceUnit(double value) { return value; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value; }

                /// <summary>
                /// The minimum is 30 dB below the maximum, the same rule as dBm: a maximum of 10 dB
                /// gives -20 dB.
                /// </summary>
                public override double InferMinimumFromMaximum(double max) { return max - 30; }
            }
        }

        public sealed class PercentKindType : UnitKind
        {
            private UnitKindID id = new UnitKindID("UnitKind.PercentKind");
            public override UnitKindID ID { get { return id; } }

            private string name = "Percent";
            public override string Name { get { return name; } }
            

            /// <summary>
            /// Plain percent with identity conversions; unlike MatchEfficiency, it is not computed
            /// from another quantity.
            /// </summary>
            public NumUnit Percent { get { return percent; } }


            private NumUnit percent = new PercentType();

            internal PercentKindType()
            {
                var list = new List<NumUnit>();

                list.Add(Percent);

                Units = new ReadOnlyCollection<NumUnit>(list);
            }

            public override NumUnit SourceUnit { get { return Percent; } }

            public override NumUnit DefaultUnit { get { return Percent; } }

            public override IReadOnlyList<NumUnit> Units { get; }

            /// <summary>
            /// Only one unit exists, so every value infers Percent.
            /// </summary>
            internal override NumUnit InferUnitFromSourceUnitValue(double sourceUnitValue)
            {
                return DefaultUnit;
            }

            sealed class PercentType : NumUnit
            {
                private UnitID id = new UnitID("Unit.Percent");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "Percent"; } }
                public override string ShortName { get { return "%"; } }

                public override UnitKind UnitKind { get { return PercentKind; } }


                internal override double ConvertFromSourceUnit(double value) { return value; }
                internal override double ConvertToSourceUnit(double value) { return value; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }
        }

        public sealed class NoneUnitKindType : UnitKind
        {
            private UnitKindID id = new UnitKindID("UnitKind.None");
            public override UnitKindID ID { get { return id; } }

            private string name = "None";
            public override string Name { get { return name; } }
            

            /// <summary>
            /// Unit for numbers that have no physical unit: conversions pass the number through
            /// unchanged, and inference always returns this unit.
            /// </summary>
            public NumUnit NoneUnit { get { return noneUnit; } }


            private NumUnit noneUnit = new NoneUnitType();

            internal NoneUnitKindType()
            {
                var list = new List<NumUnit>();

                list.Add(NoneUnit);

                Units = new ReadOnlyCollection<NumUnit>(list);
            }

            public override NumUnit SourceUnit { get { return NoneUnit; } }

            public override NumUnit DefaultUnit { get { return NoneUnit; } }

            public override IReadOnlyList<NumUnit> Units { get; }

            internal override NumUnit InferUnitFromSourceUnitValue(double sourceUnitValue)
            {
                return DefaultUnit;
            }

            sealed class NoneUnitType : NumUnit
            {
                private UnitID id = new UnitID("Unit.None");
                public override UnitID ID { get { return id; } }

                public override string LongName { get { return "None"; } }
                public override string ShortName { get { return "None"; } }

                /// <summary>
                /// Points back to the NoneUnitKind singleton, the last entry in AllUnitKinds.
                /// </summary>
                public override UnitKind UnitKind { get { return NoneUnitKind; } }


                internal override double ConvertFromSourceUnit(double value) { return value; }
                internal override double ConvertToSourceUnit(double value) { return value; }

                internal override decimal ConvertFromSourceUnit(decimal value) { return value; }
                internal override decimal ConvertToSourceUnit(decimal value) { return value; }

                public override double InferMinimumFromMaximum(double max) { return 0; }
            }
        }


        static UnitKind()
        {
            // Static property initializers run before this body, so every singleton exists when it
            // is added here. The order of this list sets the search order of FindUnitKind and
            // FindUnitForAnyUnitKind, and a new kind needs both a static property and an entry in
            // this list.
            var list = new List<UnitKind>();

            list.Add(Power);
            list.Add(Match);
            list.Add(Frequency);
            list.Add(Temperature);
            list.Add(Time);
            list.Add(DecibelKind);
            list.Add(PercentKind);
            list.Add(NoneUnitKind);

            AllUnitKinds = new ReadOnlyCollection<UnitKind>(list);
        }
    }
}
