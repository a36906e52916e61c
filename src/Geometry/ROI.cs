/*
 * Base of every shape, holding its name, its kind and its vertices. Of the members declared here,
 * only Type and Points are marked for serialization, so the drawing geometry is not stored with
 * them. Subclasses choose whether points can be added or deleted and whether a centre handle
 * exists.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using Annotation.Labelling;

namespace Annotation.Geometry
{
    [DataContract]
    internal abstract class ROI : AttributedObject
    {
        public bool UnderModification { get; set; }

        [JsonProperty(Order = 2)]
        [DataMember]
        public abstract GeometryType Type { get; }

        [JsonProperty(Order = 3)]
        [DataMember]
        public virtual List<Point> Points { get; set; }

        public System.Windows.Media.Geometry BaseGeometry { get; set; }

        protected ROI(string name)
        {
            Points = new List<Point>();
            Name = name;
        }

        /// <summary>
        /// The parameterless constructor gives an empty name.
        /// </summary>
        protected ROI() : this("") { }

        /// <summary>
        /// Shapes with a fixed number of points keep this and throw; polylines and polygons
        /// override it.
        /// </summary>
        protected virtual void Add(Point a)
        {
            throw new InvalidOperationException("This ROI does not support additional points.");
        }

        public virtual void DeletePoint(int index)
        {
            throw new InvalidOperationException("Cannot remove points on this ROI.");
        }

        /// <summary>
        /// Null means the shape has no centre handle.
        /// </summary>
        public virtual Point? GetCentre()
        {
            return null;
        }
    }
}
