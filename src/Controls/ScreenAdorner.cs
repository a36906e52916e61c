using Annotation.Geometry;
using Annotation.Labelling;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Annotation.Controls
{
	/// <summary>
	/// Draws all regions over the adorned image. Marker sizes and line widths are scaled by 1 /
	/// zoom so they keep the same size in screen pixels.
	/// </summary>
	class ScreenAdorner : Adorner
	{
		/// <summary>
		/// An ROI colour cache so they don't have to be regenerated every time: this is
		/// an important cache whenever more than one ROI is on-screen!
		/// </summary>
		Dictionary<Color, ROIColorPalette> colors;

		/// <summary>
		/// Convenience method to bind to the desired ROI properties.
		/// </summary>
		private ObservableCollection<DesiredRegion> DesiredRegions
		{
			get => (ObservableCollection<DesiredRegion>)GetValue(DesiredRegionsProperty);
			set => SetValue(DesiredRegionsProperty, value);
		}

		/// <summary>
		/// Convenience method to bind to the ROI list, to save a lot of headaches.
		/// </summary>
		public ROIList RegionList
		{
			get => (ROIList)GetValue(RegionListProperty);
			set => SetValue(RegionListProperty, value);
		}

		/// <summary>
		/// Convenience method to bind to the current zoom, so managing
		/// things like control point sizes becomes far easier.
		/// </summary>
		public double CurrentZoom
		{
			get => (double)GetValue(CurrentZoomProperty);
			set => SetValue(CurrentZoomProperty, value);
		}

		/// <summary>
		/// Convenience method to bind to the current colour.
		/// </summary>
		public Color CurrentColor
		{
			get => (Color)GetValue(CurrentColorProperty);
			set => SetValue(CurrentColorProperty, value);
		}

		/// <summary>
		/// Used for fetching ROI styles.
		/// </summary>
		/// <param name="baseColor">A base colour to generate the style.</param>
		private ROIColorPalette GetPalette(Color baseColor)
		{
			// A palette is built once per colour at the current zoom. Later zoom changes rescale
			// every cached palette in OnPropertyChanged.
			if (!colors.ContainsKey(baseColor))
				colors.Add(baseColor, new ROIColorPalette(baseColor, 1 / CurrentZoom));

			return colors[baseColor];
		}

		/// <summary>
		/// Sync with a list of regions.  If not, the goalposts are too wide
		/// to get sync'd up.
		/// </summary>
		/// <param name="adornedElement">The element adorned.</param>
		/// <param name="viewer">The display viewer.</param>
		/// <param name="mainWindow">The window holding the regions.</param>
		public ScreenAdorner(UIElement adornedElement, ZoomScrollViewer viewer, MainWindow mainWindow) : base(adornedElement)
		{
			// The palette cache comes first, since a zoom other than 1 makes the zoom binding below
			// rescale it at once.
			colors = new Dictionary<Color, ROIColorPalette>();
			// The bindings must be in place before RegionList is read below. The window's list
			// must be non-null at that point or the subscription throws. Only the list present now
			// raises CollectionChanged redraws.
			Binding b1 = new Binding("CurrentZoom") { Source = viewer };
			SetBinding(CurrentZoomProperty, b1);
			Binding b2 = new Binding("RegionList") { Source = mainWindow };
			SetBinding(RegionListProperty, b2);
			Binding b3 = new Binding("DesiredRegions") { Source = mainWindow };
			SetBinding(DesiredRegionsProperty, b3);
			RegionList.CollectionChanged += CollectionChanged;

			// Lets mouse input pass through to the element underneath.
			IsHitTestVisible = false;
			// -1 means nothing is selected, so no point is highlighted.
			ROIIndex = -1;
			ControlPointIndex = -1;
		}

		private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			InvalidateVisual();
		}

		/// <summary>
		/// Whether a point is being dragged or not.
		/// </summary>
		bool IsDragging { get; set; }

		/// <summary>
		/// The points of the lines for an incomplete geometry.
		/// </summary>
		Point[] DragLines { get; set; }

		/// <summary>
		/// The location of current drag point.
		/// </summary>
		Point DragControlPoint { get; set; }

		/// <summary>
		/// Tracks the points whilst drawing.
		/// </summary>
		public void InteractionDataChanged(IEnumerable<Point> lines, Point controlPoint)
		{
			// Copied to an array so rendering sees a fixed snapshot. The points are stored even
			// when no redraw is triggered, so a later redraw uses the latest ones.
			DragLines = lines.ToArray();
			DragControlPoint = controlPoint;

			if (IsDragging || UnderModification)
				InvalidateVisual();
		}

		/// <summary>
		/// Whether the ROI being updated has been temporarily removed.
		/// </summary>
		bool UnderModification { get; set; }
		/// <summary>
		/// Tracks whether a control point has been extracted (and therefore removed).
		/// </summary>
		public void ModificationStarted(int roiIndex)
		{
			UnderModification = true;
			InvalidateVisual();
		}

		/// <summary>
		/// Tracks when an ROI has been repositioned, and used for positioning helpers.
		/// </summary>
		/// <param name="roiIndex">The ROI that was modified.</param>
		/// <param name="controlPointIndex">The control point that was modified.</param>
		/// <param name="newRegion">The modified region.</param>
		public void ModificationCompleted(int roiIndex, int controlPointIndex, ROI newRegion)
		{
			// Keeps the moved point highlighted. ROIIndex is left unchanged.
			ControlPointIndex = controlPointIndex;
			UnderModification = false;
			InvalidateVisual();
		}

		/// <summary>
		/// Clears the drag info and drag state.
		/// </summary>
		public void InteractionChanged(bool drag)
		{
			// Ending a drag clears the preview. The point (-1, -1) means there is no drag point,
			// and OnRender tests for it. Starting a drag does not redraw until data arrives.
			if (!drag)
			{
				DragLines = null;
				DragControlPoint = new Point(-1, -1);
				InvalidateVisual();
			}

			IsDragging = drag;
		}

		/// <summary>
		/// The index of the ROI that's currently in focus (and therefore highlighted).
		/// </summary>
		public int ROIIndex { get; set; }
		/// <summary>
		/// The index of the control point that's currently in focus (and therefore highlighted).
		/// </summary>
		public int ControlPointIndex { get; set; }

		/// <summary>
		/// Track the ROI and point that's selected (so it can be highlighted).
		/// </summary>
		/// <param name="r">The ROI index.</param>
		/// <param name="c">The ROI's control point index.</param>
		public void SelectedIndexChanged(int r, int c)
		{
			// Redraws only on a real change. Setting the fields after InvalidateVisual works
			// because rendering is deferred.
			if (ROIIndex != r || ControlPointIndex != c)
				InvalidateVisual();

			ROIIndex = r;
			ControlPointIndex = c;
		}

		/// <summary>
		/// Tied to the <see cref="ScreenAdorner.CurrentZoomProperty"/> to change the size of
		/// Geometries to ensure they're the same size in pixels regardless of zoom.
		/// </summary>
		public static readonly DependencyProperty CurrentZoomProperty
			= DependencyProperty.Register("CurrentZoom", typeof(double), typeof(ScreenAdorner), new PropertyMetadata(1.0, OnPropertyChanged));

		/// <summary>
		/// Tied to the <see cref="ScreenAdorner.RegionListProperty"/> to track ROI drawings.
		/// </summary>
		public static readonly DependencyProperty RegionListProperty
			= DependencyProperty.Register("RegionList", typeof(ROIList), typeof(ScreenAdorner), new PropertyMetadata(null, OnPropertyChanged));

		/// <summary>
		/// Tied to the <see cref="ScreenAdorner.DesiredRegionsProperty"/> to track label ROIs.
		/// </summary>
		public static readonly DependencyProperty DesiredRegionsProperty
			= DependencyProperty.Register("DesiredRegions", typeof(ObservableCollection<DesiredRegion>), typeof(ScreenAdorner), new PropertyMetadata((PropertyChangedCallback)null));

		/// <summary>
		/// Tied to the <see cref="ScreenAdorner.CurrentColorProperty"/> to track the current ROI colour.
		/// </summary>
		public static readonly DependencyProperty CurrentColorProperty
			= DependencyProperty.Register("CurrentColor", typeof(Color), typeof(ScreenAdorner), new PropertyMetadata(Colors.White));

		/// <summary>
		/// Tracks dependency property changes that should re-render the ROIs.
		/// </summary>
		/// <param name="obj">The object that was changed.</param>
		/// <param name="args">The property arguments.</param>
		static void OnPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			ScreenAdorner sa = obj as ScreenAdorner;
			if (sa is not null)
			{
				sa.InvalidateVisual();

				// At zoom 2 the scale is 0.5, which halves pen widths in image units so they stay
				// the same on screen.
				if (args.Property == CurrentZoomProperty)
				{
					double zoom = (double)args.NewValue;
					double scale = 1 / zoom;
					foreach(ROIColorPalette palette in sa.colors.Values)
					{
						palette.SetScale(scale);
					}
				}
			}
		}

		/// <summary>
		/// Does the drawing.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
			// Converts screen pixels to image units. At zoom 3, the 6-pixel marker radius
			// becomes 2 image units.
			double unitScale = 1 / CurrentZoom;
			double markerRadius = 6;

			//Draw already created regions
			if (RegionList is not null)
			{
				//visibility and colour of each desired region, by name
				Dictionary<string, bool> v = new Dictionary<string, bool>();
				Dictionary<string, Color> c = new Dictionary<string, Color>();

				// Desired region names must be unique here, since Dictionary.Add throws on a
				// duplicate key.
				if (DesiredRegions is not null && DesiredRegions.Count > 0)
				{
					foreach (DesiredRegion d in DesiredRegions)
					{
						v.Add(d.Name, !d.Hidden);
						c.Add(d.Name, d.Color);
					}
				}

				for (int r = 0; r < RegionList.Count; r++)
				{
					ROI roi = RegionList[r];

					// Regions whose name matches no desired region are still drawn, in light grey
					// below.
					if (!v.ContainsKey(roi.Name) || v[roi.Name])
					{
						//When I'm dragging a region its still shown so I ruled it out
						if (!roi.UnderModification)
						{
							ROIColorPalette palette;
							if (c.ContainsKey(roi.Name))
								palette = GetPalette(c[roi.Name]);
							else
								palette = GetPalette(Colors.LightGray);

							// Fill and outline go first so control points are painted on top.
							drawingContext.DrawGeometry(palette.Fill, palette.Stroke, roi.BaseGeometry);

							for (int c1 = 0; c1 < roi.Points.Count; c1++)
							{
								Point point = roi.Points[c1];

								if (r == ROIIndex && c1 == ControlPointIndex)
								{
									drawingContext.DrawEllipse(palette.HighlightedControlPointFill, palette.HighlightedControlPointStroke, point, markerRadius * unitScale, markerRadius * unitScale);
									// A 1-pixel ring marks the exact point inside the larger
									// marker.
									drawingContext.DrawEllipse(null, palette.HighlightedControlPointStroke, point, 1 * unitScale, 1 * unitScale);
								}
								else
								{
									drawingContext.DrawEllipse(palette.ControlPointFill, palette.ControlPointStroke, point, markerRadius * unitScale, markerRadius * unitScale);
									drawingContext.DrawEllipse(null, palette.ControlPointStroke, point, 1 * unitScale, 1 * unitScale);
								}
							}

							// When there is no centre, no centre marker is drawn.
							Point? centre = roi.GetCentre();

							if (centre is not null)
							{
								// The centre counts as selected when ControlPointIndex is one past
								// the last control point, that is, equal to Points.Count.
								if (ROIIndex == r && ControlPointIndex == roi.Points.Count)
								{
									drawingContext.DrawEllipse(palette.HighlightedCentrePointFill, palette.HighlightedCentreStroke, (Point)centre, markerRadius * unitScale, markerRadius * unitScale);
									drawingContext.DrawEllipse(null, palette.HighlightedCentreStroke, (Point)centre, 1 * unitScale, 1 * unitScale);
								}
								else
								{
									drawingContext.DrawEllipse(palette.CentrePointFill, palette.CentreStroke, (Point)centre, markerRadius * unitScale, markerRadius * unitScale);
									drawingContext.DrawEllipse(null, palette.CentreStroke, (Point)centre, 1 * unitScale, 1 * unitScale);
								}
							}
						}
					}
				}
			}
			//Draw all in-progress region (and regions under modification)
			if(IsDragging || UnderModification)
			{
				ROIColorPalette palette = null;
				// A new shape, or a modification with nothing selected, uses the current colour.
				if (IsDragging || ROIIndex == -1)
				{
					palette = GetPalette(CurrentColor);
				}
				else
				{
					ROI roi = RegionList[ROIIndex];
					DesiredRegion desired = DesiredRegions?.FirstOrDefault(d => d.Name == roi.Name);

					palette = GetPalette(desired is not null ? desired.Color : Colors.LightGray);
				}
				
				// At least two points are needed for a segment. A null DragLines makes this test
				// false.
				if (DragLines?.Length > 1)
				{
					for (int c1 = 1; c1 < DragLines.Length; c1++)
						drawingContext.DrawLine(palette.Stroke, DragLines[c1 - 1], DragLines[c1]);
				}

				// Skips the (-1, -1) value left by InteractionChanged(false).
				if (DragControlPoint != new Point(-1, -1))
					drawingContext.DrawEllipse(palette.ControlPointFill, palette.ControlPointStroke, DragControlPoint, markerRadius * unitScale, markerRadius * unitScale);
			}

		}
	}
}
