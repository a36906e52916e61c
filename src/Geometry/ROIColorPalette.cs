using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Annotation.Geometry
{
	/// <summary>
	/// A graphical style palette for displaying annotations, with sub-styles
	/// for control points, centre points, loaded but unmodified annotations and current regions.
	/// </summary>
	class ROIColorPalette
	{
		/// <summary>
		/// The thickness of ROI borders when 100% zoomed, default 2.
		/// </summary>
		public static double ROILineThickness { get; set; } = 2;

		/// <summary>
		/// The thickness of ROI control point borders (not the points themselves) when 100% zoomed, default 1.5.
		/// </summary>
		public static double ControlPointLineThickness { get; set; } = 1.5;

		/// <summary>
		/// The thickness of ROI centreline borders when 100% zoomed, default 1.5.
		/// </summary>
		public static double CentrePointLineThickness { get; set; } = 1.5;

		/// <summary>
		/// The original colour that was passed into the constructor: everything else will be generated from this.
		/// </summary>
		public Color BaseColor { get; set; }

		/// <summary>
		/// A translucent fill for ROI insides.
		/// </summary>
		public SolidColorBrush Fill { get; set; }

		/// <summary>
		/// Identical to the fill.
		/// </summary>
		public SolidColorBrush HighlightedFill { get; set; }

		/// <summary>
		/// A slightly translucent fill for control points.
		/// </summary>
		public SolidColorBrush ControlPointFill { get; set; }

		/// <summary>
		/// An opaque white fill for highlighted control points.
		/// </summary>
		public SolidColorBrush HighlightedControlPointFill { get; set; }

		/// <summary>
		/// A lighter, opaque fill for centre points.
		/// </summary>
		public SolidColorBrush CentrePointFill { get; set; }

		/// <summary>
		/// An opaque white fill for highlighted centre points.
		/// </summary>
		public SolidColorBrush HighlightedCentrePointFill { get; set; }

		/// <summary>
		/// A pen for outlining ROIs.
		/// </summary>
		public Pen Stroke { get; set; }

		/// <summary>
		/// A pen for outlining control points.
		/// </summary>
		public Pen ControlPointStroke { get; set; }

		/// <summary>
		/// A pen for outlining control points.
		/// </summary>
		public Pen HighlightedControlPointStroke { get; set; }

		/// <summary>
		/// A pen for outlining centre points.
		/// </summary>
		public Pen CentreStroke { get; set; }

		/// <summary>
		/// A pen for outlining centre points.
		/// </summary>
		public Pen HighlightedCentreStroke { get; set; }

		/// <summary>
		/// Initialize a new palette based on the base colour of the regions.
		/// </summary>
		/// <param name="baseColor">The base colour.</param>
		/// <param name="scale">The scale of the display.</param>
		public ROIColorPalette(Color baseColor, double scale)
		{
			BaseColor = baseColor;

			Generate(scale);
		}

		/// <summary>
		/// Resizes the pen resources to properly size them.
		/// </summary>
		/// <param name="scale">The scale of the image on-screen.</param>
		public void SetScale(double scale)
		{
			Generate(scale);
		}

		/// <summary>
		/// Replaces every brush and pen with new objects instead of editing them, because they are
		/// frozen once created. Pen widths are multiplied by scale, which callers pass as 1 / zoom.
		/// At zoom 4, ROI lines are 2 * 0.25 = 0.5 image units, which is still 2 screen pixels.
		/// </summary>
		private void Generate(double scale)
		{
			List<Freezable> freezables = new List<Freezable>();

			Color c = BaseColor;
			byte r = c.R, g = c.G, b = c.B;
			// Alpha 0x64 is 100 of 255, about 39% opacity. The control point fill below uses 0xB4,
			// about 71%.
			freezables.Add(Fill = new SolidColorBrush(Color.FromArgb(0x64, r, g, b)));
			// This is the same brush object as Fill, not a copy.
			HighlightedFill = Fill;
			freezables.Add(ControlPointFill = new SolidColorBrush(Color.FromArgb(0xB4, r, g, b)));
			freezables.Add(HighlightedControlPointFill = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)));
			freezables.Add(HighlightedCentrePointFill = new SolidColorBrush(Colors.White));
			// Each channel is lightened by 50 and capped at 255. A red of 230 gives 255 instead of
			// wrapping to 24 in the byte cast.
			freezables.Add(
				CentrePointFill = new SolidColorBrush(
					Color.FromArgb(0xFF, (byte)Math.Min(0xFF, r + 50), (byte)Math.Min(0xFF, g + 50), (byte)Math.Min(0xFF, b + 50))
				)
			);
			// The outline darkens each channel by 100, floored at 0. A channel of 60 gives 0
			// instead of wrapping to 216 in the byte cast.
			SolidColorBrush
				StrokeBrush = new SolidColorBrush(
					Color.FromArgb(255, (byte)Math.Max(0, r - 100), (byte)Math.Max(0, g - 100), (byte)Math.Max(0, b - 100))
				),
				ControlPointStrokeBrush = new SolidColorBrush(Color.FromArgb(255, 40, 40, 40)),
				HighlightedControlPointStrokeBrush = new SolidColorBrush(Color.FromArgb(255, 40, 40, 40)),
				CentreStrokeBrush = new SolidColorBrush(Color.FromArgb(255, 40, 40, 40)),
				HighlightedCentreStrokeBrush = new SolidColorBrush(Color.FromArgb(255, 40, 40, 40));
			freezables.Add(Stroke = new Pen(StrokeBrush, ROILineThickness * scale));
			freezables.Add(ControlPointStroke = new Pen(ControlPointStrokeBrush, ControlPointLineThickness * scale));
			freezables.Add(HighlightedControlPointStroke = new Pen(HighlightedControlPointStrokeBrush, ControlPointLineThickness * scale));
			freezables.Add(CentreStroke = new Pen(CentreStrokeBrush, CentrePointLineThickness * scale));
			freezables.Add(HighlightedCentreStroke = new Pen(HighlightedCentreStrokeBrush, CentrePointLineThickness * scale));
			// Frozen objects are immutable and cheaper to render. The stroke brushes are not in
			// the list, but freezing each pen also freezes its brush.
			foreach (Freezable f in freezables)
				if (f.CanFreeze) f.Freeze();
		}
	}
}
