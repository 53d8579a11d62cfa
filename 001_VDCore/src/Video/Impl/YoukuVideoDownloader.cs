/*
 * Resolves a Youku page to FLV segment URLs. It reads videoId from the page and fetches the
 * playlist info from INFO_URL_TEMPLATE. From that info it derives a time-based sid, a key built
 * from key1 and key2, and a file id unscrambled with an alphabet shuffled by the seed value. Then
 * it fills VIDEO_URL_TEMPLATE once for each stream type containing "flv". The overload without
 * mirrors calls the one with mirrors and drops the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VD.Core.Common;
using System.Text.RegularExpressions;
using System.Diagnostics;
using NLog;

namespace VD.Core.Video.Impl
{
    public class YoukuVideoDownloader : BaseVideoDownloader
    {
        public const string SiteName = "Youku";
        /// <summary>
        /// Group 1 captures the id, e.g. "youku.com/v_show/id_XMjQ0.html" gives "XMjQ0"; trailing
        /// '=' signs before ".html" are not captured.
        /// </summary>
        public const string URL_PATTERN = @"youku\.com/(?:v_show/id_)?([-+_\w]+)=*\.html";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region help functions
        private readonly static string INFO_URL_TEMPLATE = @"http://v.youku.com/player/getPlayList/VideoIDS/{0}";
        private readonly static string VIDEO_URL_TEMPLATE = @"http://f.youku.com/player/getFlvPath/sid/{0}_{1}/st/{2}/fileid/{3}{1}{4}?K={5}";
        private readonly static string YOUKU_URL_PREFIX = @"http://v.youku.com/v_show/id_";
        /// <summary>
        /// Alphabet shuffled by GetFileIDMixString; it has 68 distinct characters.
        /// </summary>
        private readonly static string ENC_STRING = @"abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ/\:._-1234567890";

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
        {
            logger.Trace("ResolveVideoURL");
            ResourceLocation[] mirrors;
            return ResolveVideoURL(url, pageData, out videoTitle, out mirrors);
        }

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle, out ResourceLocation[] mirrors)
        {
            //http://v.youku.com/player/getPlayList/VideoIDS/XMjQ0Njg2ODc2/timezone/+08/version/5/source/video?n=3&ran=7879&r=125&password=&ts=1303262277&ypp=0&ctype=10&ev=1
            string videoId = TextUtil.JustAfter(pageData, @"var videoId = '", @"'");
            // The info URL needs only the id read from the page's videoId variable, not the page
            // URL.
            string infoUrl = string.Format(INFO_URL_TEMPLATE, videoId);
            videoTitle = GetTitle(pageData);
            string videoInfoPage = GetData(new ResourceLocation(infoUrl));

            return InfoHandler(videoInfoPage, out mirrors);
        }

        protected override string GetTitle(string pageData)
        {
            return TextUtil.JustAfter(pageData, @"<meta name=""title"" content=""", @"""");
        }

        public override ResourceLocation NormalizeURL(ResourceLocation location)
        {
            Match match = Regex.Match(location.URL, URL_PATTERN);
            if (match != null && match.Success)
            {
                return new ResourceLocation(YOUKU_URL_PREFIX + match.Groups[1].Value + ".html");
            }
            return base.NormalizeURL(location);
        }

        #endregion

        #region handlers
        /// <summary>
        /// The key is key2 followed by key1, which is read as hex, XORed with a fixed mask and
        /// written back as hex. The file id is split around characters 8 and 9, and the two-digit
        /// segment number is put in their place. The method returns the first location with quality
        /// 1, or otherwise the first location. If no stream type contains "flv", the list is empty
        /// and mirrors[0] throws IndexOutOfRangeException.
        /// </summary>
        private static ResourceLocation InfoHandler(string videoInfo, out ResourceLocation[] mirrors)
        {
            string sid = GetSID();

            long keyPartOne;
            Radix.Decode(TextUtil.JustAfter(videoInfo, @"""key1"":""", @""""), 16, out keyPartOne);

            keyPartOne ^= 0xA55AA5A5L;
            string keyPartTwo = TextUtil.JustAfter(videoInfo, @"""key2"":""", @"""") + Radix.Encode(keyPartOne, 16);

            string fileIDPartOne;
            string fileIDPartTwo;
            string fileID = GetFileID(videoInfo);
            fileIDPartOne = fileID.Substring(0, 8);
            // The file id must be at least 10 characters long, or Substring throws.
            fileIDPartTwo = fileID.Substring(10);

            IList<ResourceLocation> tmpMirrors = new List<ResourceLocation>();
            string[] streamTypes = GetStreamTypes(videoInfo);
            for (int i = 0; i < streamTypes.Length; i++)
            {
                // The number comes from the loop index over stream types and is padded to two
                // characters, e.g. 5 becomes "05". It fills both {1} slots of the template.
                string currentSegment = Radix.Encode(i, 16);
                if (currentSegment.Length < 2)
                {
                    currentSegment = "0" + currentSegment;
                }

                if (streamTypes[i].Contains(@"flv"))
                {
                    tmpMirrors.Add(new ResourceLocation(string.Format(VIDEO_URL_TEMPLATE, sid, currentSegment, streamTypes[i], fileIDPartOne, fileIDPartTwo, keyPartTwo))
                    { VideoStreamQuality = streamTypes[i] == @"flvhd" ? 1000 : 1 });
                }
            }
            mirrors = tmpMirrors.ToArray();
            ResourceLocation result = tmpMirrors.FirstOrDefault(mirror => mirror.VideoStreamQuality == 1);
            if (result == null)
            {
                return mirrors[0];
            }
            return result;
        }

        /// <summary>
        /// Takes the text between "streamtypes":[ and ], splits it on commas and strips the quotes.
        /// For example, "flv","flvhd","mp4" gives flv, flvhd and mp4.
        /// </summary>
        private static string[] GetStreamTypes(string videoInfo)
        {
            string types = TextUtil.JustAfter(videoInfo, @"""streamtypes"":[", @"],");
            string[] typesMassive = types.Split(',');
            string[] result = new string[typesMassive.Length];
            for (int i = 0; i < typesMassive.Length; i++)
            {
                result[i] = typesMassive[i].Replace(@"""", String.Empty);
            }
            return result;
        }

        /// <summary>
        /// The "flv" field is a list of alphabet indexes, each followed by '*'. The last split
        /// piece, which is empty after the trailing '*', is skipped. For example, "3*1*" becomes
        /// ["3","1",""] and yields mixed[3] followed by mixed[1].
        /// </summary>
        private static string GetFileID(string videoInfo)
        {
            string fileIDMixString = GetFileIDMixString(videoInfo);
            string fileIDStr = TextUtil.JustAfter(videoInfo, @"""flv"":""", @"""");
            string[] fileKeyMass = fileIDStr.Split('*');
            string resultFileID = string.Empty;
            for (int i = 0; i < fileKeyMass.Length - 1; i++)
            {
                int mixIndex = int.Parse(fileKeyMass[i]);
                resultFileID += fileIDMixString[mixIndex];
            }
            return resultFileID;
        }

        /// <summary>
        /// Builds a permutation of ENC_STRING. It updates seed = (seed*211 + 30031) % 65536 and
        /// picks the character at floor(seed/65536 * remaining length), then removes that character
        /// so it is not picked again. For example, seed 0 becomes 30031, and 30031/65536 * 68 ≈
        /// 31.2 picks index 31, 'F'. The seed is parsed as Int64 and then held as a double.
        /// </summary>
        private static string GetFileIDMixString(string videoInfo)
        {
            double seed = Int64.Parse(TextUtil.JustAfter(videoInfo, @"""seed"":", @","));
            string mixed = String.Empty;

            StringBuilder source = new StringBuilder(ENC_STRING);
            int length = source.Length;
            for (int i = 0; i < length; i++)
            {
                seed = (seed * 211 + 30031) % 65536;

                int index = (int)(seed / 65536 * source.Length);
                char c = source[index];

                mixed += c;
                source = source.Replace(c.ToString(), String.Empty);
            }
            return mixed;
        }
        #endregion

        #region helpers for main functions
        /// <summary>
        /// The current tick count is padded with zeros or cut to 21 digits, then "_00" is appended.
        /// For example, an 18-digit tick count gets three zeros.
        /// </summary>
        private static string GetSID()
        {
            string sid = DateTime.Now.Ticks.ToString();
            if (sid.Length < 21)
            {
                sid += new string('0', 21 - sid.Length);
            }
            else
            {
                sid = sid.Substring(0, 21);
            }
            return sid + "_00";
        }
        #endregion

        #region from VideoDownloaderBase

        public static ResourceLocation MainPageOfServer
        {
            get { return new ResourceLocation("http://www.youku.com/"); }
        }

        #endregion
    }
}
