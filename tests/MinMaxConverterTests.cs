using System.Globalization;
using Xunit;

namespace Annotation.Tests
{
    /// <summary>
    /// The count range shown beside each region type.
    /// </summary>
    public class MinMaxConverterTests
    {
        /// <summary>
        /// Each pair of bounds gives its own form.
        /// </summary>
        [Fact]
        public void BoundsGiveTheirRange()
        {
            MinMaxConverter converter = new MinMaxConverter();
            string Range(int? min, int? max) => (string)converter.Convert(new object[] { min, max }, typeof(string), null, CultureInfo.InvariantCulture);

            Assert.Equal("[1]", Range(1, 1));
            Assert.Equal("[2:7]", Range(2, 7));
            Assert.Equal("[≥3]", Range(3, null));
            Assert.Equal("[≤5]", Range(null, 5));
            Assert.Equal("[*]", Range(null, null));
        }
    }
}
