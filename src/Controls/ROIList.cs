using Annotation.Geometry;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Annotation.Controls
{
	/// <summary>
	/// A list of ROIs for containing them.
	/// </summary>
	class ROIList : ObservableCollection<ROI>
	{
		/// <summary>
		/// Initialize a new empty ROI list.
		/// </summary>
		public ROIList() : base() { }

		/// <summary>
		/// Initialize a new ROI list that's populated from an existing source.
		/// </summary>
		/// <param name="rois">The collection to populate it with.</param>
		public ROIList(IEnumerable<ROI> rois) : base(rois) { }
	}
}
