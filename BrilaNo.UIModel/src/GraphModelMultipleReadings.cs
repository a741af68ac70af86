/*
 * Keeps an ordered selection of double readings for a chart and replaces it as a whole through
 * SetReadings, which saves it via SaveReadings and then calls GraphReadingsChanged.
 * ReadingsListUpdated trims the selection against a fresh readings list, and the two nested UI
 * actions let the user pick readings of the graph's unit kind or a unit selection. The nested
 * scaling visitors compute the axis: a scaling kind picks a unit-selection visitor, which writes
 * MinValue, MaxValue and CurrentUnit on the parent as a side effect and returns null. CurrentUnit
 * carries over between runs and feeds unit inference the next time.
 */
using BrilaNo.UIModel.Properties;
using Calrira.SensorLibrary;
using static Calrira.SensorLibrary.Reading;
using static Calrira.SensorLibrary.ReadingResult;
using Calrira.SensorLibrary.Sensors;
using Calrira.Utilities;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// Base class for charting readings that only charts a subset of <see cref="ReadingDataModel"/>s.
    /// This base mostly deals with keeping track of which readings to display (and how to graph
    /// their axes), and has pure virtual methods to deal with persisting the selected readings.
    /// </summary>
    /// <remarks>
    /// The implementation of this class is NOT thread safe!
    /// </remarks>
    public abstract class GraphModelMultipleReadings : GraphModelBase
    {
        /// <summary>
        /// List of selected readings.
        /// </summary>
        private readonly List<DoubleReading> readings = new List<DoubleReading>();

        /// <summary>
        /// Its Readings list is the pool that the reading-selection action offers to the user.
        /// </summary>
        protected abstract SensorModelData Sensor { get; }
        /// <summary>
        /// IndexOf in the unit action compares it against the offered choices, and both scaling
        /// visitors dispatch on it to pick a target unit.
        /// </summary>
        protected abstract ReadingUnitSelection UnitSelection { get; }
        /// <summary>
        /// Supplies the default unit, the list of units and unit inference; readings whose unit
        /// belongs to another kind are never offered for selection.
        /// </summary>
        protected abstract UnitKind UnitKind { get; }

        /// <summary>
        /// Saves the readings to the database
        /// </summary>
        protected abstract Task SaveReadings(IEnumerable<DoubleReading> readings);

        /// <summary>
        /// Called after the list of readings is updated
        /// </summary>
        protected abstract void GraphReadingsChanged();

        /// <summary>
        /// Receives the user's choice from the unit action, and is called only when the dialog
        /// returns a value.
        /// </summary>
        protected abstract Task SetUnitSelection(ReadingUnitSelection selection);

        /// <summary>
        /// Default constructor
        /// </summary>
        public GraphModelMultipleReadings()
        { }

        public sealed override Task ReadingsListUpdated(IEnumerable<ReadingModel> readings,
            IEnumerable<ReadingDataModel> readingsData)
        {
            // Keeps only the currently selected readings that are still in the new list, in their
            // current order. Readings not previously selected are never added here, so an empty
            // selection stays empty.
            // The selection is copied first, since SetReadings clears this.readings before it
            // reads its argument.
            var trimmed = this.readings.Where(reading => readings.Any(readingModel => reading == readingModel.Reading)).ToList();
            return SetReadings(readings: trimmed);
        }

        /// <summary>
        /// Visits a scaling mode and records axis bounds and unit on Parent; derived classes supply
        /// Parent and the automatic-scaling case.
        /// </summary>
        protected abstract class MaxMinUnitScalingVisitorBase : IScalingVisitor<object>
        {
            protected abstract GraphModelMultipleReadings Parent { get; }

            public MaxMinUnitScalingVisitorBase(IEnumerable<DoubleResult> results)
            {
                Results = results;
            }

            protected IEnumerable<DoubleResult> Results { get; }

            public abstract object VisitAutomatic(Scaling.Automatic scaling);

            /// <summary>
            /// Bounds come from the maximum values in Results, and the unit selection only decides
            /// which unit they end up in.
            /// </summary>
            public object VisitFullScale(Scaling.FullScale scaling) =>
                Parent.UnitSelection.Visit(new FullScaleUnitSelectionVisitor(Parent, Results));

            /// <summary>
            /// Bounds come from the custom scaling's own Min and Max, so Results plays no part
            /// here.
            /// </summary>
            public object VisitCustom(Scaling.Custom scaling) =>
                Parent.UnitSelection.Visit(new CustomScalingUnitSelectionVisitor(Parent, scaling));

            private sealed class FullScaleUnitSelectionVisitor : IReadingUnitSelectionVisitor<object>
            {
                private readonly GraphModelMultipleReadings parent;
                private readonly IEnumerable<DoubleResult> results;

                public FullScaleUnitSelectionVisitor(
                    GraphModelMultipleReadings parent,
                    IEnumerable<DoubleResult> results)
                {
                    this.parent = parent;
                    this.results = results;
                }

                public object VisitAutomaticUnitSelection(ReadingUnitSelectionAutomatic selection)
                {
                    // Only results for selected readings count, and each maximum is converted to
                    // the default unit so they compare on one scale; with none, DefaultIfEmpty
                    // yields NaN instead of letting Max throw on an empty sequence.
                    var maxValue = results.Where(res => parent.Readings.Contains(res.Reading)).
                        Select(res => res.Reading.Unit.ConvertTo(res.MaxValue, parent.UnitKind.DefaultUnit)).
                        DefaultIfEmpty(double.NaN).
                        Max();

                    NumUnit unit;
                    // When a unit was set earlier it is also passed to InferUnit; while
                    // CurrentUnit is null, the overload without it is used.
                    if (parent.CurrentUnit != null)
                    {
                        unit = parent.UnitKind.InferUnit(maxValue, parent.UnitKind.DefaultUnit, parent.CurrentUnit);
                    }
                    else
                    {
                        unit = parent.UnitKind.InferUnit(maxValue, parent.UnitKind.DefaultUnit);
                    }

                    // The maximum stays in the default unit until the display unit is known, then
                    // it is converted into that unit.
                    maxValue = parent.UnitKind.DefaultUnit.ConvertTo(maxValue, unit);
                    var minValue = unit.InferMinimumFromMaximum(maxValue);

                    // Example: a maximum of -4 with an inferred minimum of 0 is out of order, so
                    // the swap gives min -4 and max 0; a NaN maximum compares false and is left as
                    // it is.
                    if (maxValue < minValue)
                    {
                        var temp = maxValue;
                        maxValue = minValue;
                        minValue = temp;
                    }

                    // The three values are written together so the bounds match the unit just
                    // stored.
                    parent.MaxValue = maxValue;
                    parent.MinValue = minValue;
                    parent.CurrentUnit = unit;

                    return null;
                }

                public object VisitSelectedUnit(ReadingUnitSelectedUnit selection)
                {
                    var unit = selection.Unit;

                    // Like the automatic case, but each maximum is converted straight into the
                    // chosen unit, so no inference or earlier unit is involved.
                    var maxValue = results.Where(res => parent.Readings.Contains(res.Reading)).
                        Select(res => res.Reading.Unit.ConvertTo(res.MaxValue, unit)).
                        DefaultIfEmpty(double.NaN).
                        Max();

                    var minValue = unit.InferMinimumFromMaximum(maxValue);

                    if (maxValue < minValue)
                    {
                        var temp = maxValue;
                        maxValue = minValue;
                        minValue = temp;
                    }

                    parent.MaxValue = maxValue;
                    parent.MinValue = minValue;
                    parent.CurrentUnit = unit;

                    return null;
                }
            }

            private sealed class CustomScalingUnitSelectionVisitor : IReadingUnitSelectionVisitor<object>
            {
                private readonly GraphModelMultipleReadings parent;
                private readonly Scaling.Custom scaling;

                public CustomScalingUnitSelectionVisitor(
                    GraphModelMultipleReadings parent,
                    Scaling.Custom scaling)
                {
                    this.parent = parent;
                    this.scaling = scaling;
                }

                public object VisitAutomaticUnitSelection(ReadingUnitSelectionAutomatic selection)
                {
                    // The custom maximum, given in scaling.Unit, is cast to double before it
                    // drives unit inference.
                    var maxValue = (double)scaling.Max;

                    NumUnit unit;
                    if (parent.CurrentUnit != null)
                    {
                        unit = parent.UnitKind.InferUnit(maxValue, scaling.Unit, parent.CurrentUnit);
                    }
                    else
                    {
                        unit = parent.UnitKind.InferUnit(maxValue, scaling.Unit);
                    }

                    // Both custom bounds are converted from scaling.Unit into the inferred unit;
                    // the minimum is taken as given rather than inferred from the maximum.
                    maxValue = scaling.Unit.ConvertTo(maxValue, unit);
                    var minValue = scaling.Unit.ConvertTo((double)scaling.Min, unit);

                    if (maxValue < minValue)
                    {
                        var temp = maxValue;
                        maxValue = minValue;
                        minValue = temp;
                    }

                    parent.MaxValue = maxValue;
                    parent.MinValue = minValue;
                    parent.CurrentUnit = unit;

                    return null;
                }
                public object VisitSelectedUnit(ReadingUnitSelectedUnit selection)
                {
                    var unit = selection.Unit;

                    // Both custom bounds are converted from scaling.Unit into the user's chosen
                    // unit.
                    var maxValue = scaling.Unit.ConvertTo((double)scaling.Max, unit);
                    var minValue = scaling.Unit.ConvertTo((double)scaling.Min, unit);

                    if (maxValue < minValue)
                    {
                        var temp = maxValue;
                        maxValue = minValue;
                        minValue = temp;
                    }

                    parent.MaxValue = maxValue;
                    parent.MinValue = minValue;
                    parent.CurrentUnit = unit;

                    return null;
                }
            }
        }

        /// <summary>
        /// Gets a list of the currently selected readings
        /// </summary>
        protected IReadOnlyList<Reading> Readings => readings;

        /// <summary>
        /// The smallest value to be displayed in this graph
        /// </summary>
        protected double MinValue { get; set; }

        /// <summary>
        /// The greatest value to be displayed in this graph
        /// </summary>
        protected double MaxValue { get; set; }

        /// <summary>
        /// Once a scaling visitor has set it, the automatic paths pass it to InferUnit as a hint.
        /// </summary>
        protected NumUnit CurrentUnit { get; set; }

        /// <summary>
        /// Sets the readings to chart. Saves the readings to the database via SaveReadings,
        /// and then calls GraphReadingsChanged.
        /// </summary>
        protected async Task SetReadings(IEnumerable<DoubleReading> readings)
        {
            // The backing list is cleared before the new items are copied in, so a lazy query over
            // this same list would read it after Clear; callers pass a copy. The saved list and the
            // change notification always see the final list.
            this.readings.Clear();
            this.readings.AddRange(readings);

            // Saving is awaited before the notification, so GraphReadingsChanged runs only after
            // SaveReadings completes, and a save that throws skips it.
            await SaveReadings(this.readings);
            GraphReadingsChanged();
        }

        protected sealed class SelectReadingsActionClass : IUIAction<ISensorView>
        {
            private readonly GraphModelMultipleReadings parent;

            public SelectReadingsActionClass(GraphModelMultipleReadings parent)
            {
                this.parent = parent;
            }

            public string Name => Resources.GraphReadings;
            public string ShortName => Resources.GraphReadingsShort;

            /// <summary>
            /// Keeps only readings whose unit belongs to the graph's unit kind.
            /// </summary>
            private bool OfCorrectUnitKind(DoubleReading reading) => reading.Unit.UnitKind == parent.UnitKind;

            /// <summary>
            /// The bool marks readings that are already in the current selection.
            /// </summary>
            private Tuple<DoubleReading, bool> GetShowReadingPair(DoubleReading reading) =>
                Tuple.Create(reading, parent.Readings.Contains(reading));

            public async Task Run(ISensorView view)
            {
                // Only ReadingModel entries that hold a DoubleReading of the graph's unit kind are
                // offered, in the sensor's order.
                var readings = parent.Sensor.Readings.OfType<ReadingModel>().Select(reading => reading.Reading).
                    OfType<DoubleReading>().Where(OfCorrectUnitKind).Select(GetShowReadingPair).ToList();

                var result = await view.ShowMultipleChoiceSelector(Resources.SelectReadings,
                    readings, new ReadingNameSelector());

                // Without a value, the selection is neither changed nor saved.
                if (result.HasValue)
                {
                    await parent.SetReadings(result.Value);
                }
            }
        }

        protected sealed class SelectUnitActionClass : IUIAction<ISensorView>
        {
            private readonly GraphModelMultipleReadings parent;

            public SelectUnitActionClass(GraphModelMultipleReadings parent)
            {
                this.parent = parent;
            }

            public string Name => Resources.GraphUnit;
            public string ShortName => Resources.GraphUnitShort;

            public async Task Run(ISensorView view)
            {
                var units = parent.UnitKind.Units;

                var choices = new List<ReadingUnitSelection>();
                // The automatic choice comes first, followed by one choice for each unit in the
                // unit kind's order.
                choices.Add(new ReadingUnitSelectionAutomatic());

                foreach (var unit in units)
                {
                    choices.Add(new ReadingUnitSelectedUnit(unit));
                }

                // IndexOf relies on the equality of each selection type to find the current one,
                // and yields -1 when no choice matches.
                var index = choices.IndexOf(parent.UnitSelection);

                var result = await view.ShowChoiceSelectionDialog(Name, choices, index,
                    new ReadingUnitSelectionNameSelector());

                // Without a value, the unit selection stays as it was.
                if (result.HasValue)
                {
                    var selection = result.Value;
                    await parent.SetUnitSelection(selection);
                }
            }
        }
    }
}
