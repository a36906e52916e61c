using System.Collections.Generic;
using System.Windows;
using Annotation.Geometry;
using Annotation.Labelling;
using Xunit;

namespace Annotation.Tests
{
    /// <summary>
    /// Drawing new regions with clicks, and editing drawn ones by their handles.
    /// </summary>
    public class GeometryManagerTests
    {
        /// <summary>
        /// A manager that adds the given type, with every added region gathered in added.
        /// </summary>
        private static AddGeometryManager Adder(GeometryType mode, List<ROI> added)
        {
            AddGeometryManager manager = new AddGeometryManager { IsEnabled = true, Mode = mode, CurrentName = "Head" };
            manager.ROIAdded += added.Add;
            return manager;
        }

        /// <summary>
        /// Clicks the given points in turn.
        /// </summary>
        private static void Click(AddGeometryManager manager, DesiredRegion[] regions, params Point[] points)
        {
            foreach (Point p in points)
            {
                manager.LeftUp(p, regions);
            }
        }

        /// <summary>
        /// Two clicks make a box between them.
        /// </summary>
        [Fact]
        public void TwoClicksAddABox()
        {
            List<ROI> added = new List<ROI>();
            Click(Adder(GeometryType.Box, added), new DesiredRegion[0], new Point(10, 40), new Point(30, 5));

            BoxROI box = Assert.IsType<BoxROI>(Assert.Single(added));
            Assert.Equal("Head", box.Name);
            Assert.Equal(new[] { new Point(10, 5), new Point(30, 5), new Point(30, 40), new Point(10, 40) }, box.Points);
        }

        /// <summary>
        /// A box under 3 units on a side is dropped.
        /// </summary>
        [Fact]
        public void ThinBoxIsDropped()
        {
            List<ROI> added = new List<ROI>();
            Click(Adder(GeometryType.Box, added), new DesiredRegion[0], new Point(10, 10), new Point(12, 40));

            Assert.Empty(added);
        }

        /// <summary>
        /// A polygon closes on a click near its first vertex, but not while it has one point.
        /// </summary>
        [Fact]
        public void PolygonClosesNearItsFirstVertexOnlyWithMoreThanOnePoint()
        {
            List<ROI> added = new List<ROI>();
            AddGeometryManager manager = Adder(GeometryType.Polygon, added);

            Click(manager, new DesiredRegion[0], new Point(0, 0), new Point(2, 2));
            Assert.Empty(added);

            Click(manager, new DesiredRegion[0], new Point(50, 0), new Point(50, 50), new Point(1, 1));
            PolygonROI polygon = Assert.IsType<PolygonROI>(Assert.Single(added));
            Assert.Equal(new[] { new Point(0, 0), new Point(50, 0), new Point(50, 50) }, polygon.Points);
        }

        /// <summary>
        /// Nothing is added while adding is off, or while the chosen type is hidden.
        /// </summary>
        [Fact]
        public void NothingIsAddedWhileDisabledOrHidden()
        {
            List<ROI> added = new List<ROI>();
            AddGeometryManager manager = Adder(GeometryType.Point, added);
            DesiredRegion head = new DesiredRegion { Name = "Head", Type = GeometryType.Point };

            manager.IsEnabled = false;
            Click(manager, new[] { head }, new Point(5, 5));
            Assert.Empty(added);

            manager.IsEnabled = true;
            head.Hidden = true;
            Click(manager, new[] { head }, new Point(5, 5));
            Assert.Empty(added);

            head.Hidden = false;
            Click(manager, new[] { head }, new Point(5, 5));
            Assert.IsType<PointROI>(Assert.Single(added));
        }

        /// <summary>
        /// Hovering a corner selects it; pressing, dragging and releasing it gives the moved box.
        /// </summary>
        [Fact]
        public void DraggingABoxCornerMovesIt()
        {
            List<ROI> rois = new List<ROI> { new BoxROI(new Point(10, 10), new Point(50, 40), "Head") };
            DesiredRegion[] desired = new DesiredRegion[0];
            ModifyGeometryManager manager = new ModifyGeometryManager();
            List<(int, int)> selected = new List<(int, int)>();
            manager.ControlPointChanged += (r, c) => selected.Add((r, c));
            ROI moved = null;
            int movedIndex = -1;
            manager.ModificationCompleted += (r, c, roi) => { moved = roi; movedIndex = c; };

            manager.Move(new Point(49, 41), rois, desired);
            Assert.Equal((0, 2), Assert.Single(selected));

            manager.LeftDown(new Point(50, 40), rois, desired);
            manager.Move(new Point(70, 60), rois, desired);
            manager.LeftUp(new Point(70, 60), rois, desired);

            BoxROI box = Assert.IsType<BoxROI>(moved);
            Assert.Equal(new[] { new Point(10, 10), new Point(70, 10), new Point(70, 60), new Point(10, 60) }, box.Points);
            Assert.Equal(2, movedIndex);
        }

        /// <summary>
        /// Hidden types' handles cannot be picked.
        /// </summary>
        [Fact]
        public void HiddenRegionsAreNotPicked()
        {
            List<ROI> rois = new List<ROI> { new BoxROI(new Point(10, 10), new Point(50, 40), "Head") };
            DesiredRegion[] desired = { new DesiredRegion { Name = "Head", Type = GeometryType.Box, Hidden = true } };
            ModifyGeometryManager manager = new ModifyGeometryManager();

            manager.Move(new Point(49, 41), rois, desired);

            Assert.Equal((-1, -1), (manager.ROIIndex, manager.ControlPointIndex));
        }

        /// <summary>
        /// A polygon keeps at least three vertices; a quad's hovered vertex can be removed. Removing
        /// a vertex or a region clears the selection, so the next press edits nothing.
        /// </summary>
        [Fact]
        public void PolygonVertexRemovalKeepsThreeVertices()
        {
            DesiredRegion[] desired = new DesiredRegion[0];
            ModifyGeometryManager manager = new ModifyGeometryManager();
            List<ROI> triangle = new List<ROI> { new PolygonROI(new[] { new Point(0, 0), new Point(60, 0), new Point(0, 60) }, "Tail") };
            manager.Move(new Point(59, 1), triangle, desired);
            Assert.False(manager.CanDeletePoint(triangle));

            List<ROI> quad = new List<ROI> { new PolygonROI(new[] { new Point(0, 0), new Point(60, 0), new Point(60, 60), new Point(0, 60) }, "Tail") };
            manager.Move(new Point(59, 1), quad, desired);
            Assert.True(manager.CanDeletePoint(quad));

            manager.RemoveControlPoint(quad);
            Assert.Equal(new[] { new Point(0, 0), new Point(60, 60), new Point(0, 60) }, quad[0].Points);
            Assert.Equal((-1, -1), (manager.ROIIndex, manager.ControlPointIndex));

            manager.Move(new Point(59, 59), quad, desired);
            quad.RemoveAt(manager.ROIIndex);
            manager.SignalRemoveROI();
            Assert.Equal((-1, -1), (manager.ROIIndex, manager.ControlPointIndex));
        }
    }
}
