using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Annotation.Labelling
{
	/// <summary>
	/// A list of known label statuses.
	/// </summary>
	public enum AnnotationStatus
	{
		/// <summary>
		/// The image has not yet been run through the Janus quality model (or it can't be accessed).
		/// </summary>
		Unprocessed,
		/// <summary>
		/// The image has been rejected and can't be annotated by the Janus quality model.
		/// </summary>
		NotAnnotated,
		/// <summary>
		/// The image has been marked incomplete, but can still be annotated.
		/// </summary>
		Incomplete,
		/// <summary>
		/// The user has marked the image as complete (not yet checked by Janus).
		/// </summary>
		UserComplete,
		/// <summary>
		/// The user has signalled to ignore this file.
		/// </summary>
		UserIgnore,
		/// <summary>
		/// The original metadata has been updated with new labels that pass verification.
		/// </summary>
		Complete
	}

	/// <summary>
	/// The status of a label.
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	enum LabelStatus
	{
		/// <summary>
		/// The label has been successfully annotated.
		/// </summary>
		Annotated,
		/// <summary>
		/// The label has not been annotated.
		/// </summary>
		NotAnnotated
	}
}
