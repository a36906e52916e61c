/*
 * Holds an open chain of vertices. After every construction, addition or deletion it rebuilds a
 * frozen drawing geometry and a centre handle from Points.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;

namespace Annotation.Geometry
{
    internal class PolyLineROI : ROI
    {
        public override GeometryType Type { get { return GeometryType.PolyLine; } }

        private Point? centre;

        public PolyLineROI(IEnumerable<Point> points, string name) : base(name)
        {
            foreach (Point p in points)
            {
                Points.Add(p);
            }
            CreateGeometry();
            CalculateCentre();
        }

        /// <summary>
        /// The centre is the plain mean of the vertices, so (0,0), (4,0) and (4,2) give (8/3, 2/3).
        /// With no points it divides zero by zero and gives NaN coordinates.
        /// </summary>
        private void CalculateCentre()
        {
            int pointCount = Points.Count;
            double x = 0;
            double y = 0;
            for (int i = 0; i < pointCount; i++)
            {
                x += Points[i].X;
                y += Points[i].Y;
            }
            centre = new Point(x / pointCount, y / pointCount);
        }

        public override Point? GetCentre()
        {
            return centre;
        }

        /// <summary>
        /// BaseGeometry is null for fewer than two points, a single line for two, and a path for
        /// three or more.
        /// </summary>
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
                        // The figure is neither filled nor closed, so the last vertex is not
                        // joined back to the first.
                        context.BeginFigure(Points[0], false, false);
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

        /// <summary>
        /// Geometry and centre are rebuilt after each change, so they stay in step with Points.
        /// </summary>
        protected override void Add(Point a)
        {
            Points.Add(a);
            CreateGeometry();
            CalculateCentre();
        }

        public override void DeletePoint(int index)
        {
            // RemoveAt throws for an index outside the list, such as the centre handle's index.
            Points.RemoveAt(index);
            CreateGeometry();
            CalculateCentre();
        }
    }
}
