/*
 * Tests the download scheduling pieces. It covers MinSizeSegmentCalculator's split of a file into
 * byte ranges, SequentialMirrorSelector's rotation over a downloader's mirrors with renewal, and
 * the XmlSerializer round trip of the DownloadTaskState arrays that TaskManager uses.
 * TestDownloader replaces a real downloader, so each renewal can be counted and its mirror list
 * swapped partway through a test.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using VD.Core;
using VD.Core.Tasks;
using VD.Core.Video;
using Xunit;

namespace VDCore.Tests
{
    public class TaskQueueTests
    {
        /// <summary>
        /// Minimal IDownloader whose renewal counts calls and replaces Mirrors with Renewed only
        /// when Renewed is set; otherwise the mirrors stay as they were.
        /// </summary>
        private class TestDownloader : IDownloader
        {
            public int RenewCount;
            public List<ResourceLocation> Renewed;

            public TestDownloader()
            {
                Mirrors = new List<ResourceLocation>();
                // The fallback location that the selector returns once the mirror list is empty.
                ResourceLocation = new ResourceLocation("http://127.0.0.1/video.flv");
            }

            public void VideoResourceInfoRenew()
            {
                RenewCount++;
                if (Renewed != null)
                    Mirrors = Renewed;
            }

            public List<ResourceLocation> Mirrors { get; set; }

            public ResourceLocation ResourceLocation { get; set; }
        }

        // The minimum segment size is the default 204800 bytes.
        [Theory]
        [InlineData(1000000, 4, 0, 4)]
        // 204800-byte segments; the 90400-byte tail is folded into the second segment.
        [InlineData(500000, 4, 0, 2)]
        // A resume splits only the bytes from the initial position on.
        [InlineData(1000000, 2, 300000, 2)]
        public void SegmentsCoverTheRestOfTheFileWithNoGapOrOverlap(long fileSize, int count, long initialPosition, int expectedCount)
        {
            // Only FileSize is filled in; initialPosition is the first byte still to download.
            CalculatedSegment[] segments = new MinSizeSegmentCalculator().GetSegments(count, initialPosition, new RemoteFileInfo { FileSize = fileSize });

            Assert.Equal(expectedCount, segments.Length);
            // In the resume case, 1000000 − 300000 = 700000 bytes are split, starting at byte
            // 300000.
            Assert.Equal(initialPosition, segments[0].StartPosition);
            // End positions are inclusive, so each segment must start one byte after the previous
            // end, and the last must end at fileSize − 1, for example 999999 for 1000000 bytes.
            for (int i = 1; i < segments.Length; i++)
                Assert.Equal(segments[i - 1].EndPosition + 1, segments[i].StartPosition);
            Assert.Equal(fileSize - 1, segments[segments.Length - 1].EndPosition);
        }

        [Fact]
        public void MirrorSelectorRenewsAndRotatesOverTheCurrentMirrors()
        {
            ResourceLocation a = new ResourceLocation("http://127.0.0.1/a.flv");
            ResourceLocation b = new ResourceLocation("http://127.0.0.1/b.flv");
            ResourceLocation c = new ResourceLocation("http://127.0.0.1/c.flv");
            TestDownloader downloader = new TestDownloader();
            downloader.Mirrors.AddRange(new[] { a, b });
            SequentialMirrorSelector selector = new SequentialMirrorSelector();
            selector.Init(downloader);

            // With Renewed null, renewal leaves a and b in place, so the picks go a, b and then
            // wrap back to a.
            Assert.Same(a, selector.GetNextResourceLocation());
            Assert.Same(b, selector.GetNextResourceLocation());
            Assert.Same(a, selector.GetNextResourceLocation());
            downloader.Renewed = new List<ResourceLocation> { c };
            // Once renewal swaps in a list holding only c, the selector picks from the new list.
            Assert.Same(c, selector.GetNextResourceLocation());
            downloader.Renewed = new List<ResourceLocation>();
            // An empty mirror list makes the selector fall back to the downloader's own
            // ResourceLocation.
            Assert.Same(downloader.ResourceLocation, selector.GetNextResourceLocation());
            // Five renewals in all, counted across Init and the five picks.
            Assert.Equal(5, downloader.RenewCount);
        }

        [Fact]
        public void TaskListKeepsAnRtmpMirrorAndTheProfile()
        {
            RtmpResourceLocation rtmp = new RtmpResourceLocation("rtmp://127.0.0.1/vod/clip", "http://127.0.0.1/player.swf");
            rtmp.PageLocation = new ResourceLocation("http://127.0.0.1/watch?v=1");
            InitialResourceInfo info = new InitialResourceInfo { Title = "clip", MappedUrl = rtmp };
            // The same RtmpResourceLocation is both MappedUrl and the only mirror, with a page
            // location attached.
            info.Mirrors.Add(rtmp);
            DownloadTaskState[] states =
            {
                new DownloadTaskState
                {
                    VideoResourceInfo = info,
                    SpecifiedTargetFile = "/videos/clip.mp4",
                    Status = Task.TaskStatus.PendingDownload,
                    DownloadedBytes = 1024,
                    OutputProfile = new VideoConversionProfile { Name = "iPhone", FileFormat = "mp4", TargetDevice = VideoConversionProfile.TargetDevices.iPhone, PreferedStreamType = VideoStreamTypes.MP4 },
                }
            };
            // TaskManager.Save and Load use this serializer.
            XmlSerializer serializer = new XmlSerializer(typeof(DownloadTaskState[]));
            StringWriter xml = new StringWriter();
            serializer.Serialize(xml, states);

            DownloadTaskState state = ((DownloadTaskState[])serializer.Deserialize(new StringReader(xml.ToString())))[0];

            // The status enum is written as its name, not its number.
            Assert.Contains("<Status>PendingDownload</Status>", xml.ToString());
            // The mirror must come back as RtmpResourceLocation, not just its base type, with its
            // player and page locations kept.
            RtmpResourceLocation mirror = Assert.IsType<RtmpResourceLocation>(state.VideoResourceInfo.Mirrors[0]);
            Assert.Equal("rtmp://127.0.0.1/vod/clip", mirror.URL);
            Assert.Equal("http://127.0.0.1/player.swf", mirror.PlayerLocation.URL);
            Assert.Equal("http://127.0.0.1/watch?v=1", mirror.PageLocation.URL);
            Assert.Equal(Task.TaskStatus.PendingDownload, state.Status);
            Assert.Equal(1024, state.DownloadedBytes);
            Assert.Equal(VideoConversionProfile.TargetDevices.iPhone, state.OutputProfile.TargetDevice);
            Assert.Equal(VideoStreamTypes.MP4, state.OutputProfile.PreferedStreamType);
            Assert.Equal("mp4", state.OutputProfile.FileFormat);
        }
    }
}
