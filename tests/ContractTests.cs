using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Annotation.Geometry;
using Annotation.Labelling;
using Newtonsoft.Json;
using Xunit;

namespace Annotation.Tests
{
    /// <summary>
    /// Reading a task folder's contract.json, as the main window and the status worker do.
    /// </summary>
    public class ContractTests
    {
        /// <summary>
        /// Reads a contract the way MainWindow does.
        /// </summary>
        private static List<object> Read(string json)
        {
            return JsonConvert.DeserializeObject<List<object>>(json, new ContractJsonConverter());
        }

        /// <summary>
        /// Regions come back with their bounds, "*" as no bound, and the label with its values.
        /// </summary>
        [Fact]
        public void ContractGivesRegionsAndLabels()
        {
            List<object> contract = Read(@"[
                {""Name"":""Head"",""Type"":""Box"",""Color"":""Red"",""Minimum"":1,""Maximum"":2},
                {""Name"":""Tail"",""Type"":""Polygon"",""Color"":""#0000FF"",""Minimum"":0,""Maximum"":""*""},
                {""Name"":""Quality"",""Type"":""Label"",""Color"":""Green"",""Shortcut"":""Q"",""Values"":[""Good"",""Bad""],""Default"":""Good""}]");

            List<DesiredRegion> regions = contract.OfType<DesiredRegion>().ToList();
            Assert.Equal(2, regions.Count);
            Assert.Equal(("Head", GeometryType.Box, (int?)1, (int?)2, Colors.Red),
                (regions[0].Name, regions[0].Type, regions[0].Minimum, regions[0].Maximum, regions[0].Color));
            Assert.Equal(("Tail", GeometryType.Polygon, (int?)0, (int?)null, Colors.Blue),
                (regions[1].Name, regions[1].Type, regions[1].Minimum, regions[1].Maximum, regions[1].Color));

            DesiredLabel label = Assert.Single(contract.OfType<DesiredLabel>());
            Assert.Equal("Quality", label.Name);
            Assert.Equal(Key.Q, label.Shortcut);
            Assert.Equal(new[] { "Good", "Bad" }, label.ValueList);
            Assert.Equal("Good", label.Default);
        }

        /// <summary>
        /// A null bound is no bound too, a bound left out is 1, and a bound that is neither a
        /// count, null nor "*" is refused.
        /// </summary>
        [Fact]
        public void BoundsAreCountsNullOrStar()
        {
            DesiredRegion region = Assert.IsType<DesiredRegion>(Assert.Single(Read(
                @"[{""Name"":""Head"",""Type"":""Box"",""Color"":""Red"",""Minimum"":null}]")));
            Assert.Null(region.Minimum);
            Assert.Equal(1, region.Maximum);

            Assert.Throws<InvalidDataException>(() => Read(
                @"[{""Name"":""Head"",""Type"":""Box"",""Color"":""Red"",""Minimum"":1,""Maximum"":""many""}]"));
        }

        /// <summary>
        /// A label's Default must be one of its Values.
        /// </summary>
        [Fact]
        public void LabelDefaultOutsideItsValuesIsRefused()
        {
            Assert.Throws<InvalidDataException>(() => Read(
                @"[{""Name"":""Quality"",""Type"":""Label"",""Color"":""Green"",""Shortcut"":""Q"",""Values"":[""Good"",""Bad""],""Default"":""Fair""}]"));
        }
    }
}
