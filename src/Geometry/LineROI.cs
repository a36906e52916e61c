/*
 * Holds a straight line between two end points, with a frozen line geometry and a midpoint that
 * serves as its centre handle.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;

namespace Annotation.Geometry
{
    internal class LineROI : ROI
    {
        private Point? centre;

        public override GeometryType Type { get { return GeometryType.Line; } }

        public LineROI(Point a, Point b, string name) : base(name)
        {
            Points.Add(a);
            Points.Add(b);
            BaseGeometry = new LineGeometry(a, b);
            centre = new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
            // A frozen geometry cannot be changed afterwards, so a moved line is replaced by a new
            // LineROI.
            if (BaseGeometry.CanFreeze) BaseGeometry.Freeze();
        }

        public override Point? GetCentre()
        {
            return centre;
        }
    }
}
