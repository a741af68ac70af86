/*
 * Renders an XY line graph with vertical markers onto a SkiaSharp canvas, and turns touch input
 * into panning, pinch zooming and marker dragging. Draw lays out the title, legend and axes,
 * stores the resulting plot rectangle in graphRect, then draws series lines and markers inside it,
 * mapping values to pixels through GraphPointHelpers and the current axis ranges. OnTouchEvent
 * keeps one active gesture in touchHandler. On a first touch it hit-tests graph objects with a
 * distance visitor and picks a handler with a factory visitor, falling back to panning. Handlers
 * rewrite XAxisRange, YAxisRange or a marker's value from pixels measured against the graphRect of
 * the last Draw, then raise Invalidate and the pan/zoom or marker events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calrira.Utilities;
using SkiaSharp;

namespace BrilaNo.GraphComponents
{
    /// <summary>
    /// The instance passes itself to DrawCommon for the title, legend and both axes, which is why
    /// it implements those data interfaces through the configuration properties below.
    /// </summary>
    public class XYGraphComponent : IGraphComponent, ITitleData, ILegendData, IYAxisData, IXAxisData
    {
        /// <summary>
        /// Plot area in canvas pixels from the most recent Draw. Hit tests and every touch handler
        /// convert pointer pixels to axis values relative to it, so it must match the size last
        /// drawn.
        /// </summary>
        private SKRect graphRect;
        /// <summary>
        /// Gesture currently in progress, or null when idle. Handlers replace or clear this field
        /// themselves to hand over between panning, zooming and marker moving.
        /// </summary>
        private ITouchHandler touchHandler;

        /// <summary>
        /// The maximum distance (in pixels) of a touch to a graph object before it is eligible to receive a touch command
        /// </summary>
        /// <remarks>If no graph object is within this distance, then <see cref="XYGraphComponent"/> will treat the touch
        /// as a command to pan the graph</remarks>
        public double DistanceThreshold { get; set; } = double.NaN;

        /// <summary>
        /// A coloured series. Its segments are drawn as separate polylines, so there is no
        /// connecting line between the end of one segment and the start of the next.
        /// </summary>
        public class DataSeries
        {
            public List<DataSegment> Segments { get; } = new List<DataSegment>();

            public SKColor Color { get; set; }
        }

        // DataSegment holds a list of data. Each point in Points is connected by a line
        public class DataSegment : IGraphObject
        {
            public List<DataPoint> Points { get; } = new List<DataPoint>();

            /// <summary>
            /// Double dispatch lets hit testing and handler creation treat segments and markers
            /// through the same visitor interface.
            /// </summary>
            public TResult Visit<TResult>(IGraphObjectVisitor<TResult> visitor)
            {
                return visitor.VisitDataSegment(this);
            }
        }

        /// <summary>
        /// Immutable coordinate in data units; it is converted to pixels only when drawing or hit
        /// testing.
        /// </summary>
        public struct DataPoint
        {
            public DataPoint(double x, double y)
            {
                X = x;
                Y = y;
            }

            public double X { get; }
            public double Y { get; }
        }

        /// <summary>
        /// Series are drawn in list order, so later series paint over earlier ones where their
        /// lines cross.
        /// </summary>
        public List<DataSeries> Data { get; } = new List<DataSeries>();

        public event EventHandler<MarkerMovedEventArgs> MarkerMoved;
        public event EventHandler MarkerMoveCompleted;

        public List<Legend> Legends { get; } = new List<Legend>();
        public List<Marker> Markers { get; } = new List<Marker>();
        /// <summary>
        /// When false, a touch near a marker produces no marker handler and falls through to
        /// panning.
        /// </summary>
        public bool CanMoveMarkers { get; set; } = true;

        /// <summary>
        /// Layout is recomputed on every call from the canvas size, so resizing needs only a
        /// redraw; the plot rectangle is then kept for touch handling.
        /// </summary>
        public void Draw(SKCanvas canvas, int width, int height)
        {
            // Clear the canvas
            canvas.Clear(BackgroundColor);

            // ---- Layout ----

            double titleCenter;
            // titleCenter comes back from the title drawer and anchors the top of both the legend
            // and the plot area.
            DrawCommon.DrawTitle(canvas, this, Padding.Left, width - Padding.Right, Padding.Top, height - Padding.Bottom, out titleCenter);

            double legendBottom;
            // The legend starts below the title plus group padding, and the bottom it reports
            // decides where the X axis labels end.
            DrawCommon.DrawLegend(canvas, this, Padding.Left, width - Padding.Right, titleCenter + TitlePadding + LegendGroupPadding, out legendBottom, height - Padding.Bottom);

            // Subtracting the group padding again gives the lower limit for X axis labels; the
            // plot's bottom edge sits XAxisHeight above it.
            double labelsBottom = legendBottom - LegendGroupPadding;

            var graphRect = new SKRect(
                (float)(YAxisWidth + Padding.Left), (float)(titleCenter + TitlePadding),
                width - (float)Padding.Right, (float)(labelsBottom - XAxisHeight));

            // Stored before the size check, so when there is no room, touch hit tests fail against
            // this inverted rectangle instead of using an older one.
            this.graphRect = graphRect;

            // An inverted rectangle means the margins, axis sizes, title and legend leave no room.
            // For example, YAxisWidth 60 plus Padding.Left 10 on a 50 pixel wide canvas with no
            // right padding gives Left 70 > Right 50, so nothing past the title and legend is
            // drawn.
            if (graphRect.Left > graphRect.Right || graphRect.Top > graphRect.Bottom)
                return;

            double graphHeight = graphRect.Bottom - graphRect.Top;
            double graphWidth = graphRect.Right - graphRect.Left;

            // ---- Render axes ----

            DrawCommon.DrawYAxis(canvas, this, Padding.Left, graphRect.Left, graphRect.Top, graphRect.Bottom);
            DrawCommon.DrawXAxis(canvas, this, graphRect.Left, graphRect.Right, graphRect.Bottom, labelsBottom);

            // Clipping lets lines that lie only partly in range, and marker labels, be cut at the
            // plot edges instead of spilling over the axes.
            canvas.ClipRect(graphRect);

            // ---- Render data ----

            using (var paint = new SKPaint())
            {
                paint.IsAntialias = true;
                // The plot background is filled after clipping, so it covers exactly graphRect.
                paint.Color = GraphBackgroundColor;
                canvas.DrawRect(graphRect, paint);

                foreach (var series in Data)
                {
                    paint.Color = series.Color;
                    foreach (var segment in series.Segments)
                    {
                        // Starting at 1 pairs each point with its predecessor, so a segment with 0
                        // or 1 points draws nothing.
                        for (int i = 1; i < segment.Points.Count; ++i)
                        {
                            var pointA = segment.Points[i - 1];
                            var pointB = segment.Points[i];

                            // Skips only lines lying wholly beyond one side of the visible range;
                            // lines that cross an edge are drawn and trimmed by the clip.
                            if (!CheckPointsInRange(pointA, pointB))
                                continue;

                            // Each value is mapped to a pixel offset inside the plot, then shifted
                            // by the plot's left or top edge into canvas coordinates.
                            canvas.DrawLine(
                                (float)(GraphPointHelpers.PointXValue(pointA.X, XAxisRange, graphWidth) + graphRect.Left), (float)(GraphPointHelpers.PointYValue(pointA.Y, YAxisRange, graphHeight) + graphRect.Top),
                                (float)(GraphPointHelpers.PointXValue(pointB.X, XAxisRange, graphWidth) + graphRect.Left), (float)(GraphPointHelpers.PointYValue(pointB.Y, YAxisRange, graphHeight) + graphRect.Top),
                                paint);
                        }
                    }
                }

                // ---- Render markers ----

                foreach (var marker in Markers)
                {
                    paint.Color = marker.Color;

                    // A marker outside the X range is skipped entirely, including its label.
                    if (!CheckMarkerInRange(marker))
                        continue;

                    float markerX = (float)(GraphPointHelpers.PointXValue(marker.Value, XAxisRange, graphWidth) + graphRect.Left);
                    // Height of an equilateral triangle with side MarkerIndicatorWidth; a width of
                    // 10 gives about 8.66 pixels.
                    double indicatorHeight = MarkerIndicatorWidth * Math.Sqrt(3) / 2;
                    var path = new SKPath();
                    // Traces a downward-pointing triangle whose flat side lies on the plot's top
                    // edge, centred on the marker's X pixel.
                    path.MoveTo((float)(markerX - (MarkerIndicatorWidth / 2)), graphRect.Top);
                    path.LineTo((float)(markerX + (MarkerIndicatorWidth / 2)), graphRect.Top);
                    path.LineTo(markerX, (float)(graphRect.Top + indicatorHeight));
                    canvas.DrawPath(path, paint);
                    canvas.DrawLine(markerX, graphRect.Top, markerX, graphRect.Bottom, paint);

                    paint.Color = marker.LabelColor;
                    paint.TextSize = (float)MarkerLabelSize;
                    var textBounds = new SKRect();
                    // The measured bounds are used to centre the label horizontally on the marker
                    // line.
                    paint.MeasureText(marker.Label, ref textBounds);
                    // DrawText takes a baseline Y; placing it at 90% of the triangle height,
                    // raised by half the measured text height, sets the label near the triangle's
                    // lower tip.
                    canvas.DrawText(marker.Label, (float)(markerX - (textBounds.Right - textBounds.Left) / 2), (float)(graphRect.Top + indicatorHeight * 0.9 - (textBounds.Bottom - textBounds.Top) / 2), paint);
                }
            }
        }

        /// <summary>
        /// Used only for culling: returns false when both points lie past the same bound on either
        /// axis. Example: an X range of 100 to 0 is reordered to 0..100, so a line with X values
        /// 120 and 150 is rejected, while one with 50 and 150 passes because it enters the view.
        /// </summary>
        private bool CheckPointsInRange(DataPoint pointA, DataPoint pointB)
        {
            // Constraint both axis ranges to ascending order
            double minY = YAxisRange.Start;
            double maxY = YAxisRange.End;
            // Start may exceed End, so the bounds are sorted before any comparison.
            if (minY > maxY)
            {
                double t = maxY;
                maxY = minY;
                minY = t;
            }

            double minX = XAxisRange.Start;
            double maxX = XAxisRange.End;
            if (minX > maxX)
            {
                double t = maxX;
                maxX = minX;
                minX = t;
            }

            if (pointA.X > maxX && pointB.X > maxX)
                return false;
            if (pointA.X < minX && pointB.X < minX)
                return false;
            if (pointA.Y > maxY && pointB.Y > maxY)
                return false;
            if (pointA.Y < minY && pointB.Y < minY)
                return false;

            return true;
        }

        /// <summary>
        /// Applies the same bounds reordering as CheckPointsInRange, but the result depends only on
        /// the X range, because a marker is drawn as a full-height vertical line.
        /// </summary>
        private bool CheckMarkerInRange(Marker marker)
        {
            // Constraint both axis ranges to ascending order
            double minY = YAxisRange.Start;
            double maxY = YAxisRange.End;
            if (minY > maxY)
            {
                double t = maxY;
                maxY = minY;
                minY = t;
            }

            double minX = XAxisRange.Start;
            double maxX = XAxisRange.End;
            if (minX > maxX)
            {
                double t = maxX;
                maxX = minX;
                minX = t;
            }

            // The bounds are inclusive, so a marker exactly on an edge is still drawn.
            if (marker.Value > maxX)
                return false;
            if (marker.Value < minX)
                return false;

            return true;
        }

        // Signal that component needs to be redrawn
        public void Invalidate()
        {
            // The component does not redraw itself; pan and zoom steps call this to report that
            // the axis ranges changed.
            Invalidated?.Invoke(this, new EventArgs());
        }

        public event EventHandler Invalidated;

        /// <summary>
        /// Raised after each pan or zoom step, following Invalidate.
        /// </summary>
        public event EventHandler GraphPannedZoomed;

        /// <summary>
        /// Down either feeds the active handler or starts a new gesture; Up and Move are ignored
        /// when no gesture is active.
        /// </summary>
        public void OnTouchEvent(TouchEvent touchEvent)
        {
            switch (touchEvent.Action)
            {
                case TouchEventAction.Down:
                    // The existing gesture decides what an extra finger means; for example, a
                    // panner turns a second Down into a zoom.
                    if (touchHandler != null)
                    {
                        touchHandler.OnDown(touchEvent);
                    }
                    else if (touchEvent.Positions.Count == 1)
                    {
                        // pointerId ties later Move and Up events to this finger even after other
                        // pointers appear.
                        int pointerId = touchEvent.Positions.GetKeyAt(0);
                        InputPosition pos = touchEvent.Positions.GetValueAt(0);

                        if (WithinGraphRect(pos))
                        {
                            // The nearest object within DistanceThreshold chooses the handler: a
                            // marker yields a MarkerMover when markers are movable, a data segment
                            // yields nothing, and an empty result falls back to a TouchPanner on
                            // this pointer.
                            this.touchHandler = FindGraphObject(pos)
                                .SelectMany(obj => obj.Visit(new SinglePointerTouchHandlerFactory(this, pointerId, pos)))
                                .GetOrElse(new TouchPanner(this, pointerId, pos));
                        }
                    }
                    else if (touchEvent.Positions.Count > 1)
                    {
                        // Only the first two listed pointers are used; the zoom starts only if
                        // both lie inside the plot, otherwise no gesture begins.
                        int firstPointerId = touchEvent.Positions.GetKeyAt(0);
                        InputPosition firstPointerPos = touchEvent.Positions.GetValueAt(0);
                        int secondPointerId = touchEvent.Positions.GetKeyAt(1);
                        InputPosition secondPointerPos = touchEvent.Positions.GetValueAt(1);

                        if (WithinGraphRect(firstPointerPos) && WithinGraphRect(secondPointerPos))
                        {
                            this.touchHandler = new TouchZoomer(this, firstPointerId, firstPointerPos,
                                secondPointerId, secondPointerPos);
                        }
                    }
                    break;
                case TouchEventAction.Up:
                    if (touchHandler == null)
                        return;
                    touchHandler.OnUp(touchEvent);
                    break;
                case TouchEventAction.Move:
                    if (touchHandler == null)
                        return;
                    touchHandler.OnMove(touchEvent);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// The edges are inclusive, and the test uses the rectangle from the last Draw.
        /// </summary>
        private bool WithinGraphRect(InputPosition pos)
        {
            return graphRect.Left <= pos.X && pos.X <= graphRect.Right
                   && graphRect.Top <= pos.Y && pos.Y <= graphRect.Bottom;
        }

        /// <summary>
        /// Segments are yielded before markers, and OrderBy is stable, so a segment wins a distance
        /// tie against a marker.
        /// </summary>
        private IEnumerable<IGraphObject> AllGraphObjects
        {
            get
            {
                foreach (var series in Data)
                {
                    foreach (var segment in series.Segments)
                    {
                        yield return segment;
                    }
                }

                foreach (var marker in Markers)
                {
                    yield return marker;
                }
            }
        }

        /// <summary>
        /// Returns the closest object whose distance to pos is at most DistanceThreshold.
        /// DistanceThreshold defaults to NaN and every comparison with NaN is false, so until a
        /// threshold is set nothing is found and every single-finger touch pans.
        /// </summary>
        public Option<IGraphObject> FindGraphObject(InputPosition pos)
        {
            double graphWidth = graphRect.Right - graphRect.Left;
            double graphHeight = graphRect.Bottom - graphRect.Top;

            // The visitor receives pos relative to the plot's top-left corner, so it shares the
            // pixel space of PointXValue and PointYValue.
            var distanceVisitor = new GraphObjectDistanceVisitor(pos.X - graphRect.Left, pos.Y - graphRect.Top, graphWidth, graphHeight, XAxisRange, YAxisRange);

            // Segments without lines report NaN and never pass the threshold; FirstOrDefault
            // yields null when nothing qualifies.
            return Option.Create(AllGraphObjects
                .Select(graphObject => new { graphObject, distance = graphObject.Visit(distanceVisitor) })
                .Where(a => a.distance <= DistanceThreshold)
                .OrderBy(a => a.distance)
                .Select(a => a.graphObject)
                .FirstOrDefault());
        }

        // ---- Touch handling ----

        private interface ITouchHandler
        {
            /// <summary>
            /// Each handler receives every event of its gesture, including Downs from extra
            /// fingers, and ends or swaps itself by writing parent.touchHandler.
            /// </summary>
            void OnMove(TouchEvent touchEvent);
            void OnUp(TouchEvent touchEvent);
            void OnDown(TouchEvent touchEvent);
        }

        /// <summary>
        /// Pans both axes so that the data point under the tracked finger stays under it.
        /// </summary>
        private sealed class TouchPanner : ITouchHandler
        {
            private readonly XYGraphComponent parent;
            /// <summary>
            /// id and pos are mutable so the pan can move to another finger when the tracked one
            /// disappears.
            /// </summary>
            private int id;
            private InputPosition pos;

            public TouchPanner(XYGraphComponent parent, int id, InputPosition pos)
            {
                this.parent = parent;
                this.id = id;
                this.pos = pos;
            }

            public void OnMove(TouchEvent touchEvent)
            {
                // If the tracked finger has gone, the pan adopts the first remaining pointer and
                // skips this step, so the graph does not jump by the distance between the two
                // fingers.
                if (!touchEvent.Positions.ContainsKey(id))
                {
                    id = touchEvent.Positions.GetKeyAt(0);
                    pos = touchEvent.Positions.GetValueAt(0);
                    return;
                }

                InputPosition newPos = touchEvent.Positions[id];
                SKRect container = parent.graphRect;
                AxisRange xRange = parent.XAxisRange;
                AxisRange yRange = parent.YAxisRange;

                double graphWidth = container.Right - container.Left;
                double graphHeight = container.Bottom - container.Top;
                // The delta is the value at the old pixel minus the value at the new one. For
                // example, if pixel 100 maps to 50 and pixel 120 to 60, the delta is -10, and an X
                // range of 0..100 becomes -10..90, moving the content along with the finger.
                double xDelta = GraphPointHelpers.ValueFromPointX(pos.X - container.Left, xRange, graphWidth)
                    - GraphPointHelpers.ValueFromPointX(newPos.X - container.Left, xRange, graphWidth);
                double yDelta = GraphPointHelpers.ValueFromPointY(pos.Y - container.Top, yRange, graphHeight)
                    - GraphPointHelpers.ValueFromPointY(newPos.Y - container.Top, yRange, graphHeight);

                // Both ends shift by the same amount, so the span, and therefore the zoom level,
                // stays unchanged.
                parent.XAxisRange = new AxisRange {Start = xRange.Start + xDelta, End = xRange.End + xDelta};
                parent.YAxisRange = new AxisRange {Start = yRange.Start + yDelta, End = yRange.End + yDelta};
                // Updating pos makes each move incremental instead of measuring it from the first
                // touch.
                pos = newPos;

                parent.Invalidate();
                parent.GraphPannedZoomed?.Invoke(this, new EventArgs());
            }

            public void OnUp(TouchEvent touchEvent)
            {
                // Any Up ends the pan, even if other fingers are still down.
                parent.touchHandler = null;
            }

            public void OnDown(TouchEvent touchEvent)
            {
                if (touchEvent.Positions.Count > 1) // another finger has pressed down, start a zoom event
                {
                    int firstPointerId = touchEvent.Positions.GetKeyAt(0);
                    InputPosition firstPointerPos = touchEvent.Positions.GetValueAt(0);
                    int secondPointerId = touchEvent.Positions.GetKeyAt(1);
                    InputPosition secondPointerPos = touchEvent.Positions.GetValueAt(1);

                    // Both fingers must be inside the plot to zoom; otherwise the gesture ends
                    // instead of continuing to pan.
                    parent.touchHandler = parent.WithinGraphRect(firstPointerPos) && parent.WithinGraphRect(secondPointerPos)
                        ? (ITouchHandler)new TouchZoomer(parent, firstPointerId, firstPointerPos, secondPointerId, secondPointerPos)
                        : null;
                }
                else
                {
                    // A Down that reaches an active panner with only one pointer ends the gesture.
                    parent.touchHandler = null;
                }
            }
        }

        /// <summary>
        /// Pinch zoom with two tracked fingers; each axis is scaled independently.
        /// </summary>
        private sealed class TouchZoomer : ITouchHandler
        {
            private readonly XYGraphComponent parent;
            private readonly int id1, id2;
            private InputPosition pos1, pos2;

            public TouchZoomer(XYGraphComponent parent, int id1, InputPosition pos1, int id2, InputPosition pos2)
            {
                this.parent = parent;
                this.id1 = id1;
                this.pos1 = pos1;
                this.id2 = id2;
                this.pos2 = pos2;
            }

            public void OnMove(TouchEvent touchEvent)
            {
                // Losing either finger during a move ends the zoom outright; only OnUp hands over
                // to panning.
                if (!touchEvent.Positions.ContainsKey(id1) || !touchEvent.Positions.ContainsKey(id2))
                {
                    parent.touchHandler = null;
                    return;
                }

                InputPosition newPos1 = touchEvent.Positions[id1];
                InputPosition newPos2 = touchEvent.Positions[id2];

                // Each moved finger is treated in turn as the moving point, with the other finger
                // as the fixed anchor. When both fingers move, the second call starts from the
                // range the first call already changed.
                if (newPos1 != pos1)
                    HandleZoom(newPos2, pos1, newPos1);
                if (newPos2 != pos2)
                    HandleZoom(newPos1, pos2, newPos2);

                pos1 = newPos1;
                pos2 = newPos2;
            }

            /// <summary>
            /// When a tracked finger lifts, panning continues with the first remaining pointer, and
            /// with no pointers left the gesture ends. Lifting an untracked third finger changes
            /// nothing.
            /// </summary>
            public void OnUp(TouchEvent touchEvent)
            {
                if (!touchEvent.Positions.ContainsKey(id1) || !touchEvent.Positions.ContainsKey(id2))
                {
                    parent.touchHandler = touchEvent.Positions.Count > 0
                        ? new TouchPanner(parent, touchEvent.Positions.GetKeyAt(0), touchEvent.Positions.GetValueAt(0))
                        : (ITouchHandler)null;
                }
            }

            public void OnDown(TouchEvent touchEvent)
            {
                // Don't care during zoom
            }

            /// <summary>
            /// Finds the range that keeps aValue at pointA's pixel while the value that was under
            /// pointB1 moves to pointB2. The (pixel, value) pairs (A, aValue) and (B2, b1Value)
            /// define a line, which is extended to the plot's left and right edges.
            /// </summary>
            private void HandleZoom(InputPosition pointA, InputPosition pointB1, InputPosition pointB2)
            {
                SKRect graphRect = parent.graphRect;
                double graphWidth = graphRect.Right - graphRect.Left;
                double graphHeight = graphRect.Bottom - graphRect.Top;

                // X changes only if the moving finger moved horizontally and the two fingers are
                // at least 2% of the width apart, which keeps the divisor away from zero.
                if (pointB1.X != pointB2.X && Math.Abs(pointA.X - pointB2.X) >= graphWidth * 0.02)
                {
                    double aValue =
                        GraphPointHelpers.ValueFromPointX(pointA.X - graphRect.Left, parent.XAxisRange, graphWidth);
                    double b1Value =
                        GraphPointHelpers.ValueFromPointX(pointB1.X - graphRect.Left, parent.XAxisRange, graphWidth);
                    // Worked example with Left 0 and width 100: A at 20 with aValue 20, b1Value 60
                    // and B2 at 80 give newStart (60*20 - 20*80)/(20 - 80) = 6.67.
                    double newStart = (b1Value * (pointA.X - graphRect.Left) + aValue * (graphRect.Left - pointB2.X)) / (pointA.X - pointB2.X);
                    // Continuing the example, newEnd = 6.67 + (20 - 6.67) * 100 / 20 = 73.33, so
                    // pixel 80 now reads 60 and pixel 20 still reads 20.
                    double newEnd = newStart + (aValue - newStart) * (graphRect.Right - graphRect.Left) / (pointA.X - graphRect.Left);

                    parent.XAxisRange = new AxisRange {Start = newStart, End = newEnd};
                }
                
                // Y follows the same rule, with pixels measured from the top edge and the same 2%
                // minimum spacing against the height.
                if (pointB1.Y != pointB2.Y && Math.Abs(pointA.Y - pointB2.Y) >= graphHeight * 0.02)
                {
                    double aValue =
                        GraphPointHelpers.ValueFromPointY(pointA.Y - graphRect.Top, parent.YAxisRange, graphHeight);
                    double b1Value =
                        GraphPointHelpers.ValueFromPointY(pointB1.Y - graphRect.Top, parent.YAxisRange, graphHeight);
                    double newStart = (b1Value * (pointA.Y - graphRect.Top) + aValue * (graphRect.Top - pointB2.Y)) /
                                      (pointA.Y - pointB2.Y);
                    double newEnd = newStart + (aValue - newStart)*(graphRect.Bottom - graphRect.Top)/(pointA.Y - graphRect.Top);

                    // newStart is the value at the top pixel and newEnd the value at the bottom
                    // pixel, so they are stored swapped to keep Start at the bottom of the plot.
                    parent.YAxisRange = new AxisRange {Start = newEnd, End = newStart};
                }

                // Raised on every call, even when neither axis changed, so a move in which both
                // fingers moved notifies twice.
                parent.Invalidate();
                parent.GraphPannedZoomed?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Drags a marker horizontally with one finger, writing its value directly from the
        /// finger's X pixel.
        /// </summary>
        private sealed class MarkerMover : ITouchHandler
        {
            private readonly XYGraphComponent parent;
            private readonly Marker marker;
            private int id;

            public MarkerMover(XYGraphComponent parent, Marker marker, int id)
            {
                this.parent = parent;
                this.marker = marker;
                this.id = id;
            }

            public void OnMove(TouchEvent touchEvent)
            {
                // A missing tracked finger means the drag is over; MarkerMoveCompleted fires when
                // the handler clears itself.
                if (!touchEvent.Positions.ContainsKey(id))
                {
                    parent.touchHandler = null;
                    parent.MarkerMoveCompleted?.Invoke(parent, new EventArgs());
                    return;
                }

                InputPosition pos = touchEvent.Positions[id];
                SKRect container = parent.graphRect;
                AxisRange range = parent.XAxisRange;
                double graphWidth = container.Right - container.Left;
                // The value is not limited to the visible range, so a marker dragged past an edge
                // leaves the view and is skipped by Draw.
                marker.Value = GraphPointHelpers.ValueFromPointX(pos.X - container.Left, range, graphWidth);

                parent.MarkerMoved?.Invoke(parent, new MarkerMovedEventArgs(marker));
            }

            public void OnUp(TouchEvent touchEvent)
            {
                // An Up from some other pointer leaves the drag running.
                if (!touchEvent.Positions.ContainsKey(id))
                {
                    parent.touchHandler = null;
                    parent.MarkerMoveCompleted?.Invoke(parent, new EventArgs());
                    return;
                }
            }

            /// <summary>
            /// Extra fingers are ignored while a marker is being dragged.
            /// </summary>
            public void OnDown(TouchEvent touchEvent) { }
        }

        // ---- Axis configuration ----

        public AxisRange YAxisRange { get; set; }
        public IYAxisLabelProvider YAxisLabelProvider { get; set; }
        public ILabelFormatter YAxisLabelFormatter { get; set; }
        public SKColor YAxisColor { get; set; }
        public SKColor YAxisLabelColor { get; set; }
        public double YAxisLabelSize { get; set; }
        /// <summary>
        /// Horizontal space reserved left of the plot for Y labels; it is added to Padding.Left to
        /// give the plot's left edge.
        /// </summary>
        public double YAxisWidth { get; set; }
        public double YAxisTickLength { get; set; }
        public double YAxisTickThickness { get; set; }
        public double YAxisTickPadding { get; set; }

        /// <summary>
        /// Start may exceed End. Pan and zoom assign a new AxisRange here, and every pixel-to-value
        /// conversion reads the current value.
        /// </summary>
        public AxisRange XAxisRange { get; set; }
        public IXAxisLabelProvider XAxisLabelProvider { get; set; }
        public ILabelFormatter XAxisLabelFormatter { get; set; }
        public SKColor XAxisColor { get; set; }
        public SKColor XAxisLabelColor { get; set; }
        public double XAxisLabelSize { get; set; }
        /// <summary>
        /// Vertical space reserved below the plot for X labels; it is subtracted from labelsBottom
        /// to give the plot's bottom edge.
        /// </summary>
        public double XAxisHeight { get; set; }
        public double XAxisTickLength { get; set; }
        public double XAxisTickThickness { get; set; }
        public double XAxisTickPadding { get; set; }

        // ---- UI Configuration ----

        // Legend
        public double LegendTextSize { get; set; }
        public Padding LegendPadding { get; set; }
        /// <summary>
        /// Added above the legend and subtracted again below it when Draw computes where the X
        /// labels end.
        /// </summary>
        public double LegendGroupPadding { get; set; }
        public double LegendSquareTextSpacing { get; set; }

        // Markers
        public double MarkerIndicatorWidth { get; set; }
        /// <summary>
        /// Text size for marker labels, applied to the shared paint in Draw.
        /// </summary>
        public double MarkerLabelSize { get; set; }

        // ---- Following properties not necessarily used by all renderers/all subsystems

        // Title
        public string Title { get; set; }
        public double TitleSize { get; set; }
        public double TitlePadding { get; set; }
        public SKColor TitleColor { get; set; }
        public SKColor BackgroundColor { get; set; }
        /// <summary>
        /// Fills only the plot rectangle, on top of BackgroundColor, which clears the whole canvas.
        /// </summary>
        public SKColor GraphBackgroundColor { get; set; }
        /// <summary>
        /// Outer margins around the title, legend, axes and plot.
        /// </summary>
        public Padding Padding { get; set; }

        /// <summary>
        /// Measures a touch's pixel distance to a graph object, with all coordinates relative to
        /// the plot's top-left corner.
        /// </summary>
        private class GraphObjectDistanceVisitor : IGraphObjectVisitor<double>
        {
            private readonly double x;
            private readonly double y;
            private readonly double width;
            private readonly double height;
            private readonly AxisRange xAxisRange;
            private readonly AxisRange yAxisRange;

            public GraphObjectDistanceVisitor(double x, double y, double width, double height, AxisRange xAxisRange, AxisRange yAxisRange)
            {
                this.x = x;
                this.y = y;
                this.width = width;
                this.height = height;
                this.xAxisRange = xAxisRange;
                this.yAxisRange = yAxisRange;
            }

            /// <summary>
            /// Markers span the full plot height, so only horizontal distance counts.
            /// </summary>
            public double VisitMarker(Marker marker)
            {
                double markerX = GraphPointHelpers.PointXValue(marker.Value, xAxisRange, width);
                return Math.Abs(x - markerX);
            }

            /// <summary>
            /// One straight piece of a DataSegment between consecutive points, still in data units.
            /// </summary>
            private struct LineSegment
            {
                public readonly DataPoint start;
                public readonly DataPoint end;
                public readonly DataSegment segment;

                public LineSegment(DataPoint start, DataPoint end, DataSegment segment)
                {
                    this.start = start;
                    this.end = end;
                    this.segment = segment;
                }

                public LineSegment Reverse()
                {
                    return new LineSegment(end, start, segment);
                }

                public double Slope => (end.Y - start.Y) / (end.X - start.X);
                public double Length
                {
                    get
                    {
                        double dx = end.X - start.X;
                        double dy = end.Y - start.Y;
                        return Math.Sqrt(dx * dx + dy * dy);
                    }
                }
            }

            /// <summary>
            /// Lazily pairs consecutive points; fewer than two points yield no lines.
            /// </summary>
            private static IEnumerable<LineSegment> CreateLineSegments(DataSegment segment)
            {
                var points = segment.Points;
                for (int i = 1; i < points.Count; ++i)
                {
                    yield return new LineSegment(points[i - 1], points[i], segment);
                }
            }

            private static double Distance(double x1, double y1, double x2, double y2)
            {
                double dx = x2 - x1;
                double dy = y2 - y1;
                return Math.Sqrt(dx * dx + dy * dy);
            }

            /// <summary>
            /// Returns the shortest pixel distance from the touch to any line of the segment, or
            /// NaN when the segment has no lines. Each nested Select wraps the previous anonymous
            /// object, so a, a.a, a.a.a and so on reach back to values from earlier steps.
            /// </summary>
            public double VisitDataSegment(DataSegment segment)
            {
                // For each line this computes the perpendicular distance to the infinite line
                // through the pixel endpoints and the projection t of the touch onto it. For t in
                // 0..1 it uses the perpendicular distance, for t < 0 the distance to the start
                // point, and for t > 1 the distance to the end point. Example: for line
                // (0,0)-(10,0), touch (5,3) gives t 0.5 and distance 3, while touch (15,4) gives t
                // 1.5 and distance 6.4. A zero-length line gives t NaN, which fails both tests and
                // uses the end point.
                return CreateLineSegments(segment)
                    .Select(line => new { line, startX = GraphPointHelpers.PointXValue(line.start.X, xAxisRange, width) })
                    .Select(a => new { a, startY = GraphPointHelpers.PointYValue(a.line.start.Y, yAxisRange, height) })
                    .Select(a => new { a, endX = GraphPointHelpers.PointXValue(a.a.line.end.X, xAxisRange, width) })
                    .Select(a => new { a, endY = GraphPointHelpers.PointYValue(a.a.a.line.end.Y, yAxisRange, height) })
                    .Select(a => new { a, lineLength = Distance(a.a.a.a.startX, a.a.a.startY, a.a.endX, a.endY) })
                    .Select(a => new { a, lineDistance = Math.Abs((a.a.endY - a.a.a.a.startY) * x - (a.a.a.endX - a.a.a.a.a.startX) * y + a.a.a.endX * a.a.a.a.startY - a.a.endY * a.a.a.a.a.startX) / a.lineLength })
                    .Select(a => new { a, projection = ((x - a.a.a.a.a.a.startX) * (a.a.a.a.endX - a.a.a.a.a.a.startX) + (y - a.a.a.a.a.startY) * (a.a.a.endY - a.a.a.a.a.startY)) / (a.a.lineLength * a.a.lineLength) })
                    .Select(a => new { a, distance = a.projection >= 0 && a.projection <= 1 ? a.a.lineDistance : a.projection < 0 ? Distance(a.a.a.a.a.a.a.startX, a.a.a.a.a.a.startY, x, y) : Distance(a.a.a.a.a.endX, a.a.a.a.endY, x, y) })
                    .Select(a => a.distance)
                    .OrderBy(a => a)
                    .Select(a => a)
                    .DefaultIfEmpty(double.NaN)
                    .First();
            }
        }

        // Handles setting up touch handlers based on a single initial touch
        private sealed class SinglePointerTouchHandlerFactory : IGraphObjectVisitor<Option<ITouchHandler>>
        {
            private readonly XYGraphComponent parent;
            private readonly int id;
            private readonly InputPosition pos;

            public SinglePointerTouchHandlerFactory(XYGraphComponent parent, int id, InputPosition pos)
            {
                this.parent = parent;
                this.id = id;
                this.pos = pos;
            }

            /// <summary>
            /// The MarkerMover keeps the touching pointer's id; returning None makes the caller
            /// fall back to panning.
            /// </summary>
            public Option<ITouchHandler> VisitMarker(Marker marker)
            {
                return parent.CanMoveMarkers
                    ? Option.Some((ITouchHandler)new MarkerMover(parent, marker, id))
                    : Option.None<ITouchHandler>();
            }

            /// <summary>
            /// Touching a line never starts a special gesture, so it pans like empty space.
            /// </summary>
            public Option<ITouchHandler> VisitDataSegment(DataSegment segment)
            {
                return Option.None<ITouchHandler>();
            }
        }
    }
}
