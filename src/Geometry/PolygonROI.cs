/*
 * Holds a closed, filled polygon. After every construction, addition or deletion it rebuilds a
 * frozen drawing geometry and an area centroid that serves as the centre handle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;

namespace Annotation.Geometry
{
    internal class PolygonROI : ROI
    {
        public override GeometryType Type { get { return GeometryType.Polygon; } }

        private Point? centre;

        public PolygonROI(IEnumerable<Point> points, string name) : base(name)
        {
            foreach (Point p in points)
            {
                Points.Add(p);
            }
            CreateGeometry();
            CalculateCentre();
        }

        /// <summary>
        /// Computes the area centroid with the shoelace sums. For the square (0,0), (2,0), (2,2),
        /// (0,2) the products are 0, 4, 4 and 0, the x and y sums are each 24, the divisor is 24,
        /// and the centre is (1,1).
        /// </summary>
        private void CalculateCentre()
        {
            int pointCount = Points.Count;
            double x = 0;
            double y = 0;
            double area = 0;
            for (int i = 0; i < pointCount; i++)
            {
                // j wraps to 0 on the last vertex, so the closing edge is included.
                int j = (i + 1) % pointCount;
                double prod = Points[i].X * Points[j].Y - Points[j].X * Points[i].Y;
                x += (Points[i].X + Points[j].X) * prod;
                y += (Points[i].Y + Points[j].Y) * prod;
                area += prod;
            }
            // The summed products are twice the signed area, so this is six times the area, the
            // divisor in the centroid formula. The sign cancels, so clockwise and anticlockwise
            // vertex orders give the same point.
            area = 6.0 * (area / 2.0);
            centre = new Point(x / area, y / area);
        }

        public override Point? GetCentre()
        {
            return centre;
        }

        private void CreateGeometry()
        {
            int count = Points.Count;
            switch (count)
            {
                case 0:
                case 1:
                    // if it's a point or less just display nothin
                    BaseGeometry = null;
                    break;
                case 2:
                    // if it's only two points, we'll just draw a line
                    BaseGeometry = new LineGeometry(Points[0], Points[1]);
                    if (BaseGeometry.CanFreeze) BaseGeometry.Freeze();
                    break;
                default:
                    StreamGeometry geo = new StreamGeometry();
                    using (StreamGeometryContext context = geo.Open())
                    {
                        // The figure is filled and closed, so the last vertex joins the first
                        // without a repeated point in Points.
                        context.BeginFigure(Points[0], true, true);
                        for (int i = 1; i < Points.Count; i++)
                        {
                            context.LineTo(Points[i], true, true);
                        }
                    }
                    if (geo.CanFreeze) geo.Freeze();
                    BaseGeometry = geo;
                    break;
            }
        }

        protected override void Add(Point a)
        {
            Points.Add(a);
            CreateGeometry();
            CalculateCentre();
        }

        public override void DeletePoint(int index)
        {
            Points.RemoveAt(index);
            CreateGeometry();
            CalculateCentre();
        }
    }
}
