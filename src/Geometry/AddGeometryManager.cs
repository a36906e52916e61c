/*
 * Turns mouse clicks and moves into new shapes of the selected kind and reports each one through
 * ROIAdded, without keeping the shapes itself. LeftUp advances a small state machine held in
 * IsDragging, StartPoint and PolyPoints. A point needs one click, and a line or box needs a start
 * click and an end click. A polyline or polygon gathers vertices until a click lands close enough
 * to finish it. Between clicks, Move sends preview outlines through InteractionDataChanged, and
 * InteractionChanged reports when a multi-click shape starts or ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Annotation.Labelling;

namespace Annotation.Geometry
{
    internal class AddGeometryManager : DependencyObject
    {
        private GeometryType mode = GeometryType.Line;
        /// <summary>
        /// Changing the mode while a shape is half built abandons that shape: the drag flag drops
        /// and InteractionChanged(false) is raised so listeners can remove the preview. StartPoint
        /// and PolyPoints keep their old values until the next first click overwrites them.
        /// </summary>
        public GeometryType Mode
        {
            get { return mode; }
            set
            {
                if (IsDragging)
                {
                    IsDragging = false;
                    InteractionChanged?.Invoke(false);
                }
                mode = value;
            }
        }
        /// <summary>
        /// True from the first click of a line, box, polyline or polygon until the click that
        /// finishes or discards it; point mode never sets it.
        /// </summary>
        public bool IsDragging { get; set; }
        public Point StartPoint { get; set; }
        public List<Point> PolyPoints { get; set; }
        /// <summary>
        /// Multiplies the squared closing distance for polylines and polygons and is not squared
        /// itself, so Scale 4 gives a radius of 16 rather than 32 around the base radius of 8.
        /// </summary>
        public double Scale { get; set; }

        public event ROIAddedEventHandler ROIAdded;
        public event InteractionChangedEventHandler InteractionChanged;
        public event InteractionDataChangedEventHandler InteractionDataChanged;

        public AddGeometryManager()
        {
            StartPoint = new Point();
            Scale = 1.0;
            // This local value takes precedence, so the registered default of DarkRed is seen only
            // if the value is cleared.
            CurrentColor = Colors.Red;
        }

        public static readonly DependencyProperty CurrentColorProperty = DependencyProperty.Register("CurrentColor", typeof(Color), typeof(AddGeometryManager), new PropertyMetadata(Colors.DarkRed));
        public Color CurrentColor { get { return (Color)GetValue(CurrentColorProperty); } set { SetValue(CurrentColorProperty, value); } }

        public static readonly DependencyProperty CurrentNameProperty = DependencyProperty.Register("CurrentName", typeof(string), typeof(AddGeometryManager), new PropertyMetadata(""));
        public string CurrentName { get { return (string)GetValue(CurrentNameProperty); } set { SetValue(CurrentNameProperty, value); } }

        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(AddGeometryManager), new PropertyMetadata(false));
        public bool IsEnabled { get { return (bool)GetValue(IsEnabledProperty); } set { SetValue(IsEnabledProperty, value); } }

        public void LeftDown(Point p)
        {
            // do nothing
        }

        public void RightUp(Point p)
        {
            // do nothing
        }

        /// <summary>
        /// A click does nothing while adding is disabled, or while the region set for CurrentName
        /// is hidden. The user could not see a shape added there.
        /// </summary>
        public void LeftUp(Point p, IEnumerable<DesiredRegion> regions)
        {
            if (!IsEnabled)
            {
                return;
            }
            foreach (DesiredRegion dr in regions)
            {
                if (dr.Hidden && dr.Name == CurrentName)
                {
                    return;
                }
            }

            // Each multi-click case returns right after its first click, so only later clicks
            // reach the finish or add-vertex logic.
            switch (Mode)
            {
                case GeometryType.Point:
                    ROI pointRoi = new PointROI(p, CurrentName);
                    ROIAdded?.Invoke(pointRoi);
                    break;
                case GeometryType.Line:
                    if (!IsDragging)
                    {
                        StartPoint = p;
                        IsDragging = true;
                        InteractionChanged?.Invoke(true);
                        return;
                    }
                    Vector diff = StartPoint - p;
                    // The test uses the squared distance, so a line must be at least 3 units long.
                    // From (0,0) to (2,2) gives 8 and is dropped, and from (0,0) to (3,0) gives 9
                    // and is kept; either way the drag ends.
                    if (diff.LengthSquared >= 9.0)
                    {
                        ROI lineRoi = new LineROI(StartPoint, p, CurrentName);
                        ROIAdded?.Invoke(lineRoi);
                    }
                    else
                    {
                        // A line that is too short raises no ROIAdded; only the start point is
                        // reset.
                        StartPoint = new Point();
                    }
                    IsDragging = false;
                    InteractionChanged?.Invoke(false);
                    break;
                case GeometryType.Box:
                    {
                        if (!IsDragging)
                        {
                            StartPoint = p;
                            IsDragging = true;
                            InteractionChanged?.Invoke(true);
                            return;
                        }
                        Vector size = StartPoint - p;
                        // Both sides must exceed 3 units, so a 10 by 2 drag adds nothing. Only
                        // absolute differences are tested, so a box can be dragged in any
                        // direction.
                        if (Math.Abs(size.X) > 3.0 && Math.Abs(size.Y) > 3.0)
                        {
                            ROI boxRoi = new BoxROI(StartPoint, p, CurrentName);
                            ROIAdded?.Invoke(boxRoi);
                        }
                        else
                        {
                            StartPoint = new Point();
                        }
                        IsDragging = false;
                        InteractionChanged?.Invoke(false);
                        break;
                    }
                case GeometryType.PolyLine:
                    if (!IsDragging)
                    {
                        PolyPoints = new List<Point> { p };
                        IsDragging = true;
                        InteractionChanged?.Invoke(true);
                        return;
                    }
                    // A click near any collected vertex finishes a polyline, not only a click near
                    // the first or last vertex; a click farther away becomes a new vertex. At
                    // Scale 1 the squared distance must be below 64, that is under 8 units.
                    if (PolyPoints.Min(comp => (comp - p).LengthSquared) < 8.0 * 8.0 * Scale)
                    {
                        // A single collected vertex cannot finish the shape, so the near click is
                        // ignored and collecting goes on.
                        if (PolyPoints.Count != 1)
                        {
                            ROI polyRoi = new PolyLineROI(PolyPoints, CurrentName);
                            ROIAdded?.Invoke(polyRoi);
                            IsDragging = false;
                            InteractionChanged?.Invoke(false);
                        }
                    }
                    else
                    {
                        PolyPoints.Add(p);
                    }
                    break;
                case GeometryType.Polygon:
                    if (!IsDragging)
                    {
                        PolyPoints = new List<Point> { p };
                        IsDragging = true;
                        InteractionChanged?.Invoke(true);
                        return;
                    }
                    // Only the first vertex closes a polygon. Clicks near any other vertex add
                    // points.
                    if ((PolyPoints[0] - p).LengthSquared < 8.0 * 8.0 * Scale)
                    {
                        // With only one point a near click is ignored, so a polygon always has at
                        // least two points.
                        if (PolyPoints.Count != 1)
                        {
                            ROI polyRoi = new PolygonROI(PolyPoints, CurrentName);
                            ROIAdded?.Invoke(polyRoi);
                            IsDragging = false;
                            InteractionChanged?.Invoke(false);
                        }
                    }
                    else
                    {
                        PolyPoints.Add(p);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends a preview outline and an anchor point for the shape in progress. Nothing is sent
        /// while no drag is active, and point mode has no preview.
        /// </summary>
        public void Move(Point p)
        {
            switch (Mode)
            {
                case GeometryType.Line:
                    if (IsDragging)
                    {
                        InteractionDataChanged?.Invoke(new Point[] { StartPoint, p }, StartPoint);
                    }
                    break;
                case GeometryType.Box:
                    if (IsDragging)
                    {
                        // Min and max put the corners in order however the mouse moved: a start of
                        // (10,20) and a cursor at (4,30) give left 4, right 10, top 20 and bottom
                        // 30. The fifth point repeats the first, so the five points trace a closed
                        // outline.
                        double left = Math.Min(StartPoint.X, p.X);
                        double right = Math.Max(StartPoint.X, p.X);
                        double top = Math.Min(StartPoint.Y, p.Y);
                        double bottom = Math.Max(StartPoint.Y, p.Y);
                        Point[] points = new Point[] {
                            new Point(left, top),
                            new Point(right, top),
                            new Point(right, bottom),
                            new Point(left, bottom),
                            new Point(left, top)
                        };

                        InteractionDataChanged?.Invoke(points, StartPoint);
                    }
                    break;
                case GeometryType.PolyLine:
                    if (IsDragging)
                    {
                        // Copies the vertices into a new array with the cursor appended, so the
                        // pending segment follows the mouse without changing PolyPoints.
                        Point[] points = new Point[PolyPoints.Count + 1];
                        PolyPoints.CopyTo(points);
                        points[points.Length - 1] = p;

                        InteractionDataChanged?.Invoke(points, PolyPoints.Last());
                    }
                    break;
                case GeometryType.Polygon:
                    if (IsDragging)
                    {
                        Point[] points = new Point[PolyPoints.Count + 1];
                        PolyPoints.CopyTo(points);
                        points[points.Length - 1] = p;

                        // The anchor is the first vertex, the one a closing click has to reach.
                        InteractionDataChanged?.Invoke(points, PolyPoints[0]);
                    }
                    break;
            }
        }

        private double PointLineDistance(Point v, Point w, Point p)
        {
            // Return minimum distance between line segment vw and point p
            double l2 = (v - w).LengthSquared;  // i.e. |w-v|^2 -  avoid a sqrt
            if (l2 == 0.0) return (v - p).Length;   // v == w case
            // Consider the line extending the segment, parameterized as v + t (w - v).
            // We find projection of point p onto the line. 
            // It falls where t = [(p-v) . (w-v)] / |w-v|^2
            // We clamp t from [0,1] to handle points outside the segment.
            Vector p1 = p - v;
            Vector p2 = w - v;
            double dotprod = p1.X * p2.X + p1.Y * p2.Y;
            double t = Math.Max(0.0, Math.Min(1.0, dotprod / l2));
            Point projection = v + t * (w - v);  // Projection falls on the segment
            return (p - projection).Length;
        }
    }
}
