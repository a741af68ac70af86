using System;
using System.Collections.Generic;

namespace BrilaNo.GraphComponents
{
    public interface IYAxisLabelProvider
    {
        /// <summary>The values to label on an axis of the given pixel height.</summary>
        IEnumerable<double> GetLabels(AxisRange range, double height);
    }

    public interface IXAxisLabelProvider
    {
        /// <summary>The values to label on an axis of the given pixel width.</summary>
        IEnumerable<double> GetLabels(AxisRange range, double width);
    }

    /// <summary>
    /// Labels at whole multiples of a 1, 2 or 5 times a power of ten step, the smallest such step
    /// that keeps labels at least minSpacing pixels apart.
    /// </summary>
    public class AutoLabelsYAxis : IYAxisLabelProvider
    {
        private readonly int minSpacing;

        public AutoLabelsYAxis(int minSpacing)
        {
            this.minSpacing = minSpacing;
        }

        public IEnumerable<double> GetLabels(AxisRange range, double height)
        {
            return Labels(range, height, minSpacing);
        }

        internal static IEnumerable<double> Labels(AxisRange range, double length, int minSpacing)
        {
            double min = Math.Min(range.Start, range.End);
            double max = Math.Max(range.Start, range.End);
            // The smallest step allowed, in axis units; an empty range or axis gives no labels.
            double minStep = (max - min) * Math.Max(minSpacing, 1) / length;
            if (!(minStep > 0) || double.IsInfinity(minStep))
                yield break;

            double power = Math.Pow(10, Math.Floor(Math.Log10(minStep)));
            double step = power;
            foreach (double factor in new[] { 1, 2, 5, 10 })
            {
                step = factor * power;
                if (step >= minStep)
                    break;
            }

            // Labels are computed from their index, so steps do not add up rounding errors.
            double first = Math.Ceiling(min / step) * step;
            for (int i = 0; first + i * step <= max; i++)
                yield return first + i * step;
        }
    }

    public class AutoLabelsXAxis : IXAxisLabelProvider
    {
        private readonly int minSpacing;

        public AutoLabelsXAxis(int minSpacing)
        {
            this.minSpacing = minSpacing;
        }

        public IEnumerable<double> GetLabels(AxisRange range, double width)
        {
            return AutoLabelsYAxis.Labels(range, width, minSpacing);
        }
    }
}
