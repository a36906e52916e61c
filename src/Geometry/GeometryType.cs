using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Annotation.Geometry
{
	/// <summary>
	/// A description of geometry types for ROIs so they can be handled correctly.
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	enum GeometryType
	{
		/// <summary>
		/// A single point (invisible, no geometry attached programmable).
		/// </summary>
		Point,
		/// <summary>
		/// A straight line between (unknown) two points.
		/// </summary>
		Line,
		/// <summary>
		/// An open series of arbitrary points.
		/// </summary>
		PolyLine,
		/// <summary>
		/// A closed box (rectangle) with four points.
		/// </summary>
		Box,
		/// <summary>
		/// A closed series of arbitrary points.
		/// </summary>
		Polygon
	}
}
