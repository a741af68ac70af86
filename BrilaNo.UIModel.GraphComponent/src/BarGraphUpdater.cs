/*
 * Builds a bar graph component from a bar graph model and keeps its bars in step with the model's
 * events. The constructor fixes the look, passing every pixel size through scaleFunc.
 * RegisterEvents subscribes to BarsUpdated and BarDataUpdated and then builds the graph at once. A
 * BarsUpdated event rebuilds all groups, bars, legends and barMap. A BarDataUpdated event only
 * resets the Y range and copies new values into bars already listed in barMap. UnregisterEvents
 * detaches both handlers.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using BrilaNo.GraphComponents;

namespace BrilaNo.UIModel.GraphComponent
{
    public sealed class BarGraphUpdater : IGraphUpdater
    {
        private readonly IBarGraphModel model;
        private BarGraphComponent graph;
        /// <summary>
        /// Links each reading object to the bar drawn for it. UpdateGraphBars fills it and
        /// Model_BarDataUpdated reads it, so a value change reaches its bar without a rebuild.
        /// </summary>
        private readonly Dictionary<IBarReadingData, BarGraphComponent.Bar> barMap = new Dictionary<IBarReadingData, BarGraphComponent.Bar>();
        /// <summary>
        /// Colors are handed out by the order in which each distinct reading identifier first
        /// appears. With eight entries, the ninth identifier wraps back to the first color.
        /// </summary>
        private static readonly IReadOnlyList<SKColor> BarColors = new[]
        {
            new SKColor(119, 170, 255),
            new SKColor(255, 0, 0),
            new SKColor(0, 255, 0),
            new SKColor(0, 255, 255),
            new SKColor(255, 165, 0),
            new SKColor(255, 255, 255),
            new SKColor(0, 0, 255),
            new SKColor(255, 0, 255)
        };

        /// <summary>
        /// Reads model.BarData each time a label is formatted, so Y labels follow whatever bar data
        /// the model holds when the graph draws.
        /// </summary>
        private sealed class YLabelFormatter : ILabelFormatter
        {
            private readonly BarGraphUpdater parent;

            public YLabelFormatter(BarGraphUpdater parent)
            {
                this.parent = parent;
            }

            public string FormatDouble(double value) => parent.model.BarData.FormatValueLabel(value);
        }

        /// <summary>
        /// textSize is truncated to an int for AutoLabelsYAxis. For example, 12.7 gives 12.
        /// </summary>
        public BarGraphUpdater(IBarGraphModel model, SKColor textColor, double textSize, double titleTextSize, SKColor backgroundColor, Func<double, double> scaleFunc)
        {
            this.model = model;
            graph = new BarGraphComponent
            {
                Title = model.Name,
                TitleSize = titleTextSize,
                TitlePadding = scaleFunc(5),
                TitleColor = textColor,
                BackgroundColor = backgroundColor,
                GraphBackgroundColor = SKColors.Black,
                Padding = new Padding
                {
                    Top = scaleFunc(5),
                    Bottom = scaleFunc(5),
                    Left = scaleFunc(5),
                    Right = scaleFunc(5)
                },
                YAxisLabelProvider = new AutoLabelsYAxis((int)textSize),
                YAxisLabelFormatter = new YLabelFormatter(this),
                YAxisColor = textColor,
                YAxisLabelColor = textColor,
                YAxisLabelSize = textSize,
                YAxisWidth = scaleFunc(90),
                YAxisTickLength = scaleFunc(3),
                YAxisTickThickness = scaleFunc(1),
                YAxisTickPadding = scaleFunc(3),
                XAxisColor = textColor,
                XAxisLabelColor = textColor,
                XAxisLabelSize = textSize,
                XAxisHeight = scaleFunc(30),
                XAxisTickLength = scaleFunc(3),
                XAxisTickThickness = scaleFunc(1),
                XAxisTickPadding = scaleFunc(3),
                BarGroupUsedArea = 0.8f,
                LegendTextSize = textSize,
                LegendPadding = new Padding
                {
                    Top = scaleFunc(2),
                    Bottom = scaleFunc(2),
                    Left = scaleFunc(2),
                    Right = scaleFunc(2)
                },
                LegendGroupPadding = scaleFunc(5),
                LegendSquareTextSpacing = scaleFunc(2)
            };
        }

        public BarGraphComponent Graph => graph;
        IGraphComponent IGraphUpdater.Graph => Graph;

        /// <summary>
        /// The rebuild runs right after subscribing, so the graph shows the model's current bars
        /// before any event arrives.
        /// </summary>
        public void RegisterEvents()
        {
            model.BarDataUpdated += Model_BarDataUpdated;
            model.BarsUpdated += Model_BarsUpdated;

            UpdateGraphBars();
        }

        /// <summary>
        /// Only the handlers are removed. The graph keeps its last bars, legends and barMap.
        /// </summary>
        public void UnregisterEvents()
        {
            model.BarDataUpdated -= Model_BarDataUpdated;
            model.BarsUpdated -= Model_BarsUpdated;
        }

        private void Model_BarsUpdated(object sender, EventArgs e)
        {
            UpdateGraphBars();
        }

        private void Model_BarDataUpdated(object sender, EventArgs e)
        {
            // The range is set again on each data update because the model's minimum and maximum
            // can change along with the values.
            graph.YAxisRange = new AxisRange { Start = model.BarData.MinValue, End = model.BarData.MaxValue };

            foreach(var group in model.BarData.Groups)
            {
                foreach(var readingInfo in group.Readings)
                {
                    // A reading with no entry in barMap is skipped, such as one added since the
                    // last BarsUpdated. It shows only after the next rebuild.
                    if(barMap.TryGetValue(readingInfo, out var graphBar))
                    {
                        graphBar.Value = (float)readingInfo.Value;
                    }
                }
            }

            // Asks the graph to redraw after the bar values change.
            graph.Invalidate();
        }

        private void UpdateGraphBars()
        {
            // All three collections are emptied before the rebuild. barMap must be emptied because
            // Dictionary.Add throws on a key that is already present, which also happens if the
            // same reading object appears twice in the groups.
            barMap.Clear();
            graph.BarGroups.Clear();
            graph.Legends.Clear();

            graph.YAxisRange = new AxisRange { Start = model.BarData.MinValue, End = model.BarData.MaxValue };

            // knownLegends keeps named identifiers in first-seen order for the legend.
            // knownLegendColors holds a color for every identifier, named or not, so one
            // identifier gets the same color in every group.
            var knownLegends = new List<IBarReadingEntryID>();
            var knownLegendColors = new Dictionary<IBarReadingEntryID, SKColor>();

            foreach(var group in model.BarData.Groups)
            {
                var graphGroup = new BarGraphComponent.BarGroup
                {
                    Title = group.GroupName
                };

                foreach(var readingInfo in group.Readings)
                {
                    if(!knownLegendColors.TryGetValue(readingInfo.Identifier, out var color))
                    {
                        // The index is the number of identifiers seen so far, counting unnamed
                        // ones. For example, identifiers A, blank and B get colors 0, 1 and 2, and
                        // B's legend uses color 2.
                        color = BarColors[knownLegendColors.Count % BarColors.Count];
                        // An identifier with a blank name still uses up a color and gets bars, but
                        // it gets no legend entry.
                        if(!string.IsNullOrWhiteSpace(readingInfo.Identifier.Name))
                        {
                            knownLegends.Add(readingInfo.Identifier);
                        }
                        knownLegendColors.Add(readingInfo.Identifier, color);
                    }
                    var graphBar = new BarGraphComponent.Bar
                    {
                        BarColor = color,
                        Value = readingInfo.Value
                    };
                    barMap.Add(readingInfo, graphBar);
                    graphGroup.Bars.Add(graphBar);
                }

                graph.BarGroups.Add(graphGroup);
            }
            
            // Legends are added after all groups are built, so they follow first appearance across
            // all groups.
            foreach(var readingID in knownLegends)
            {
                graph.Legends.Add(new Legend
                {
                    Name = readingID.Name,
                    Color = knownLegendColors[readingID]
                });
            }

            graph.Invalidate();
        }
    }
}
