using Annotation.Labelling;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Annotation.Controls
{
	/// <summary>
	/// A list of labels for containing them.
	/// </summary>
	class LabelList : ObservableCollection<Label>
	{
		/// <summary>
		/// Initialize a new empty label list.
		/// </summary>
		public LabelList() : base() { }

		/// <summary>
		/// Initialize a new label list that's populated from an existing source.
		/// </summary>
		/// <param name="labels">The collection to populate it with.</param>
		public LabelList(IEnumerable<Label> labels) : base(labels) { }
	}
}
