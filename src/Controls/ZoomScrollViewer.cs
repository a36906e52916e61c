using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Annotation.Controls
{
	/// <summary>
	/// A scroll viewer whose content is zoomed with Ctrl and the mouse wheel. The zoom scales the
	/// content's layout, so the scroll area grows with it.
	/// </summary>
	class ZoomScrollViewer : ScrollViewer
	{
		/// <summary>
		/// The factor one wheel notch zooms in by, or out by when the wheel turns backward.
		/// </summary>
		const double ZoomStep = 1.2;

		/// <summary>
		/// The zoom of the content, 1 being its own size.
		/// </summary>
		public double CurrentZoom
		{
			get => (double)GetValue(CurrentZoomProperty);
			set => SetValue(CurrentZoomProperty, value);
		}

		/// <summary>
		/// Tied to the <see cref="ZoomScrollViewer.CurrentZoomProperty"/> to scale the content.
		/// </summary>
		public static readonly DependencyProperty CurrentZoomProperty
			= DependencyProperty.Register("CurrentZoom", typeof(double), typeof(ZoomScrollViewer), new PropertyMetadata(1.0, OnCurrentZoomChanged));

		/// <summary>
		/// Gives the content a layout scale of the new zoom.
		/// </summary>
		/// <param name="obj">The viewer that was changed.</param>
		/// <param name="args">The property arguments.</param>
		static void OnCurrentZoomChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			if (obj is ZoomScrollViewer viewer && viewer.Content is FrameworkElement content)
			{
				double zoom = (double)args.NewValue;
				content.LayoutTransform = new ScaleTransform(zoom, zoom);
			}
		}

		/// <summary>
		/// Zooms by one step a notch while Ctrl is held, and scrolls otherwise.
		/// </summary>
		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
			{
				CurrentZoom *= Math.Pow(ZoomStep, (double)e.Delta / Mouse.MouseWheelDeltaForOneLine);
				e.Handled = true;
				return;
			}
			base.OnMouseWheel(e);
		}
	}
}
