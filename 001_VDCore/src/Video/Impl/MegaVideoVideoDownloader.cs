/*
 * Resolves a Mega Video page to a file URL. It reads four flashvars values from the page: a server
 * number s, two numeric keys k1 and k2, and an encoded hex string un. The hex string is run
 * through Decrypt and placed in the URL path, with s placed in the host name. If any of the four
 * values is missing, it returns null instead of throwing. The title is the URL-decoded
 * flashvars.title value.
 */
using System;
using System.Collections.Generic;
using NLog;
using WPFLocalization;

namespace VD.Core.Video.Impl
{
    public class MegaVideoVideoDownloader : BaseVideoDownloader
    {
        public const string SiteName = "Mega Video";
        /// <summary>
        /// Case-insensitive for the domain; group 1 captures the id after "?v=", letters, digits,
        /// '-' and '|' allowed.
        /// </summary>
        public const string URL_PATTERN = @"(?:[Mm][Ee][Gg][Aa][Vv][Ii][Dd][Ee][Oo]\.[Cc][Oo][Mm]/\?v=)(\w[\w|-]*)";
        private static Logger logger = LogManager.GetCurrentClassLogger();
        #region help functions
        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
        {
            logger.Trace("ResolveVideoURL");
            videoTitle = GetTitle(pageData);

            string server = TextUtil.JustAfter(pageData, @"flashvars.s = """, @""";");
            string k1 = TextUtil.JustAfter(pageData, @"flashvars.k1 = """, @""";");
            string k2 = TextUtil.JustAfter(pageData, @"flashvars.k2 = """, @""";");
            string un = TextUtil.JustAfter(pageData, @"flashvars.un = """, @""";");
            if (!String.IsNullOrEmpty(server) && !String.IsNullOrEmpty(k1) && !String.IsNullOrEmpty(k2) && !String.IsNullOrEmpty(un))
            {
                // int.Parse throws FormatException if either key is not a decimal integer.
                return new ResourceLocation(string.Format(@"http://www{0}.megavideo.com/files/{1}/", server, Decrypt(un, int.Parse(k1), int.Parse(k2))));
            }
            return null;
        }

        /// <summary>
        /// Expands the lowercase hex input to 4 bits per digit and builds 384 values from the two
        /// keys. It swaps and flips bits among the first 128, then turns the bits back into
        /// lowercase hex of the same length. Characters outside 0-9 and a-f add no bits. The input
        /// needs at least 32 valid digits, because indexes up to 127 are read; fewer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string Decrypt(string input, int k1, int k2)
        {
            logger.Trace("Decrypt");
            //convert the initial string to an array of bits
            IList<int> inputBits = new List<int>();
            for (int i = 0; i < input.Length; i++)
            {
                char chr = input[i];
                switch (chr)
                {
                    case '0': inputBits.Add(0); inputBits.Add(0); inputBits.Add(0); inputBits.Add(0); break;
                    case '1': inputBits.Add(0); inputBits.Add(0); inputBits.Add(0); inputBits.Add(1); break;
                    case '2': inputBits.Add(0); inputBits.Add(0); inputBits.Add(1); inputBits.Add(0); break;
                    case '3': inputBits.Add(0); inputBits.Add(0); inputBits.Add(1); inputBits.Add(1); break;
                    case '4': inputBits.Add(0); inputBits.Add(1); inputBits.Add(0); inputBits.Add(0); break;
                    case '5': inputBits.Add(0); inputBits.Add(1); inputBits.Add(0); inputBits.Add(1); break;
                    case '6': inputBits.Add(0); inputBits.Add(1); inputBits.Add(1); inputBits.Add(0); break;
                    case '7': inputBits.Add(0); inputBits.Add(1); inputBits.Add(1); inputBits.Add(1); break;
                    case '8': inputBits.Add(1); inputBits.Add(0); inputBits.Add(0); inputBits.Add(0); break;
                    case '9': inputBits.Add(1); inputBits.Add(0); inputBits.Add(0); inputBits.Add(1); break;
                    case 'a': inputBits.Add(1); inputBits.Add(0); inputBits.Add(1); inputBits.Add(0); break;
                    case 'b': inputBits.Add(1); inputBits.Add(0); inputBits.Add(1); inputBits.Add(1); break;
                    case 'c': inputBits.Add(1); inputBits.Add(1); inputBits.Add(0); inputBits.Add(0); break;
                    case 'd': inputBits.Add(1); inputBits.Add(1); inputBits.Add(0); inputBits.Add(1); break;
                    case 'e': inputBits.Add(1); inputBits.Add(1); inputBits.Add(1); inputBits.Add(0); break;
                    case 'f': inputBits.Add(1); inputBits.Add(1); inputBits.Add(1); inputBits.Add(1); break;
                }
            }

            //generate random numbers. the result is dependant on the 2 keys given in k1 and k2
            IList<int> randoms = new List<int>();
            // Each step updates both keys with a fixed multiply-add-modulo and stores (k1 + k2) %
            // 128. Every value therefore falls between 0 and 127 and can index one of the first
            // 128 bits.
            for (int i = 0; i < 384; i++)
            {
                k1 = (k1 * 11 + 77213) % 81371;
                k2 = (k2 * 17 + 92717) % 192811;

                randoms.Add((k1 + k2) % 128);
            }

            // 257 swaps run from i = 256 down to 0, each exchanging bit randoms[i] with bit i %
            // 128. For example, i = 200 swaps bit randoms[200] with bit 72. Only the first 128
            // bits move.
            for (int i = 256; i >= 0; i--)
            {
                int r = randoms[i];

                int x = i % 128;

                int aux = inputBits[r];
                inputBits[r] = inputBits[x];
                inputBits[x] = aux;
            }

            // Flips bit i when the low bit of randoms[i + 256] is 1, so values 256 to 383 are used
            // only here.
            for (int i = 0; i < 128; i++)
            {
                inputBits[i] = inputBits[i] ^ (randoms[i + 256] & 1);
            }

            //convert from bit array to chars
            string output = "";
            // Reads the bits back four at a time, most significant first. For example, 1,0,1,0
            // gives 10, which is written as "a". Bits past index 127 are left as they were in the
            // input.
            for (int i = 0; i < inputBits.Count; i += 4)
            {
                int n = inputBits[i] * 8;
                n += inputBits[i + 1] * 4;
                n += inputBits[i + 2] * 2;
                n += inputBits[i + 3];

                switch (n)
                {
                    case 0: output += "0"; break;
                    case 1: output += "1"; break;
                    case 2: output += "2"; break;
                    case 3: output += "3"; break;
                    case 4: output += "4"; break;
                    case 5: output += "5"; break;
                    case 6: output += "6"; break;
                    case 7: output += "7"; break;
                    case 8: output += "8"; break;
                    case 9: output += "9"; break;
                    case 10: output += "a"; break;
                    case 11: output += "b"; break;
                    case 12: output += "c"; break;
                    case 13: output += "d"; break;
                    case 14: output += "e"; break;
                    case 15: output += "f"; break;
                }
            }
            return output;
        }
        #endregion

        #region from VideoDownloaderBase
        public static ResourceLocation MainPageOfServer
        {
            get { return new ResourceLocation(@"http://www.megavideo.com"); }
        }

        protected override string GetTitle(string pageData)
        {
            logger.Trace("GetTitle");
            // The value is taken between flashvars.title = " and the next ";, then URL-decoded.
            return System.Web.HttpUtility.UrlDecode(TextUtil.JustAfter(pageData, @"flashvars.title = """, @""";"));
        }
        #endregion
    }
}
