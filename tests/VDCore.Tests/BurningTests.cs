/*
 * Builds a small DVD folder (a VIDEO_TS folder holding a short text IFO and a 300000-byte VOB) and
 * burns it to an ISO image through the shared BurningManager.Instance. It then opens the image
 * with DiscUtils' CDReader and checks the volume label, the file list, one file's text and the
 * other's length. Progress events are collected along the way so the last one can be checked
 * against 100.
 */
using System.Collections.Generic;
using System.IO;
using DiscUtils.Iso9660;
using VD.Core.DVDBurning;
using Xunit;

namespace VDCore.Tests
{
    public class BurningTests
    {
        [Fact]
        public void ImageOfTheDVDFolderHoldsItsFilesUnderTheDiscTitle()
        {
            string folder = TestData.NewFolder();
            string videoTs = Directory.CreateDirectory(Path.Combine(folder, "output", "VIDEO_TS")).FullName;
            File.WriteAllText(Path.Combine(videoTs, "VIDEO_TS.IFO"), "menu");
            File.WriteAllBytes(Path.Combine(videoTs, "VTS_01_1.VOB"), new byte[300000]);
            string imageFile = Path.Combine(folder, "disc.iso");
            List<int> progress = new List<int>();
            // The handler records every progress value the burn reports; the test only checks that
            // the last one is 100.
            BurningManager.Instance.BurningProgressChanged += (sender, e) => progress.Add(e.Progress);

            BurningManager.Instance.BurnDVDImage(new BurningParameters
            {
                ImageFile = imageFile,
                DiscTitle = "Holiday 2011",
                SourceFolder = Path.Combine(folder, "output")
            });

            using (FileStream image = File.OpenRead(imageFile))
            {
                CDReader reader = new CDReader(image, true);
                Assert.Equal("Holiday 2011", reader.VolumeLabel);
                // The files sit under \VIDEO_TS at the image root, so the contents of "output"
                // become the disc root rather than the folder itself. The ";1" is the ISO 9660
                // version suffix on the names as the reader returns them.
                Assert.Equal(new[] { @"\VIDEO_TS\VIDEO_TS.IFO;1", @"\VIDEO_TS\VTS_01_1.VOB;1" }, reader.GetFiles(@"\", "*.*", SearchOption.AllDirectories));
                using (StreamReader menu = new StreamReader(reader.OpenFile(@"VIDEO_TS\VIDEO_TS.IFO", FileMode.Open)))
                    Assert.Equal("menu", menu.ReadToEnd());
                Assert.Equal(300000, reader.GetFileLength(@"VIDEO_TS\VTS_01_1.VOB"));
            }
            Assert.Equal(100, progress[progress.Count - 1]);
        }
    }
}
