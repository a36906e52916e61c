using System.Collections.ObjectModel;
using System.Windows;
using Annotation.Geometry;
using Annotation.Labelling;
using Xunit;

namespace Annotation.Tests
{
    /// <summary>
    /// Working out an image's status from its header, regions and labels against the contract.
    /// </summary>
    public class StatusTests
    {
        /// <summary>
        /// A box region type wanted exactly once.
        /// </summary>
        private static DesiredRegion Head()
        {
            return new DesiredRegion { Name = "Head", Type = GeometryType.Box, Minimum = 1, Maximum = 1 };
        }

        /// <summary>
        /// A polygon region type wanted at least twice, with no upper bound.
        /// </summary>
        private static DesiredRegion Tail()
        {
            return new DesiredRegion { Name = "Tail", Type = GeometryType.Polygon, Minimum = 2, Maximum = null };
        }

        /// <summary>
        /// A label with two values.
        /// </summary>
        private static DesiredLabel Quality()
        {
            return new DesiredLabel { Name = "Quality", ValueList = new ObservableCollection<string> { "Good", "Bad" } };
        }

        /// <summary>
        /// A box region named Head.
        /// </summary>
        private static ROI HeadBox()
        {
            return new BoxROI(new Point(0, 0), new Point(10, 10), "Head");
        }

        /// <summary>
        /// A triangle region named Tail.
        /// </summary>
        private static ROI TailPolygon()
        {
            return new PolygonROI(new[] { new Point(0, 0), new Point(10, 0), new Point(0, 10) }, "Tail");
        }

        /// <summary>
        /// Every bound met and every label set is Complete; on screen, a type at its Maximum can no
        /// longer be chosen and the label shows its value.
        /// </summary>
        [Fact]
        public void EveryBoundMetAndLabelSetIsComplete()
        {
            DesiredRegion head = Head();
            DesiredRegion tail = Tail();
            DesiredLabel quality = Quality();

            AnnotationStatus status = MainWindow.VerifyAnnotationStatus(new AnnotatedFile.Metadata(),
                new[] { HeadBox(), TailPolygon(), TailPolygon() }, new[] { head, tail },
                new[] { new Label("Quality", "Bad") }, new[] { quality }, true);

            Assert.Equal(AnnotationStatus.Complete, status);
            Assert.False(head.IsEnabled);
            Assert.True(tail.IsEnabled);
            Assert.Equal(1, quality.ValueIndex);
        }

        /// <summary>
        /// Ignore wins over Complete, and either wins over the regions.
        /// </summary>
        [Fact]
        public void HeaderFlagsDecideFirst()
        {
            AnnotatedFile.Metadata both = new AnnotatedFile.Metadata { Complete = true, Ignore = true };
            AnnotatedFile.Metadata complete = new AnnotatedFile.Metadata { Complete = true };

            Assert.Equal(AnnotationStatus.UserIgnore, MainWindow.VerifyAnnotationStatus(both,
                new ROI[0], new[] { Head() }, new Label[0], new[] { Quality() }, false));
            Assert.Equal(AnnotationStatus.UserComplete, MainWindow.VerifyAnnotationStatus(complete,
                new ROI[0], new[] { Head() }, new Label[0], new[] { Quality() }, false));
        }

        /// <summary>
        /// A type under its Minimum, or a label not set, is Incomplete; nothing at all is
        /// NotAnnotated.
        /// </summary>
        [Fact]
        public void UnmetContractIsIncompleteAndNothingIsNotAnnotated()
        {
            AnnotatedFile.Metadata metadata = new AnnotatedFile.Metadata();
            Label set = new Label("Quality", "Good");

            Assert.Equal(AnnotationStatus.Incomplete, MainWindow.VerifyAnnotationStatus(metadata,
                new[] { HeadBox(), TailPolygon() }, new[] { Head(), Tail() }, new[] { set }, new[] { Quality() }, false));
            Assert.Equal(AnnotationStatus.Incomplete, MainWindow.VerifyAnnotationStatus(metadata,
                new[] { HeadBox(), TailPolygon(), TailPolygon() }, new[] { Head(), Tail() }, new Label[0], new[] { Quality() }, false));
            Assert.Equal(AnnotationStatus.NotAnnotated, MainWindow.VerifyAnnotationStatus(metadata,
                new ROI[0], new[] { Head(), Tail() }, new Label[0], new[] { Quality() }, false));
        }
    }
}
