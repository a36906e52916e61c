/*
 * Holds a single point, with no drawn geometry and no centre handle.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;

namespace Annotation.Geometry
{
    internal class PointROI : ROI
    {
        public override GeometryType Type { get { return GeometryType.Point; } }

        public PointROI(Point a, string name) : base(name)
        {
            Points.Add(a);
        }
    }
}
