/*
 * Tests the site downloaders' URL resolution and the HTTP and FTP protocol providers without
 * touching the network. LoopbackServer answers each request through a handler that gets the
 * request target and headers. Proxy() serves the canned pages table, so downloader subclasses that
 * route their follow-up requests through it resolve offline. The other tests point Direct or
 * DirectFtp straight at a loopback server and check what arrived there: Range, cookies and custom
 * headers, cache use, and the FTP REST command. The last tests check which downloader a page URL
 * maps to and which provider a URL scheme gets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using VD.Core;
using VD.Core.Protocols;
using VD.Core.Video;
using VD.Core.Video.Impl;
using Xunit;

namespace VDCore.Tests
{
    /// <summary>
    /// The downloaders below send their requests through the test's loopback server as a proxy
    /// (SetProxy would read ApplicationSettings), with the integration options off (their lookup
    /// reads ApplicationSettings too, which can't load under Mono).
    /// </summary>
    public class DownloaderTests
    {
        /// <summary>
        /// Keys are full absolute URLs, because a request sent through a proxy carries the whole
        /// URL as its target. The YouTube answer builds fmt_url_map from nine "itag|url" pairs
        /// joined by commas and then escaped, each URL ending in its itag. The proxytest entry
        /// answers "1", which is what ProxyTestPassesOnlyWhenTheProxyAnswersOne needs from the good
        /// proxy.
        /// </summary>
        private static readonly Dictionary<string, string> pages = new Dictionary<string, string>
        {
            { "http://sports.espn.go.com/videohub/mpf/config/player/playlist.xml?id=5551&player=p1", "<playlist><asseturl high=\"clips/5551_high.mp4\" low=\"clips/5551_low.mp4\"></playlist>" },
            { "http://espn.go.com/videohub/mpf/config.prodXml?player=p1&adminOver=n1&xhr=1", "<config><mediaUrl>http://media.espn.example/motion</mediaUrl></config>" },
            { "http://www.youtube.com/get_video_info?video_id=Clip12345", "status=ok&fmt_url_map="
                + Uri.EscapeDataString(string.Join(",", new[] { 5, 18, 22, 13, 34, 35, 6, 17, 37 }.Select(itag => itag + "|http://v.example/" + itag)))
                + "&title=Clip+One&length=10" },
            { "http://proxytest.example/proxy", "1" },
            { "http://pub.tvigle.ru/xml/index.php?prt=tv7&id=4242&mode=s", "<video videoLink=\"http://cdn.dailymotion.example/Sunset_HQ.flv\" />" },
            { "http://static.dailymotion.example/artist.js", "var artist;" }
        };

        private static LoopbackServer Proxy()
        {
            // A target missing from the table makes the handler return null.
            return new LoopbackServer((target, headers) => pages.ContainsKey(target) ? pages[target] : null);
        }

        private static void ThroughProxy(WebRequest request, int port)
        {
            request.Proxy = new WebProxy("127.0.0.1", port);
        }

        /// <summary>
        /// Only exposes the protected ResolveVideoURL, so a test can hand it the page text
        /// directly.
        /// </summary>
        private class Revver : RevverVideoDownloader
        {
            public ResourceLocation Resolve(string url, string page, out string title)
            {
                return ResolveVideoURL(url, page, out title);
            }
        }

        private class Espn : ESPNDownloader
        {
            public int Port;
            protected override void SetProxy(WebRequest request) { ThroughProxy(request, Port); }
            /// <summary>
            /// Clears UseIntegrationOptions before the base class builds the request; setting it
            /// afterwards would be too late, because the base would already have done the settings
            /// lookup. Port must be set in the initializer before Resolve runs, since SetProxy
            /// reads it for every request.
            /// </summary>
            public override HttpWebRequest CreateRequest(ResourceLocation rl, long initialPosition, long endPosition)
            {
                rl.UseIntegrationOptions = false;
                return base.CreateRequest(rl, initialPosition, endPosition);
            }
            public ResourceLocation Resolve(string url, string page, out string title)
            {
                return ResolveVideoURL(url, page, out title);
            }
        }

        /// <summary>
        /// Same pattern as Espn; Resolve also passes out the mirror list.
        /// </summary>
        private class YouTube : YouTubeDownloader
        {
            public int Port;
            protected override void SetProxy(WebRequest request) { ThroughProxy(request, Port); }
            public override HttpWebRequest CreateRequest(ResourceLocation rl, long initialPosition, long endPosition)
            {
                rl.UseIntegrationOptions = false;
                return base.CreateRequest(rl, initialPosition, endPosition);
            }
            public ResourceLocation Resolve(string url, string page, out string title, out ResourceLocation[] mirrors)
            {
                return ResolveVideoURL(url, page, out title, out mirrors);
            }
        }

        private class DailyMotion : DailyMotionDownloader
        {
            public int Port;
            protected override void SetProxy(WebRequest request) { ThroughProxy(request, Port); }
            public override HttpWebRequest CreateRequest(ResourceLocation rl, long initialPosition, long endPosition)
            {
                rl.UseIntegrationOptions = false;
                return base.CreateRequest(rl, initialPosition, endPosition);
            }
            public ResourceLocation Resolve(string url, string page, out string title)
            {
                return ResolveVideoURL(url, page, out title);
            }
        }

        private class ProxyTest : HttpTestProtocolProvider
        {
            /// <summary>
            /// Unlike the others, this proxy comes from the provider's settings object rather than
            /// a SetProxy override.
            /// </summary>
            public ProxyTest(int port) : base(new HttpFtpProtocolParametersSettingsProxy { UseProxy = true, ProxyAddress = "127.0.0.1", ProxyPort = port }) { }
            public override HttpWebRequest CreateRequest(ResourceLocation rl, long initialPosition, long endPosition)
            {
                rl.UseIntegrationOptions = false;
                return base.CreateRequest(rl, initialPosition, endPosition);
            }
        }

        private class Direct : HttpProtocolProvider
        {
            protected override void SetProxy(WebRequest request) { request.Proxy = null; }
        }

        private class DirectFtp : FtpProtocolProvider
        {
            protected override void SetProxy(WebRequest request) { request.Proxy = null; }
        }

        [Fact]
        public void PageOnlyParserReadsTheDownloadLinkAndTitle()
        {
            string title;
            // The title comes from the meta tag named title, and the video link from the anchor
            // whose id is share-download.
            ResourceLocation video = new Revver().Resolve("http://revver.com/video/1234/",
                "<meta name=\"title\" content=\"Cat Piano\"/><a href=\"http://media.revver.example/1234.mov\" id=\"share-download\">Download</a>", out title);
            Assert.Equal("http://media.revver.example/1234.mov", video.URL);
            Assert.Equal("Cat Piano", title);
        }

        [Fact]
        public void PageWithoutTheFieldsEndsInTheDownloadersError()
        {
            string title;
            TelmeLinException error = Assert.Throws<TelmeLinException>(() => new Revver().Resolve("http://revver.com/video/1235/", "<html><title>Removed</title></html>", out title));
            // Both sides go through the same lookup, so the test holds whether the string table
            // has the key or, as in the stub, the key itself comes back.
            Assert.Equal(WPFLocalization.LocExtension.GetString("UnableToObtainInitialInfo"), error.Message);
        }

        [Fact]
        public void SecondRequestsGiveTheStreamOfTheClip()
        {
            using (LoopbackServer proxy = Proxy())
            {
                string title;
                // The page supplies clip id 5551, playerType p1 and newskin n1, which form the
                // playlist.xml and config.prodXml URLs in the pages table. The config's mediaUrl
                // joined with the playlist's high asseturl gives the expected address, and the
                // title is the h2 text.
                ResourceLocation video = new Espn { Port = proxy.Port }.Resolve("http://espn.go.com/video/clip?id=5551",
                    "<h2>Final Seconds</h2><a href=\"http://espn.go.com/video/clip?id=5551\">x</a><script>playerType: 'p1', cfg = {\"newskin\":\"n1\"}</script>", out title);
                Assert.Equal("http://media.espn.example/motion/clips/5551_high.mp4", video.URL);
                Assert.Equal("Final Seconds", title);
            }
        }

        [Fact]
        public void VideoInfoGivesEveryStreamAsAMirrorRankedBySize()
        {
            using (LoopbackServer proxy = Proxy())
            {
                string title;
                ResourceLocation[] mirrors;
                // The v= value Clip12345 becomes the video_id of the get_video_info request, and
                // "Clip+One" comes back form-decoded as "Clip One".
                ResourceLocation video = new YouTube { Port = proxy.Port }.Resolve("http://www.youtube.com/watch?v=Clip12345", "<html></html>", out title, out mirrors);
                Assert.Equal("Clip One", title);
                // The main video is itag 18, not the highest-ranked stream, while all nine streams
                // still appear as mirrors.
                Assert.Equal("http://v.example/18", video.URL);
                // 1080p, 720p, 480p, FLV 480x360, MP4 360p, FLV 360p, 240p, 3GP with AAC, 3GP.
                Assert.Equal(new[] { 37, 22, 35, 6, 18, 34, 5, 17, 13 },
                    mirrors.OrderByDescending(m => m.VideoStreamQuality).Select(m => int.Parse(m.URL.Substring("http://v.example/".Length))));
                // Itag 22 is typed as MP4.
                Assert.Equal(VideoStreamTypes.MP4, mirrors.Single(m => m.URL.EndsWith("/22")).StreamType);
            }
        }

        [Fact]
        public void EmbeddedPlayerInfoKeepsTheCaseOfTheVideoLink()
        {
            using (LoopbackServer proxy = Proxy())
            {
                string title;
                // The embed's prt and id values build the pub.tvigle.ru request, whose videoLink
                // must come back with its capitals intact. The script tag's quotes are
                // backslash-escaped, as in text taken from a JavaScript string, and artist.js is
                // served by the pages table.
                ResourceLocation video = new DailyMotion { Port = proxy.Port }.Resolve("http://www.dailymotion.com/video/x4242_sunset",
                    "<title>Dailymotion - Sunset</title><embed src=\"http://www.dailymotion.example/swf?prt=tv7&id=4242&modes=sd\"></embed>"
                    + "<script type=\\\"text/javascript\\\" src=\\\"http://static.dailymotion.example/artist.js\\\"></script>", out title);
                Assert.Equal("http://cdn.dailymotion.example/Sunset_HQ.flv", video.URL);
            }
        }

        [Fact]
        public void YoukuPageAddressKeepsItsHtmlSuffix()
        {
            // NormalizeURL must hand back a Youku page address unchanged, including the .html
            // ending.
            Assert.Equal("http://v.youku.com/v_show/id_XMjQ0Njg2ODc2.html",
                new YoukuVideoDownloader().NormalizeURL(new ResourceLocation("http://v.youku.com/v_show/id_XMjQ0Njg2ODc2.html")).URL);
        }

        [Fact]
        public void PostIsNotAnsweredFromTheCacheWhileGetIs()
        {
            int requests = 0;
            // Interlocked, because the server's handler may run on another thread than the test.
            using (LoopbackServer server = new LoopbackServer((target, headers) => "answer " + System.Threading.Interlocked.Increment(ref requests)))
            {
                string url = "http://127.0.0.1:" + server.Port + "/login";
                Func<string, string> fetch = postData => new Direct().GetData(new ResourceLocation(url) { UseIntegrationOptions = false, PostData = postData });
                // Two POSTs with different bodies each reach the server (answers 1 and 2). The
                // first GET reaches it too (3), and the repeated GET is answered from the cache,
                // so it still reads "answer 3".
                Assert.Equal("answer 1", fetch("user=a&password=wrong"));
                Assert.Equal("answer 2", fetch("user=a&password=right"));
                Assert.Equal("answer 3", fetch(null));
                Assert.Equal("answer 3", fetch(null));
            }
        }

        [Fact]
        public void GubaConfigurationGivesTheUnescapedUrl()
        {
            VideoInfo info = new GubaVideoDownloader().ParseVideoInfo("{\"guid\":\"lucky_101234\",\"title\":\"Beware the Morgenstern\",\"url\":\"http:\\/\\/tqprod-vh.akamaihd.net\\/i\\/video\\/guba_Lucky_10.mp4\",\"cdn\":\"akama\"}");
            Assert.Equal("http://tqprod-vh.akamaihd.net/i/video/guba_Lucky_10.mp4", info.MappedURL.URL);
        }

        [Fact]
        public void RangedStreamAsksForTheRange()
        {
            // The server echoes the request target and the Range header value. JustAfter takes the
            // text after "Range: " up to the line end, or nothing when there is no such header.
            using (LoopbackServer server = new LoopbackServer((target, headers) => target + " " + TextUtil.JustAfter(headers, "Range: ", Environment.NewLine)))
            {
                Func<long, long, string> fetch = (initialPosition, endPosition) =>
                {
                    ResourceLocation file = new ResourceLocation("http://127.0.0.1:" + server.Port + "/file.flv") { UseIntegrationOptions = false };
                    using (StreamReader reader = new StreamReader(new Direct().CreateStream(file, initialPosition, endPosition)))
                        return reader.ReadToEnd();
                };
                // An end position of 0 gives an open range, "100-". Positions 0 and 0 send no
                // Range header at all, so only the target and a space come back. 3000000000 is
                // above int.MaxValue, so the range has to be carried as a long.
                Assert.Equal("/file.flv bytes=100-199", fetch(100, 199));
                Assert.Equal("/file.flv bytes=100-", fetch(100, 0));
                Assert.Equal("/file.flv ", fetch(0, 0));
                Assert.Equal("/file.flv bytes=3000000000-3000000099", fetch(3000000000, 3000000099));
            }
        }

        [Fact]
        public void PostSendsTheHeadersAndCookiesOfTheLocation()
        {
            // The answer is the X-Clip header value and the Cookie header, so both the POST
            // through CreateStream and GetRemoteResource must send the location's headers and
            // cookies.
            using (LoopbackServer server = new LoopbackServer((target, headers) => TextUtil.JustAfter(headers, "X-Clip: ", Environment.NewLine) + " " + TextUtil.JustAfter(headers, "Cookie: ", Environment.NewLine)))
            {
                ResourceLocation page = new ResourceLocation("http://127.0.0.1:" + server.Port + "/watch") { UseIntegrationOptions = false, PostData = "id=5551" };
                page.Headers.Add("X-Clip", "5551");
                page.Cookies.Add(new Cookie("session", "s1"));
                using (StreamReader reader = new StreamReader(new Direct().CreateStream(page, 0, 0)))
                    Assert.Equal("5551 session=s1", reader.ReadToEnd());
                Stream stream;
                new Direct().GetRemoteResource(page, out stream);
                using (StreamReader reader = new StreamReader(stream))
                    Assert.Equal("5551 session=s1", reader.ReadToEnd());
            }
        }

        [Fact]
        public void FtpGivesTheSizeAndTheFileFromAnOffset()
        {
            // The FTP server serves the ten ASCII bytes "0123456789" for any path and logs the
            // commands it receives.
            using (LoopbackFtpServer server = new LoopbackFtpServer(System.Text.Encoding.ASCII.GetBytes("0123456789")))
            {
                ResourceLocation file = new ResourceLocation("ftp://127.0.0.1:" + server.Port + "/videos/clip.flv");
                Stream stream;
                Assert.Equal(10, new DirectFtp().GetRemoteResource(file, out stream).FileSize);
                using (StreamReader reader = new StreamReader(stream))
                    Assert.Equal("0123456789", reader.ReadToEnd());
                // Starting at offset 4 must send REST 4 and give only the last six bytes.
                using (StreamReader reader = new StreamReader(new DirectFtp().CreateStream(file, 4, 0)))
                    Assert.Equal("456789", reader.ReadToEnd());
                Assert.Contains("REST 4", server.Commands.ToString());
            }
        }

        [Fact]
        public void ProxyTestPassesOnlyWhenTheProxyAnswersOne()
        {
            using (LoopbackServer good = Proxy())
            using (LoopbackServer other = new LoopbackServer((target, headers) => "<html>Proxy login</html>"))
            {
                // The good proxy answers "1" from the pages table; the other answers with a login
                // page, so that test fails.
                Assert.True(new ProxyTest(good.Port).TestProxy());
                Assert.False(new ProxyTest(other.Port).TestProxy());
            }
        }

        [Fact]
        public void PageUrlsMapToTheirSitesDownloader()
        {
            // Short youtu.be links map to YouTube as well, and an unknown host gives null even
            // with a v= query.
            Assert.Equal(typeof(YouTubeDownloader), "http://www.youtube.com/watch?v=I1reCNG8VDI".GetHandlerByURL().Type);
            Assert.Equal(typeof(YouTubeDownloader), "http://youtu.be/I1reCNG8VDI".GetHandlerByURL().Type);
            Assert.Equal(typeof(VimeoDownloader), "http://vimeo.com/1234567".GetHandlerByURL().Type);
            Assert.Equal(typeof(FaceBookVideoDownloader), "http://www.facebook.com/video/video.php?v=926901047886&ref=mf".GetHandlerByURL().Type);
            Assert.Equal(typeof(VBox7VideoDownloader), "http://www.vbox7.com/play:62a671df".GetHandlerByURL().Type);
            Assert.Equal(typeof(FlickrVideoDownloader), "http://www.flickr.com/photos/someone/4411/".GetHandlerByURL().Type);
            Assert.Equal(typeof(PhotobucketVideoDownloader), "http://s12.photobucket.com/albums/a1/clip.flv".GetHandlerByURL().Type);
            Assert.Null("http://www.example.com/watch?v=I1reCNG8VDI".GetHandlerByURL());
        }

        [Fact]
        public void ProvidersAreChosenByTheUrlScheme()
        {
            // Registers the scheme handlers, which must happen before GetProvider can find any.
            // Upper-case HTTPS shows that the scheme match ignores case and that https shares the
            // HTTP provider; mms has no provider, so null comes back.
            HttpFtpProtocolExtension.InitProtocolHandlers();
            Assert.IsType<HttpProtocolProvider>(ProtocolProviderFactory.GetProvider("http://feeds.example/news.rss"));
            Assert.IsType<HttpProtocolProvider>(ProtocolProviderFactory.GetProvider("HTTPS://feeds.example/news.rss"));
            Assert.IsType<FtpProtocolProvider>(ProtocolProviderFactory.GetProvider("ftp://files.example/clip.flv"));
            Assert.Null(ProtocolProviderFactory.GetProvider("mms://media.example/clip"));
        }
    }
}
