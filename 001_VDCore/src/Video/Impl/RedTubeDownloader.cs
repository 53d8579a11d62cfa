/*
 * Turns a RedTube page into a download location. ResolveVideoURL takes the title, cuts the
 * flashvars argument string out of the page and hands it to RedTubeHelper, which parses it into
 * name/value pairs. GetURL then uses one of two routes. It URL-decodes a ready hashlink if there
 * is one. Otherwise DecodeId turns the numeric id into a file path, GetServer picks a base address
 * by comparing a parameter with MD5 hex digests of fixed labels, and the seek and token query
 * parts are added. GetServer changes IsSecured and seekString, so it must run before GetURL reads
 * them.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace VD.Core.Video.Impl
{
	public class RedTubeDownloader : BaseVideoDownloader
	{
		public const string SiteName = "RedTube";
		/// <summary>
		/// Only the host letters are case-insensitive. The second group captures the first path
		/// segment, which may start with one hyphen and then holds word characters and hyphens.
		/// </summary>
		public const string URL_PATTERN = @"(?:http://(\w*\.)?[Rr][Ee][Dd][Tt][Uu][Bb][Ee]\.[Cc][Oo][Mm]/(-?\w[\w-]*))";

		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Holds the parsed player parameters of one page. GetServer changes IsSecured and
		/// seekString as it runs, so the state that GetURL reads depends on the calls made before.
		/// </summary>
		class RedTubeHelper
		{
			private string playerParametersString;
			private Dictionary<string, string> playerParameters;
            /// <summary>
            /// Empty until GetServer runs. GetServer resets it to "start=", and the lw branch
            /// switches it to "fs=". GetURL appends it followed by 0.
            /// </summary>
            private string seekString = string.Empty;

            private bool IsSecured { get; set; }
            private bool IsDirect { get; set; }

			public RedTubeHelper(string parameters)
			{
				logger.Trace("RedTubeHelper");
				this.playerParametersString = parameters;

				ParseParameters(playerParametersString);

				// Read from the raw string rather than the dictionary, so it is set even when the
				// pair itself was dropped or repeated during parsing.
				this.IsSecured = playerParametersString.Contains("secured=true");
				this.IsDirect = false;
			}

			private void ParseParameters(string parametersString)
			{
				logger.Trace("ParseParameters");
				string[] l_arrParams = parametersString.Split(new char[] { '&' });
				playerParameters = new Dictionary<string, string>();
				foreach (string param in l_arrParams)
				{
					string[] l_arrVariable = param.Split(new char[] { '=' });
					// A pair must split into exactly two parts: a bare name without '=' is
					// ignored, and a value that contains '=' is lost. On a repeated name the first
					// value wins. Values are stored still URL-encoded.
					if (l_arrVariable.Length == 2 && !playerParameters.ContainsKey(l_arrVariable[0]))
					{
						playerParameters.Add(l_arrVariable[0], l_arrVariable[1]);
					}
				}
			}

			/// <summary>
			/// Returns the base address for the video file. The parameter is compared with the
			/// lowercase hex MD5 digest of each fixed label. A missing parameter (null) matches
			/// none of them and falls to the final else. Some branches also set IsSecured or
			/// seekString for GetURL to use afterwards.
			/// </summary>
			private string GetServer(string paramName)
			{
				logger.Trace("GetServer");
                this.seekString = "start=";
                var server = string.Empty;

                string l_srcServer = GetParameter(paramName);

                // One MD5 instance is reused, since each ComputeHash call works on its own input.
                var md = MD5.Create();

                var serverHash84 = GetHash("84", md);
                var serverHash74 = GetHash("74", md);
                var serverHash64 = GetHash("64", md);
                var serverHash94 = GetHash("94", md);
                var serverHash104 = GetHash("104", md);
                var serverHash114 = GetHash("114", md);
                var serverHash124 = GetHash("124", md);
                var serverHash80 = GetHash("80", md);
                var serverHash96 = GetHash("96", md);
                var serverHash144 = GetHash("144", md);
                var serverHashDl = GetHash("dl", md);
                var serverHashDirect = GetHash("direct", md);
                var serverHashSecure = GetHash("secure", md);
                var serverHashCogent_1 = GetHash("cogent_1", md);
                var serverHashCogent_2 = GetHash("cogent_2", md);
                var serverHashLw = GetHash("lw", md);
                var serverHashEmbed = GetHash("embed", md);
                var serverHashVadmin = GetHash("vadmin", md);

                // The first match wins. Several branches choose between two path prefixes by the
                // current IsSecured, which so far comes only from the raw parameter string.
                if (l_srcServer == serverHash84)
                    server = "http://68d3.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                else if (l_srcServer == serverHash74)
                    server = "http://sk61.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                else if (l_srcServer == serverHash64)
                    server = "http://ea5d.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                else if (l_srcServer == serverHash94)
                    server = "http://f4b9.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                else if (l_srcServer == serverHash104)
                    server = "http://c9e1.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                else if (l_srcServer == serverHash114)
                    server = "http://5fd0.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                else if (l_srcServer == serverHash124)
                    server = "http://c8ff.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                else if (l_srcServer == serverHash80)
                {
                    if (this.IsSecured)
                        server = "http://j71p.redtube.com/467f9bca32b1989277b48582944f325afa3374/";
                    else
                        server = "http://j71p.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                }
                else if (l_srcServer == serverHash96)
                {
                    if (this.IsSecured)
                        server = "http://bv9q.redtube.com/467f9bca32b1989277b48582944f325afa3374/";
                    else
                        server = "http://bv9q.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                }
                else if (l_srcServer == serverHash144)
                {
                    if (this.IsSecured)
                        server = "http://ug54.redtube.com/467f9bca32b1989277b48582944f325afa3374/";
                    else
                        server = "http://ug54.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                }
                else if (l_srcServer == serverHashDl)
                {
                    if (this.IsSecured)
                        server = "http://dl.redtube.com/467f9bca32b1989277b48582944f325afa3374/";
                    else
                        server = "http://dl.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                }
                else if (l_srcServer == serverHashDirect)
                    server = "";
                else if (l_srcServer == serverHashSecure)
                {
                    // This branch forces IsSecured on, so GetURL appends the secured hash even
                    // when the flashvars lacked secured=true. The cogent, lw and vadmin branches
                    // force it off instead.
                    server = "http://secure.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                    this.IsSecured = true;
                }
                else if (l_srcServer == serverHashCogent_1)
                {
                    server = "http://38.127.136.114/_videos_t4vn23s9jc5498tgj49icfj4678/";
                    this.IsSecured = false;
                }
                else if (l_srcServer == serverHashCogent_2)
                {
                    server = "http://38.127.136.115/_videos_t4vn23s9jc5498tgj49icfj4678/";
                    this.IsSecured = false;
                }
                else if (l_srcServer == serverHashLw)
                {
                    server = "http://brightil.vo.llnwd.net/e1/_videos_t4vn23s9jc5498tgj49icfj4678/";
                    this.IsSecured = false;
                    // This changes the seek parameter name that GetURL appends after the decoded
                    // path.
                    seekString = "fs=";
                }
                else if (l_srcServer == serverHashEmbed)
                {
                    if (this.IsSecured)
                    {
                        server = "http://dlembed.redtube.com/467f9bca32b1989277b48582944f325afa3374/";
                    } else
                    {
                        server = "http://dlembed.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                    }
                }
                else if (l_srcServer == serverHashVadmin)
                {
                    server = "http://vadmin.redtube.com:90/_videos_t4vn23s9jc5498tgj49icfj4678/";
                    this.IsSecured = false;
                }
                else {
                    // An unmatched or missing parameter uses the same address as the unsecured dl
                    // branch.
                    server = "http://dl.redtube.com/_videos_t4vn23s9jc5498tgj49icfj4678/";
                }

                return server;
			}

			/// <summary>
			/// Builds the file path from the numeric id. The path has a folder of id/1000 and a
			/// nine-character name that mixes remapped digits with the two digits of a checksum,
			/// and it is prefixed by the server base and the optional subfolder. decimal.Parse
			/// throws if the id is not a number.
			/// </summary>
			private string DecodeId(string videoId, bool addExtension = true, string extension = ".flv", string subfolder = "")
			{
				logger.Trace("DecodeId");
                string sPaddedId = null;
                string sFolder = null;
                int i;
                string sRealHash = string.Empty;
                int iBalance;
                string sStrBalance = null;
                string s = null;
                // A null or empty id is treated as "1", so a path is still built instead of
                // failing.
                string id = videoId ?? "";
                sPaddedId = id;
                if (id == "")
                    sPaddedId = "1";
                // The folder is the id divided by 1000 and rounded down, e.g. 12345 gives 12,
                // which is later padded to 0000012.
                sFolder = Math.Floor(decimal.Parse(sPaddedId) / 1000).ToString();
                // Both parts are left-padded with zeros to seven characters. A longer id is not
                // cut, but only its first seven digits feed the name below.
                i = sPaddedId.Length;
                for (int j = 1; j <= 7 - i; j++)
                    sPaddedId = "0" + sPaddedId;
                i = sFolder.Length;
                for (int j = 1; j <= 7 - i; j++)
                    sFolder = "0" + sFolder;
                var aRemap = new string[] { "R", "1", "5", "3", "4", "2", "O", "7", "K", "9", "H", "B", "C","D", "X", "F", "G", "A", "I", "J", "8", "L", "M", "Z", "6", "P", "Q", "0", "S", "T","U", "V", "W", "E", "Y", "N" };
                // The checksum is the weighted sum of the seven digits (weights 1 to 7), reduced
                // to its digit sum. For 0012345: 3+8+15+24+35 = 85, and 8+5 gives 13.
                iBalance = 0;
                for (int k = 0; k <= 6; k++)
                    iBalance += int.Parse(sPaddedId[k].ToString()) * (k + 1);
                sStrBalance = iBalance.ToString();
                iBalance = 0;
                for (int l = 0; l < sStrBalance.Length; l++)
                    iBalance += int.Parse(sStrBalance[l].ToString());
                // The weighted sum is at most 9*28 = 252, so the digit sum is at most 19. That
                // keeps s at exactly two characters, e.g. 13 stays "13" and 7 becomes "07".
                if(iBalance >= 10)
                    s = iBalance.ToString();
                else
                    s = "0" + iBalance;
                // Each index is one digit (0-9) plus the checksum (at most 19) plus an offset of 1
                // to 7, so it stays between 1 and 35, inside the 36-entry table. For 0012345 with
                // checksum 13, this first index is 2+13+3 = 18.
                sRealHash += aRemap[int.Parse(sPaddedId[3].ToString()) + iBalance + 3];
                sRealHash += s[1];
                sRealHash += aRemap[int.Parse(sPaddedId[0].ToString()) + iBalance + 2];
                sRealHash += aRemap[int.Parse(sPaddedId[2].ToString()) + iBalance + 1];
                sRealHash += aRemap[int.Parse(sPaddedId[5].ToString()) + iBalance + 6];
                sRealHash += aRemap[int.Parse(sPaddedId[1].ToString()) + iBalance + 5];
                sRealHash += s[0];
                sRealHash += aRemap[int.Parse(sPaddedId[4].ToString()) + iBalance + 7];
                sRealHash += aRemap[int.Parse(sPaddedId[6].ToString()) + iBalance + 4];
                // The path order is server base, seven-digit folder, slash, subfolder (the caller
                // passes "_mp4/" with its own slash), then the name. GetServer runs here, so
                // IsSecured and seekString are settled only after this call.
                var hash = GetServer("vname") + sFolder + "/" + subfolder + sRealHash;
                if (addExtension)
                    hash += extension;
                return hash;
            }

			/// <summary>
			/// A present hashlink is URL-decoded and returned as the whole address, with no seek or
			/// token part. Otherwise the path comes from DecodeId, and the secured hash is appended
			/// when IsSecured is set. Then "?" plus the seek parameter set to 0 is added, and a
			/// token when one exists.
			/// </summary>
			public string GetURL()
			{
				logger.Trace("GetURL");
                string hash;

                string hashlink = GetParameter("hashlink");
                if (!string.IsNullOrEmpty(hashlink))
                {
                    hash = HttpUtility.UrlDecode(hashlink);
                }
                else
                {
                    if (this.IsDirect)
                    {
                        // The indexer throws KeyNotFoundException if no file parameter was parsed,
                        // unlike GetParameter, which returns null.
                        hash = HttpUtility.UrlDecode(playerParameters["file"]);
                        if (this.IsSecured)
                            hash += GetParameter("hash");
                    }
                    else
                    {
                        // Any input_type other than mp4, including a missing one, takes the .flv
                        // path in the plain folder.
                        if (GetParameter("input_type") != "mp4")
                        {
                            hash = DecodeId(GetParameter("id"));
                            // IsSecured is read after DecodeId, so it reflects any change
                            // GetServer made. A missing hash_flv comes back as null and adds
                            // nothing to the string.
                            if (this.IsSecured)
                                hash += GetParameter("hash_flv");
                        }
                        else
                        {
                            hash = DecodeId(GetParameter("id"), true, ".mp4", "_mp4/");
                            if (this.IsSecured)
                                hash += GetParameter("hash_mp4");
                        }
                    }
                    // By now seekString is "start=" or "fs=" from GetServer, giving e.g.
                    // ...flv?start=0&token=abc.
                    hash += "?" + seekString + "0";

                    string token = GetParameter("token");
                    if (!string.IsNullOrEmpty(token))
                    {
                        hash += "&token=" + token;
                    }
                }

                return hash;
			}

			/// <summary>
			/// Returns null for a missing name instead of throwing. Callers rely on this, because
			/// null fails the hash comparisons and concatenates as nothing.
			/// </summary>
			private string GetParameter(string paramName)
			{
				logger.Trace("GetParameter");
				if (playerParameters.ContainsKey(paramName))
				{
					return playerParameters[paramName];
				}

				return null;
			}

            /// <summary>
            /// Returns the MD5 digest of the ASCII bytes of str as 32 lowercase hex characters,
            /// which is the form the vname parameter is compared against.
            /// </summary>
            private String GetHash(string str, MD5 md5)
            {
                logger.Trace("GetHash");
                var encoding = new System.Text.ASCIIEncoding();
                var buffer = new StringBuilder();
                byte[] inputBytes = encoding.GetBytes(str);
                byte[] hash = md5.ComputeHash(inputBytes);
                for(int i=0; i<hash.Length; i++)
                {
                    buffer.AppendFormat("{0:x2}", hash[i]);
                }
                return buffer.ToString();
            }
        }

		protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
		{
			logger.Trace("ResolveVideoURL");
			videoTitle = GetTitle(pageData);
			// The player arguments are the text between ("flashvars"," and the next "); in the
			// page.
			string parameters = TextUtil.JustAfter(pageData, "(\"flashvars\",\"", "\");");
			RedTubeHelper helper = new RedTubeHelper(parameters);
			string downloadUrl = helper.GetURL();

			return new ResourceLocation(downloadUrl);
		}

		protected override string GetTitle(string pageData)
		{
			logger.Trace("GetTitle");
            string result = TextUtil.JustAfter(pageData, "<title>", "</title>");
            if (!string.IsNullOrEmpty(result))
            {
                // Cuts the title at the first "- RedTube -" marker and keeps the space before it,
                // e.g. "Foo - RedTube - x" gives "Foo ". Without the marker the full title is
                // kept.
                int p = result.IndexOf("- RedTube -");
                if (p >= 0)
                {
                    result = result.Substring(0, p);
                }
			}

			return result;
		}

		public static ResourceLocation MainPageOfServer
		{
			get { return new ResourceLocation("http://redtube.com"); }
		}
	}
}
