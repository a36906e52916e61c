using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Annotation.Geometry;
using Annotation.Labelling;
using Xunit;

namespace Annotation.Tests
{
    /// <summary>
    /// Saving an image's regions and labels to its .json file and loading them back.
    /// </summary>
    public class AnnotationFileTests
    {
        /// <summary>
        /// Saves the given regions and labels to a new file, runs the check on its path, and
        /// deletes it.
        /// </summary>
        private static void WithSavedFile(AnnotatedFile.Metadata metadata, ROI[] regions, Label[] labels, Action<string> check)
        {
            string path = Path.GetTempFileName();
            try
            {
                MainWindow.SerializeRegionList(metadata, regions, labels, path);
                check(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// A box, a polygon, a label and the header come back as they were saved.
        /// </summary>
        [Fact]
        public void SavedFileLoadsBack()
        {
            AnnotatedFile.Metadata metadata = new AnnotatedFile.Metadata
            {
                Created = new DateTime(2026, 12, 1, 9, 30, 0),
                Modified = new DateTime(2026, 12, 13, 10, 45, 15),
                User = "tester",
                Complete = true
            };
            BoxROI box = new BoxROI(new Point(10, 40), new Point(30, 5.5), "Head");
            PolygonROI polygon = new PolygonROI(new[] { new Point(0, 0), new Point(40, 0), new Point(20, 30) }, "Tail");

            WithSavedFile(metadata, new ROI[] { box, polygon }, new[] { new Label("Quality", "Bad") }, path =>
            {
                var loaded = MainWindow.DeserializeRegionList(null, null, path);

                Assert.Equal(metadata, loaded.Item1);
                Assert.Equal(2, loaded.Item2.Count);
                BoxROI loadedBox = Assert.IsType<BoxROI>(loaded.Item2[0]);
                Assert.Equal("Head", loadedBox.Name);
                Assert.Equal(box.Points, loadedBox.Points);
                PolygonROI loadedPolygon = Assert.IsType<PolygonROI>(loaded.Item2[1]);
                Assert.Equal("Tail", loadedPolygon.Name);
                Assert.Equal(polygon.Points, loadedPolygon.Points);
                Label label = Assert.Single(loaded.Item3);
                Assert.Equal(("Quality", "Bad"), (label.Name, label.Value));
            });
        }

        /// <summary>
        /// Choosing a file tells listeners that Current changed, which starts its loading.
        /// </summary>
        [Fact]
        public void ChoosingAFileNotifiesCurrent()
        {
            ActiveFile active = new ActiveFile();
            List<string> changed = new List<string>();
            ((INotifyPropertyChanged)active).PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            active.Current = new AnnotatedFile { Path = "image1.png" };

            Assert.Equal(new[] { "Current" }, changed);
        }

        /// <summary>
        /// A label saved with an empty value is left without one, and loading refuses it.
        /// </summary>
        [Fact]
        public void LabelWithoutValueIsRefused()
        {
            WithSavedFile(new AnnotatedFile.Metadata(), new ROI[0], new[] { new Label("Quality", "") }, path =>
                Assert.Throws<InvalidDataException>(() => MainWindow.DeserializeRegionList(null, null, path)));
        }
    }
}
