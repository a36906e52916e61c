using System.Collections.Generic;
using System.Windows;

namespace Annotation.Geometry
{
	/// <summary>
	/// A delegate to use when a region is added to the list (from only this control).
	/// </summary>
	/// <param name="region">The new region that was added to the list.</param>
	delegate void ROIAddedEventHandler(ROI region);

	/// <summary>
	/// Track a change whilst dragging by tracking every point.
	/// </summary>
	delegate void InteractionDataChangedEventHandler(IEnumerable<Point> lines, Point controlPoint);

	/// <summary>
	/// Track when a drag interaction begins and ends (track ALL interactions).
	/// </summary>
	delegate void InteractionChangedEventHandler(bool drag);

	/// <summary>
	/// Track when a modification has started (e.g. a control has been removed).
	/// </summary>
	delegate void ModificationStartedEventHandler(int roiIndex);

	/// <summary>
	/// Track when a modification has completed.
	/// </summary>
	delegate void ModificationCompletedEventHandler(int roiIndex, int controlPointIndex, ROI newRoi);

	/// <summary>
	/// Track when a control point has been dragged.
	/// </summary>
	delegate void ControlPointChangedEventHandler(int roiIndex, int controlPointIndex);
}
