/*
 * Models an axis-aligned box region from two opposite corners. It stores them normalised to
 * upper-left and lower-right, alongside a frozen rectangle geometry and a fixed centre, and
 * reports all four corners to callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Annotation.Geometry
{
    class BoxROI : ROI
    {

        private Point? centre;

        public BoxROI(Point a, Point b, string name) : base(name)
        {
            // Stores a pair of points:
            // #1 - upper left, #2 - lower right
            Points.Add(new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)));
            Points.Add(new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
            
            this.BaseGeometry = new RectangleGeometry(new Rect(a, b));
            // Centre is fixed here; e.g. corners (10,40),(30,20) give (20,30).
            this.centre = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            
            if (this.BaseGeometry.CanFreeze)
            {
                this.BaseGeometry.Freeze();
            }

        }

        public override GeometryType Type
        {
            get { return GeometryType.Box; }
        }

        public override List<Point> Points
        {
            get
            {
                // Two stored corners become four, clockwise on screen: (10,20),(30,40) give
                // (10,20),(30,20),(30,40),(10,40).
                if (base.Points.Count == 2)
                {
                    return new List<Point>
                    {
                        base.Points[0],
                        new Point(base.Points[1].X, base.Points[0].Y),
                        base.Points[1],
                        new Point(base.Points[0].X, base.Points[1].Y)
                    };
                }
                else
                {
                    return base.Points;
                }
            }
            set
            {
                base.Points = value;
            }
        }

        public override Point? GetCentre()
        {
            return this.centre;
        }
    }

}
