/*
 * Builds an XY line graph component from an XY data model and keeps the two in sync both ways.
 * Model events rebuild traces and legends, rebuild markers, or refresh point data and marker
 * values in place. Graph events record that the user panned or zoomed, and write dragged marker
 * values back into the model, which commits them when the drag ends. The hasUserZoomedOrPanned
 * flag stops data updates from refitting the axes until ResetZoom clears it. RegisterEvents builds
 * traces before data, because UpdateData fills only series found in traceMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrilaNo.GraphComponents;
using SkiaSharp;

namespace BrilaNo.UIModel.GraphComponent
{
    public sealed class XYGraphUpdater : IGraphUpdater
    {
        private readonly IXYDataGraphModel model;
        private XYGraphComponent graph;
        /// <summary>
        /// Links each model trace to its drawn series. UpdateTraces rebuilds it and UpdateData
        /// reads it, and any trace missing from it gets no points.
        /// </summary>
        private readonly Dictionary<IGraphXYDataTrace, XYGraphComponent.DataSeries> traceMap = new Dictionary<IGraphXYDataTrace, XYGraphComponent.DataSeries>();
        /// <summary>
        /// Chosen by trace position, wrapping after eight traces.
        /// </summary>
        private static readonly IReadOnlyList<SKColor> TraceColors = new[]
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
        /// Used in parallel with MarkerLabelColors. UpdateMarkers indexes both with i %
        /// MarkerColors.Count, so the two lists must stay the same length.
        /// </summary>
        private static readonly IReadOnlyList<SKColor> MarkerColors = new[]
        {
            new SKColor(255, 0, 0),
            new SKColor(0, 255, 0),
            new SKColor(0, 255, 255),
            new SKColor(255, 165, 0),
            new SKColor(255, 255, 255),
            new SKColor(0, 0, 255),
            new SKColor(255, 0, 255)
        };
        /// <summary>
        /// Each entry is the label color for the marker color at the same position in MarkerColors.
        /// </summary>
        private static readonly IReadOnlyList<SKColor> MarkerLabelColors = new[]
        {
            new SKColor(255, 255, 255),
            new SKColor(0, 0, 0),
            new SKColor(0, 0, 0),
            new SKColor(255, 255, 255),
            new SKColor(0, 0, 0),
            new SKColor(255, 255, 255),
            new SKColor(255, 255, 255)
        };

        /// <summary>
        /// Both formatters read model.XYData at format time, so labels follow the model's current
        /// data.
        /// </summary>
        private sealed class YLabelFormatter : ILabelFormatter
        {
            private readonly XYGraphUpdater parent;

            public YLabelFormatter(XYGraphUpdater parent)
            {
                this.parent = parent;
            }

            public string FormatDouble(double value) => parent.model.XYData.FormatYValueLabel(value);
        }

        private sealed class XLabelFormatter : ILabelFormatter
        {
            private readonly XYGraphUpdater parent;

            public XLabelFormatter(XYGraphUpdater parent)
            {
                this.parent = parent;
            }

            public string FormatDouble(double value) => parent.model.XYData.FormatXValueLabel(value);
        }

        /// <summary>
        /// Set by GraphPannedZoomed and cleared only by ResetZoom. While it is true, UpdateTraces
        /// and UpdateZoom leave both axis ranges alone.
        /// </summary>
        private bool hasUserZoomedOrPanned;

        /// <summary>
        /// The X label provider gets textSize * 10 truncated to an int. For example, 12.5 gives
        /// 125.
        /// </summary>
        public XYGraphUpdater(IXYDataGraphModel model, SKColor textColor, double textSize, double titleTextSize, SKColor backgroundColor, Func<double, double> scaleFunc)
        {
            this.model = model;
            graph = new XYGraphComponent
            {
                Title = model.Name,
                TitleSize = titleTextSize,
                TitlePadding = scaleFunc(5),
                TitleColor = textColor,
                DistanceThreshold = scaleFunc(10),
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
                XAxisLabelProvider = new AutoLabelsXAxis((int)(textSize * 10)),
                XAxisLabelFormatter = new XLabelFormatter(this),
                XAxisColor = textColor,
                XAxisLabelColor = textColor,
                XAxisLabelSize = textSize,
                XAxisHeight = scaleFunc(30),
                XAxisTickLength = scaleFunc(3),
                XAxisTickThickness = scaleFunc(1),
                XAxisTickPadding = scaleFunc(3),
                MarkerIndicatorWidth = scaleFunc(20),
                MarkerLabelSize = textSize,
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

        public XYGraphComponent Graph => graph;
        IGraphComponent IGraphUpdater.Graph => Graph;

        /// <summary>
        /// The order matters. UpdateTraces fills traceMap first, and UpdateData run before it would
        /// find an empty map and skip every trace.
        /// </summary>
        public void RegisterEvents()
        {
            model.TracesChanged += Model_TracesChanged;
            model.DataUpdated += Model_DataUpdated;
            model.MarkersUpdated += Model_MarkersUpdated;
            model.MarkerValuesUpdated += Model_MarkerValuesUpdated;
            graph.GraphPannedZoomed += Graph_GraphPannedZoomed;
            graph.MarkerMoved += Graph_MarkerMoved;
            graph.MarkerMoveCompleted += Graph_MarkerMoveCompleted;

            UpdateTraces();
            UpdateMarkers();
            UpdateData();
        }

        /// <summary>
        /// Only handlers are removed. The zoom flag and the graph's contents stay as they are.
        /// </summary>
        public void UnregisterEvents()
        {
            model.TracesChanged -= Model_TracesChanged;
            model.DataUpdated -= Model_DataUpdated;
            model.MarkersUpdated -= Model_MarkersUpdated;
            model.MarkerValuesUpdated -= Model_MarkerValuesUpdated;
            graph.GraphPannedZoomed -= Graph_GraphPannedZoomed;
            graph.MarkerMoved -= Graph_MarkerMoved;
            graph.MarkerMoveCompleted -= Graph_MarkerMoveCompleted;
        }

        private void Graph_GraphPannedZoomed(object sender, EventArgs e)
        {
            hasUserZoomedOrPanned = true;
        }

        private void Model_TracesChanged(object sender, EventArgs e)
        {
            UpdateTraces();
        }

        private void Model_DataUpdated(object sender, EventArgs e)
        {
            UpdateData();
        }

        private void Model_MarkersUpdated(object sender, EventArgs e)
        {
            UpdateMarkers();
        }

        private void Model_MarkerValuesUpdated(object sender, EventArgs e)
        {
            // Values are copied by position only where both lists have an entry. For example, 3
            // model markers and 2 graph markers copy indexes 0 and 1, and the third waits for
            // MarkersUpdated.
            for(int i = 0; i < model.XYData.Markers.Count; i++)
            {
                if(i >= graph.Markers.Count)
                {
                    break;
                }
                graph.Markers[i].Value = model.XYData.Markers[i].Value;
            }
            graph.Invalidate();
        }

        /// <summary>
        /// A dragged graph marker maps back to a model marker by position, which relies on
        /// UpdateMarkers adding graph markers in model order. Markers not found, or beyond the
        /// model's list, are ignored.
        /// </summary>
        private void Graph_MarkerMoved(object sender, MarkerMovedEventArgs e)
        {
            int idx = graph.Markers.IndexOf(e.Marker);
            if(idx < 0 || idx >= model.XYData.Markers.Count)
            {
                return;
            }
            model.XYData.Markers[idx].Value = e.Marker.Value;
        }

        /// <summary>
        /// The model is committed once per finished drag, while MarkerMoved updates values on each
        /// move.
        /// </summary>
        private async void Graph_MarkerMoveCompleted(object sender, EventArgs e)
        {
            await model.CommitMarkerChanges();
        }

        private void UpdateTraces()
        {
            // New series start with no segments. Their points come from the next UpdateData.
            traceMap.Clear();
            graph.Data.Clear();
            graph.Legends.Clear();

            if(!hasUserZoomedOrPanned)
            {
                graph.YAxisRange = new AxisRange { Start = model.XYData.MinValueY, End = model.XYData.MaxValueY };
                graph.XAxisRange = new AxisRange { Start = model.XYData.MinValueX, End = model.XYData.MaxValueX };
            }
            int idx = 0;
            foreach(var trace in model.XYData.Traces)
            {
                // The color index cycles through the palette. For example, with nine traces the
                // ninth gets index 0 again.
                SKColor color = TraceColors[idx];
                idx = (idx + 1) % TraceColors.Count;
                var series = new XYGraphComponent.DataSeries
                {
                    Color = color
                };
                graph.Data.Add(series);
                // Dictionary.Add throws if the same trace object is listed twice.
                traceMap.Add(trace, series);

                graph.Legends.Add(new Legend
                {
                    Name = trace.Name,
                    Color = color
                });
            }

            graph.Invalidate();
        }

        private void UpdateMarkers()
        {
            graph.Markers.Clear();
            for(int i = 0; i < model.XYData.Markers.Count; i++)
            {
                var marker = model.XYData.Markers[i];
                // Labels are 1-based positions. For example, i = 7 gives color index 0 and the
                // label "8".
                int markerColorIndex = i % MarkerColors.Count;

                graph.Markers.Add(new Marker
                {
                    Value = marker.Value,
                    Label = (i + 1).ToString(),
                    Color = MarkerColors[markerColorIndex],
                    LabelColor = MarkerLabelColors[markerColorIndex]
                });
            }

            graph.Invalidate();
        }

        private void UpdateZoom()
        {
            if(!hasUserZoomedOrPanned)
            {
                graph.YAxisRange = new AxisRange { Start = model.XYData.MinValueY, End = model.XYData.MaxValueY };
                graph.XAxisRange = new AxisRange { Start = model.XYData.MinValueX, End = model.XYData.MaxValueX };
            }
        }

        /// <summary>
        /// Refreshes points in place. Existing segments are reused, missing ones are appended, and
        /// extra ones are trimmed from the end, so each series ends with as many segments as its
        /// trace.
        /// </summary>
        private void UpdateData()
        {
            UpdateZoom();

            for(int i = 0; i < model.XYData.Traces.Count; i++)
            {
                var trace = model.XYData.Traces[i];
                if(!traceMap.TryGetValue(trace, out var series))
                {
                    continue;
                }
                int j;
                for(j = 0; j < trace.Segments.Count; j++)
                {
                    // Segments are added one at a time, so here j equals the segment count and the
                    // new segment lands at index j.
                    if(j >= series.Segments.Count)
                    {
                        series.Segments.Add(new XYGraphComponent.DataSegment());
                    }
                    var points = series.Segments[j].Points;
                    points.Clear();
                    // Coordinates are narrowed to float for the graph component.
                    points.AddRange(trace.Segments[j].DataPoints.Select(point => new XYGraphComponent.DataPoint((float)point.X, (float)point.Y)));
                }
                // For example, a series with 5 segments and a trace with 3 ends the loop at j = 3,
                // and the last two segments are removed.
                while(j < series.Segments.Count)
                {
                    series.Segments.RemoveAt(series.Segments.Count - 1);
                }
            }
            graph.Invalidate();
        }

        /// <summary>
        /// Called by ResetZoomUIAction. It clears the flag, then refits both axes to the model's
        /// ranges. The redraw is requested here because UpdateZoom does not request one.
        /// </summary>
        internal void ResetZoom()
        {
            hasUserZoomedOrPanned = false;
            UpdateZoom();
            graph.Invalidate();
        }
    }
}
