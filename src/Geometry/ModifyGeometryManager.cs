/*
 * Edits existing shapes by dragging their handles, using selection state kept across calls. While
 * no drag is active, Move calls FindNearestControlPoint to pick the ROI and handle under the
 * cursor. LeftDown starts a drag on that selection, and later Move calls send preview outlines
 * through ModificationDataChanged. LeftUp builds a replacement ROI and passes it out through
 * ModificationCompleted instead of changing the old ROI. A handle index below a shape's point
 * count is a vertex, and the index equal to the count is the centre handle, which moves the whole
 * shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Annotation.Labelling;

namespace Annotation.Geometry
{
    internal class ModifyGeometryManager
    {
        /// <summary>
        /// Position of the selected shape in the rois sequence, or -1 for none. Hidden shapes are
        /// counted too, so the value matches ElementAt on the same sequence, which every method
        /// taking rois must receive in the same order.
        /// </summary>
        public int ROIIndex { get; set; }
        /// <summary>
        /// Vertex index within the selected shape, its point count for the centre handle, or -1 for
        /// none.
        /// </summary>
        public int ControlPointIndex { get; set; }
        private GeometryType ModifyMode { get; set; }
        public double Scale { get; set; }

        public ModifyGeometryManager()
        {
            ROIIndex = -1;
            ControlPointIndex = -1;
            Scale = 1.0;
        }

        public bool UnderModification { get; set; }
        /// <summary>
        /// While this is set, LeftDown, LeftUp and Move return at once, so neither the selection
        /// nor a drag changes.
        /// </summary>
        public bool ContextMenuOpen { get; set; }

        /// <summary>
        /// Working copy of the vertices of a polyline or polygon being dragged. For a polygon it
        /// ends with a copy of the first point, so the preview is closed. LeftDown sets it and
        /// LeftUp clears it.
        /// </summary>
        private List<Point> PolyPoints { get; set; }

        /// <summary>
        /// Centre of the shape when a centre drag began; subtracting the cursor from it gives the
        /// offset removed from every point.
        /// </summary>
        private Point OriginalCentre { get; set; }

        #region Events
        public event ControlPointChangedEventHandler ControlPointChanged;
        public event InteractionDataChangedEventHandler ModificationDataChanged;
        public event ModificationStartedEventHandler ModificationStarted;
        public event ModificationCompletedEventHandler ModificationCompleted;
        #endregion

        public void LeftDown(Point p, IEnumerable<ROI> rois, IEnumerable<DesiredRegion> drs)
        {
            if (ContextMenuOpen) return;

            // A drag can only start on a handle that FindNearestControlPoint has already chosen.
            if (ROIIndex != -1 && ControlPointIndex != -1)
            {
                UnderModification = true;

                ModificationStarted?.Invoke(ROIIndex);

                var roi = rois.ElementAt(ROIIndex);
                if (roi is PointROI)
                {
                    ModificationDataChanged?.Invoke(new Point[] { }, p);
                }
                else if (roi is LineROI)
                {
                    List<Point> points = roi.Points;
                    // Index 2 is the line's centre handle, one past its two ends.
                    if (ControlPointIndex == 2)
                    {
                        OriginalCentre = roi.GetCentre().Value;

                        Vector diff = OriginalCentre - p;
                        // Subtracting diff moves each point by cursor minus centre. With the
                        // centre at (5,5) and the cursor at (8,6), every point moves by (3,1), and
                        // the centre lands on the cursor.
                        ModificationDataChanged?.Invoke(new Point[] { points[0] - diff, points[1] - diff }, p);
                    }
                    else
                    {
                        // The expression 1 - index picks the other end, which stays fixed while
                        // the dragged end follows the cursor.
                        ModificationDataChanged?.Invoke(new Point[] { points[1 - ControlPointIndex], p }, p);
                    }
                }
                else if (roi is BoxROI)
                {
                    // Index 4 is the centre handle, one past the four corners read here.
                    if (ControlPointIndex == 4)
                    {
                        OriginalCentre = roi.GetCentre().Value;

                        Vector diff = OriginalCentre - p;
                        Point[] points = new Point[] {
                            roi.Points[0] - diff,
                            roi.Points[1] - diff,
                            roi.Points[2] - diff,
                            roi.Points[3] - diff,
                            roi.Points[0] - diff
                        };

                        ModificationDataChanged?.Invoke(points, p);
                    }
                    else
                    {
                        // The corner two places on, modulo 4, stays fixed, so dragging corner 1
                        // keeps Points[3]. The preview rectangle is built from that corner and the
                        // cursor and closes back on the fixed corner.
                        Point other = roi.Points[(ControlPointIndex + 2) % 4];
                        Point[] points = new Point[] {
                            other,
                            new Point(other.X, p.Y),
                            p,
                            new Point(p.X, other.Y),
                            other
                        };
                        ModificationDataChanged?.Invoke(points, p);
                    }
                }
                else if (roi is PolyLineROI)
                {
                    if (ControlPointIndex == roi.Points.Count)
                    {
                        PolyPoints = new List<Point>(roi.Points);
                        OriginalCentre = roi.GetCentre().Value;

                        Vector diff = OriginalCentre - p;
                        ModificationDataChanged?.Invoke(PolyPoints.Select(a => a - diff), p);
                    }
                    else
                    {
                        PolyPoints = new List<Point>(roi.Points);
                        // On the press the copy is shown unchanged; from then on Move writes the
                        // dragged vertex into it.
                        ModificationDataChanged?.Invoke(PolyPoints, p);
                    }
                }
                else if (roi is PolygonROI)
                {
                    if (ControlPointIndex == roi.Points.Count)
                    {
                        PolyPoints = new List<Point>(roi.Points);
                        PolyPoints.Add(PolyPoints.First());

                        OriginalCentre = roi.GetCentre().Value;
                        Vector diff = OriginalCentre - p;
                        ModificationDataChanged?.Invoke(PolyPoints.Select(a => a - diff), p);
                    }
                    else
                    {
                        PolyPoints = new List<Point>(roi.Points);
                        // The first point is appended to close the outline. When vertex 0 is
                        // dragged, its closing copy has to follow as well, or the outline would
                        // open at its start.
                        PolyPoints.Add(PolyPoints.First());
                        PolyPoints[ControlPointIndex] = p;
                        if (ControlPointIndex == 0)
                        {
                            PolyPoints[PolyPoints.Count - 1] = p;
                        }

                        ModificationDataChanged?.Invoke(PolyPoints, p);
                    }
                }
            }
        }

        public void RightUp(Point p, IEnumerable<ROI> rois, IEnumerable<DesiredRegion> drs)
        {
            // do nothing
        }

        public void LeftUp(Point p, IEnumerable<ROI> rois, IEnumerable<DesiredRegion> drs)
        {
            if (ContextMenuOpen) return;

            if (UnderModification && ROIIndex != -1 && ControlPointIndex != -1)
            {
                var roi = rois.ElementAt(ROIIndex);
                if (roi is PointROI)
                {
                    PointROI pointROI = new PointROI(p, roi.Name);
                    UnderModification = false;
                    // A point has a single handle, so the completed index is 0.
                    ModificationCompleted?.Invoke(ROIIndex, 0, pointROI);
                }
                else if (roi is LineROI)
                {
                    List<Point> points = roi.Points;
                    if (ControlPointIndex == 2)
                    {
                        Vector diff = OriginalCentre - p;
                        LineROI lineROI = new LineROI(points[0] - diff, points[1] - diff, roi.Name);
                        UnderModification = false;
                        ModificationCompleted?.Invoke(ROIIndex, ControlPointIndex, lineROI);
                    }
                    else
                    {
                        // The fixed end goes first into the new line, so the dragged end is always
                        // index 1, and that index is reported instead of the old one.
                        LineROI lineROI = new LineROI(points[1 - ControlPointIndex], p, roi.Name);
                        UnderModification = false;
                        ModificationCompleted?.Invoke(ROIIndex, 1, lineROI);
                    }
                }
                else if (roi is BoxROI boxROI)
                {
                    if (ControlPointIndex == 4)
                    {
                        // The ROI has not changed during the drag, so reading the centre again
                        // gives the value taken at LeftDown.
                        OriginalCentre = roi.GetCentre().Value;

                        Vector diff = OriginalCentre - p;
                        Point topleft = roi.Points[0];
                        Point bottomright = roi.Points[2];

                        // Corners 0 and 2 are the pair passed to the constructor, both shifted by
                        // the same offset.
                        boxROI = new BoxROI(topleft - diff, bottomright - diff, roi.Name);
                        UnderModification = false;
                        ModificationCompleted?.Invoke(ROIIndex, ControlPointIndex, boxROI);
                    }
                    else
                    {
                        BoxROI newROI = new BoxROI(roi.Points[(ControlPointIndex + 2) % 4], p, roi.Name);
                        UnderModification = false;
                        // The dragged corner's index is looked up in the new box's points rather
                        // than taken from the old index.
                        ModificationCompleted?.Invoke(ROIIndex, newROI.Points.IndexOf(p), newROI);
                    }
                }
                else if (roi is PolyLineROI)
                {
                    if (ControlPointIndex == roi.Points.Count)
                    {
                        OriginalCentre = roi.GetCentre().Value;

                        Vector diff = OriginalCentre - p;

                        // The shifted list comes from the copy taken at LeftDown. Clearing
                        // PolyPoints afterwards means the next drag starts from a fresh copy.
                        PolyLineROI polyLineROI = new PolyLineROI(PolyPoints.Select(a => a - diff).ToList(), roi.Name);
                        UnderModification = false;
                        ModificationCompleted?.Invoke(ROIIndex, ControlPointIndex, polyLineROI);
                        PolyPoints = null;
                    }
                    else
                    {
                        // PolyPoints already holds the dragged vertex at its last Move position,
                        // so it becomes the new polyline as it stands.
                        PolyLineROI polyLineROI = new PolyLineROI(PolyPoints, roi.Name);
                        UnderModification = false;
                        ModificationCompleted?.Invoke(ROIIndex, ControlPointIndex, polyLineROI);
                        PolyPoints = null;
                    }
                }
                else if (roi is PolygonROI)
                {
                    if (ControlPointIndex == roi.Points.Count)
                    {
                        OriginalCentre = roi.GetCentre().Value;

                        Vector diff = OriginalCentre - p;

                        // GetRange drops the appended copy of the first point after the shift, so
                        // a triangle's four working points become three again.
                        PolygonROI polyROI = new PolygonROI(PolyPoints.Select(a => a - diff).ToList().GetRange(0, PolyPoints.Count - 1), roi.Name);
                        UnderModification = false;
                        ModificationCompleted?.Invoke(ROIIndex, ControlPointIndex, polyROI);
                        PolyPoints = null;
                    }
                    else
                    {
                        PolygonROI polyROI = new PolygonROI(PolyPoints.GetRange(0, PolyPoints.Count - 1), roi.Name);
                        UnderModification = false;
                        ModificationCompleted?.Invoke(ROIIndex, ControlPointIndex, polyROI);
                        PolyPoints = null;
                    }
                }
            }
        }

        public void Move(Point p, IEnumerable<ROI> rois, IEnumerable<DesiredRegion> drs)
        {
            if (ContextMenuOpen) return;

            // update current context if we're modifying
            if (UnderModification)
            {
                if (ROIIndex != -1 && ControlPointIndex != -1)
                {
                    var roi = rois.ElementAt(ROIIndex);
                    if (roi is PointROI)
                    {
                        ModificationDataChanged?.Invoke(new Point[] { }, p);
                    }
                    else if (roi is LineROI)
                    {
                        List<Point> points = roi.Points;
                        if (ControlPointIndex == 2)
                        {
                            Vector diff = OriginalCentre - p;
                            ModificationDataChanged?.Invoke(new Point[] { points[0] - diff, points[1] - diff }, p);
                        }
                        else
                        {
                            ModificationDataChanged?.Invoke(new Point[] { points[1 - ControlPointIndex], p }, p);
                        }
                    }
                    else if (roi is BoxROI)
                    {
                        if (ControlPointIndex == 4)
                        {
                            // Box and polyline or polygon centre drags read the centre again on
                            // each move, which gives the same offset basis as LeftDown.
                            OriginalCentre = roi.GetCentre().Value;

                            Vector diff = OriginalCentre - p;
                            Point[] points = new Point[] {
                                roi.Points[0] - diff,
                                roi.Points[1] - diff,
                                roi.Points[2] - diff,
                                roi.Points[3] - diff,
                                roi.Points[0] - diff
                            };

                            ModificationDataChanged?.Invoke(points, p);
                        }
                        else
                        {
                            Point other = roi.Points[(ControlPointIndex + 2) % 4];
                            Point[] points = new Point[] {
                                other,
                                new Point(other.X, p.Y),
                                p,
                                new Point(p.X, other.Y),
                                other
                            };
                            ModificationDataChanged?.Invoke(points, p);
                        }
                    }
                    else if (roi is PolyLineROI)
                    {
                        if (ControlPointIndex == roi.Points.Count)
                        {
                            OriginalCentre = roi.GetCentre().Value;

                            Vector diff = OriginalCentre - p;
                            ModificationDataChanged?.Invoke(PolyPoints.Select(a => a - diff), p);
                        }
                        else
                        {
                            // The working copy changes in place, so LeftUp sees the last position.
                            PolyPoints[ControlPointIndex] = p;
                            ModificationDataChanged?.Invoke(PolyPoints, p);
                        }
                    }
                    else if (roi is PolygonROI)
                    {
                        if (ControlPointIndex == roi.Points.Count)
                        {
                            OriginalCentre = roi.GetCentre().Value;

                            Vector diff = OriginalCentre - p;
                            ModificationDataChanged?.Invoke(PolyPoints.Select(a => a - diff), p);
                        }
                        else
                        {
                            PolyPoints[ControlPointIndex] = p;
                            if (ControlPointIndex == 0)
                            {
                                PolyPoints[PolyPoints.Count - 1] = p;
                            }

                            ModificationDataChanged?.Invoke(PolyPoints, p);
                        }
                    }
                }
            }
            // otherwise, search for nearest control point
            else
            {
                FindNearestControlPoint(p, rois, drs);
            }
        }

        public bool CanDeletePoint(IEnumerable<ROI> rois)
        {
            // Regions for annotation (point, lines, boxes) do not allow for point deletion.
            // Regions for segmentation (polygons, polylines) are the only ones with deleteable points.
            if (ROIIndex != -1 && ControlPointIndex != -1)
            {
                var roi = rois.ElementAt(ROIIndex);
                // Requiring an index below the point count rules out the centre handle. After
                // deletion a polygon keeps at least three vertices and a polyline at least two, so
                // a four-vertex polygon may lose one but a triangle may not.
                if (roi is PolygonROI && ControlPointIndex < roi.Points.Count && roi.Points.Count > 3) return true;
                if (roi is PolyLineROI && ControlPointIndex < roi.Points.Count && roi.Points.Count > 2) return true;
            }

            return false;
        }

        public void SignalRemoveROI()
        {
            if (ROIIndex != -1 && ControlPointIndex != -1)
            {
                // Clears the selection once the ROI is removed, so stale indices are not used
                // afterwards.
                ClearSelection();
            }
        }

        /// <summary>
        /// Unlike a drag, this changes the selected ROI in place through DeletePoint and does not
        /// check CanDeletePoint itself. It then clears the selection because later vertex indices
        /// have moved down by one.
        /// </summary>
        public void RemoveControlPoint(IEnumerable<ROI> rois)
        {
            if (ROIIndex != -1 && ControlPointIndex != -1)
            {
                var currentROI = rois.ElementAt(ROIIndex);
                if (currentROI is PolygonROI)
                {
                    currentROI.DeletePoint(ControlPointIndex);

                    ClearSelection();
                }
                else if (currentROI is PolyLineROI)
                {
                    currentROI.DeletePoint(ControlPointIndex);

                    ClearSelection();
                }
            }
        }

        /// <summary>
        /// Picks the closest vertex or centre handle among visible shapes within a squared distance
        /// of 100 times Scale, which is 10 units at Scale 1.
        /// </summary>
        public void FindNearestControlPoint(Point p, IEnumerable<ROI> rois, IEnumerable<DesiredRegion> drs)
        {
            // Visibility is matched by name, so every ROI that shares a hidden region's name is
            // skipped.
            HashSet<string> hiddenDrs = new HashSet<string>();
            foreach (DesiredRegion dr in drs)
            {
                if (dr.Hidden)
                {
                    hiddenDrs.Add(dr.Name);
                }
            }

            double minDistSquared = 10.0 * 10.0 * Scale;

            int roiIndex = 0;
            double dist = double.MaxValue;
            int bestROIIndex = -1;
            int bestControlIndex = -1;
            foreach (ROI roi in rois)
            {
                if (hiddenDrs.Contains(roi.Name))
                {
                    // The index still advances for a skipped shape, so it stays equal to that
                    // shape's position in rois.
                    roiIndex++;
                    continue;
                }

                for (int controlIndex = 0; controlIndex < roi.Points.Count; controlIndex++)
                {
                    Vector change = p - roi.Points[controlIndex];
                    double mag = change.LengthSquared;
                    // Both tests are strict, so the first handle found at a given distance keeps
                    // it: a vertex beats its centre on a tie, and earlier shapes beat later ones.
                    if (mag < minDistSquared && dist > mag)
                    {
                        dist = mag;
                        bestROIIndex = roiIndex;
                        bestControlIndex = controlIndex;
                    }
                }
                var cenPointNull = roi.GetCentre();
                // A shape whose GetCentre returns null, such as a point, offers no centre handle.
                if (cenPointNull.HasValue)
                {
                    Vector cenChange = p - cenPointNull.Value;
                    double cenMag = cenChange.LengthSquared;
                    if (cenMag < minDistSquared && dist > cenMag)
                    {
                        dist = cenMag;
                        bestROIIndex = roiIndex;
                        bestControlIndex = roi.Points.Count;
                    }
                }
                roiIndex++;
            }

            if (bestROIIndex != -1)
            {
                // ControlPointChanged fires only when the choice differs, not on every mouse move.
                if (ROIIndex != bestROIIndex || ControlPointIndex != bestControlIndex)
                {
                    ROIIndex = bestROIIndex;
                    ControlPointIndex = bestControlIndex;
                    ControlPointChanged?.Invoke(ROIIndex, ControlPointIndex);
                }
            }
            else if (ROIIndex != -1)
            {
                // When nothing is in range, any previous selection is dropped; if there was no
                // selection, no event is raised.
                ClearSelection();
            }
        }

        /// <summary>
        /// Selects no ROI and no handle, and tells listeners so.
        /// </summary>
        private void ClearSelection()
        {
            ROIIndex = -1;
            ControlPointIndex = -1;
            ControlPointChanged?.Invoke(-1, -1);
        }
    }
}
