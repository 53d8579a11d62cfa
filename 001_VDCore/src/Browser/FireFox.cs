/*
 * Reads and writes proxy preferences for up to three applications whose settings live under
 * subfolders of the roaming application-data folder. For each folder that holds profiles.ini, the
 * code splits that file into bracketed sections with PROFILE_PARSE_EXP, pulls Path and IsRelative
 * from a section with GetProfileParameterValue, and opens the prefs.js inside that profile folder.
 * The getter turns the network.proxy.* user_pref lines into a ProxySettings through
 * GetConfigParameterValue and GetProxyServerDesctiption. The setter rewrites those lines as text
 * through SetConfigParameterValue and SetProxyServerDesctiption and saves the file. No state is
 * kept between calls, so every access rereads the files.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

using NLog;

namespace VD.Core.Browser
{
    public class FireFox : IBrowser
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each match starts at a bracketed header of word characters and runs over letters,
        /// digits, whitespace and = / . : \ until some other character, such as the next '[', ends
        /// it; profileValues holds the key=value lines of that section.
        /// </summary>
        private const string PROFILE_PARSE_EXP = @"(?<profile>(?<profileName>\[[\w]*\])(?<profileValues>[\w\s=/.:\\]*))";
        /// <summary>
        /// {0} is a key name, and the value stops at the end of its line because the class holds a
        /// space but no line-break character, so for "IsRelative=1\nPath=Profiles/a.default" the
        /// key Path yields "Profiles/a.default".
        /// </summary>
        private const string VALUE_PARSE_TEMPLATE = @"({0})=(?<value>[\w =/.:\\]*)";
        private const string SETTINGS_PARSE_TEMPLATE = @"(\buser_pref\(""{0}"",\s*(?<value>[\w\S]*)\))";
        /// <summary>
        /// Built without a trailing ';': a replaced line keeps the ';' that lay outside the old
        /// match, and appended lines get one added in SetConfigParameterValue.
        /// </summary>
        private const string SETTINGS_PARAMETER_TEMPLATE = @"user_pref(""{0}"", {1})";

        /// <summary>
        /// Subfolders of the roaming application-data folder, visited in this order by both
        /// accessors.
        /// </summary>
        private string[] BROWSERLOCATION = new string[] { @"Thunderbird", @"Mozilla\SeaMonkey", @"Mozilla\Firefox" };
        private const string profilesFile = @"profiles.ini";
        private const string configFile = @"prefs.js";



        #region IBrowser Members

        public ProxySettings ProxySettings
        {
            get
            {
                logger.Trace(@"get ProxySettings");
                ProxySettings lProxySettings = null;

                // Every location is tried, and a later one that parses overwrites the result of an
                // earlier one, so the last folder with a usable profile wins; null is returned
                // when none does.
                foreach (var item in BROWSERLOCATION)
                {
                    var lMozillaConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), item);

                    var lMozillaProfilesPath = Path.Combine(lMozillaConfigPath, profilesFile);

                    if (File.Exists(lMozillaProfilesPath))
                    {
                        // Read outside the try below, so an I/O error on profiles.ini reaches the
                        // caller instead of being logged.
                        var lProfiles = File.ReadAllText(lMozillaProfilesPath);
                        try
                        {
                            var lMozillaProfileMatches = Regex.Matches(lProfiles, PROFILE_PARSE_EXP, RegexOptions.Multiline);

                            // чисто формально, нам не важно станратный это профиль или кастомный (дефолтый мы всегда создаем), поэтому берем первый (так и безопасней)
                            if (lMozillaProfileMatches.Count > 1)
                            {
                                // Requires at least two matched sections and reads only the one at
                                // index 1; the getter ignores every other section, while the
                                // setter visits them all.
                                var lMatch = lMozillaProfileMatches[1];
                                if (lMatch.Groups[@"profileValues"] != null)
                                {
                                    var lProfileValues = lMatch.Groups[@"profileValues"].Value;
                                    var lPathIsRelativeValue = GetProfileParameterValue(@"IsRelative", lProfileValues);
                                    var lPathValue = GetProfileParameterValue(@"Path", lProfileValues);

                                    // An absent Path key comes back as an empty string, so the
                                    // section is skipped and lProxySettings keeps its earlier
                                    // value.
                                    if (!string.IsNullOrEmpty(lPathValue))
                                    {
                                        //path=prefs/default.js
                                        lPathValue = Path.Combine(lPathValue.Replace('/', Path.DirectorySeparatorChar), configFile);

                                        // Example: Path=Profiles/a.default with IsRelative=1
                                        // becomes <config folder>\Profiles\a.default\prefs.js; any
                                        // other IsRelative value uses the path as written.
                                        var lPath = lPathIsRelativeValue == @"1" ? Path.Combine(lMozillaConfigPath, lPathValue) : lPathValue;

                                        var lFileValues = File.ReadAllText(lPath);

                                        var lNetworkProxyTypeString = GetConfigParameterValue(@"network.proxy.type", lFileValues);


                                        // network.proxy.type is 1 for manual proxies and 0 for none.
                                        bool lNetworkProxyEnabled = lNetworkProxyTypeString == @"1";

                                        // The same enabled flag, derived only from
                                        // network.proxy.type, is given to all four protocol
                                        // entries; a protocol with no address set stays null.
                                        lProxySettings = new ProxySettings();

                                        lProxySettings.HTTPProxy = GetProxyServerDesctiption(@"http", lNetworkProxyEnabled, lFileValues);
                                        lProxySettings.FTPProxy = GetProxyServerDesctiption(@"ftp", lNetworkProxyEnabled, lFileValues);
                                        lProxySettings.SecureProxy = GetProxyServerDesctiption(@"ssl", lNetworkProxyEnabled, lFileValues);
                                        lProxySettings.SocksProxy = GetProxyServerDesctiption(@"socks", lNetworkProxyEnabled, lFileValues);
                                    }

                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception while parsing or reading prefs.js, such as a missing
                            // file, is logged at debug level and the loop moves on to the next
                            // location.
                            logger.DebugException(@"Unable to get proxy settings", e);
                        }
                    }
                }

                return lProxySettings;
            }
            set
            {
                logger.Trace(@"set ProxySettings");

                // Every location is visited, and below every profile section with a Path, so all
                // found profiles receive the same settings; value must not be null, since
                // value.HTTPProxy is read without a check.
                foreach (var item in BROWSERLOCATION)
                {
                    string lMozillaConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), item);

                    string lMozillaProfilesPath = Path.Combine(lMozillaConfigPath, profilesFile);

                    if (File.Exists(lMozillaProfilesPath))
                    {
                        string lProfilesContent = File.ReadAllText(lMozillaProfilesPath);
                        try
                        {
                            //Config Profile matching pattern
                            MatchCollection lProfileMatches = Regex.Matches(lProfilesContent, PROFILE_PARSE_EXP, RegexOptions.Multiline);

                            //Gets/Sets Config profile values (absolute/relative path of config file, number of profiles etc.)
                            foreach (Match lProfileMatch in lProfileMatches)
                            {
                                if (lProfileMatch.Groups[@"profileValues"] != null)
                                {
                                    var lProfileValues = lProfileMatch.Groups[@"profileValues"].Value;
                                    var lPathIsRelativeValue = GetProfileParameterValue(@"IsRelative", lProfileValues);
                                    var lPathValue = GetProfileParameterValue(@"Path", lProfileValues);

                                    if (!string.IsNullOrEmpty(lPathValue))
                                    {
                                        //path=prefs/default.js
                                        lPathValue = Path.Combine(lPathValue.Replace('/', Path.DirectorySeparatorChar), configFile);

                                        lPathValue = lPathIsRelativeValue == @"1" ? Path.Combine(lMozillaConfigPath, lPathValue) : lPathValue;

                                        var lFileContent = File.ReadAllText(lPathValue);

                                        // network.proxy.type follows HTTPProxy.Enabled alone; when
                                        // HTTPProxy is null no line is changed, yet the file is
                                        // still written back with its old content.
                                        if (value.HTTPProxy != null)
                                        {
                                            //пручтановка параметров прокси серверов
                                            //первый обобщенный параметр, определяющий то, NetworkProxyType, как будут установлены параметры прокси
                                            //1 - параметры будут индивидуальны для каждого типа, 0 - нет прокси
                                            lFileContent = SetConfigParameterValue(@"network.proxy.type", value.HTTPProxy.Enabled ? @"1" : @"0", lFileContent);

                                            //параметры каждого сокрктнного типа схемы подключения
                                            lFileContent = SetProxyServerDesctiption(@"http", value.HTTPProxy, lFileContent);
                                            // A null FTPProxy, SecureProxy or SocksProxy leaves
                                            // that protocol's existing lines untouched.
                                            lFileContent = SetProxyServerDesctiption(@"ftp", value.FTPProxy, lFileContent);
                                            lFileContent = SetProxyServerDesctiption(@"ssl", value.SecureProxy, lFileContent);
                                            lFileContent = SetProxyServerDesctiption(@"socks", value.SocksProxy, lFileContent);
                                        }

                                        File.WriteAllText(lPathValue, lFileContent);
                                    }

                                }
                            }
                        }
                        catch (ArgumentException e)
                        {
                            // Only ArgumentException is caught here; I/O errors from reading or
                            // writing prefs.js propagate to the caller.
                            logger.DebugException(@"Unable to set proxy settings", e);
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Reads network.proxy.&lt;protocol&gt; and network.proxy.&lt;protocol&gt;_port, returns
        /// null when the address is absent or empty, strips the quotes the regex keeps, and leaves
        /// Port unset when the port text is not an integer. Example: "proxy.local" with 3128 gives
        /// Address proxy.local and Port 3128.
        /// </summary>
        private ProxyServerDescription GetProxyServerDesctiption(string proxyProtocol, bool enabled, string configContent)
        {
            logger.Trace(@"GetProxyServerDesctiption");
            ProxyServerDescription lResult;

            var lAddress = GetConfigParameterValue(string.Format(@"network.proxy.{0}", proxyProtocol), configContent);
            var lPort = GetConfigParameterValue(string.Format(@"network.proxy.{0}_port", proxyProtocol), configContent);

            if (!string.IsNullOrEmpty(lAddress))
            {
                int lIPort;

                if (int.TryParse(lPort, out lIPort))
                {
                    lResult = new ProxyServerDescription() { Enabled = enabled, Address = lAddress.Replace(@"""", ""), Port = lIPort };
                }
                else
                {
                    lResult = new ProxyServerDescription() { Enabled = enabled, Address = lAddress.Replace(@"""", "") };
                }
            }
            else
            {
                lResult = null;
            }

            return lResult;
        }

        /// <summary>
        /// Returns the value of the first key=value line whose key matches parameterName, or an
        /// empty string when none does, because a failed match still yields a group whose value is
        /// empty.
        /// </summary>
        private string GetProfileParameterValue(string parameterName, string profileValues)
        {
            logger.Trace(@"GetProfileParameterValue");
            Match lMatch = Regex.Match(profileValues, string.Format(VALUE_PARSE_TEMPLATE, parameterName), RegexOptions.Multiline);
            if (lMatch.Groups[@"value"] != null)
            {
                return lMatch.Groups[@"value"].Value;
            }

            return null;
        }

        private string SetProxyServerDesctiption(string proxyProtocol, ProxyServerDescription proxyDescription, string configContent)
        {
            logger.Trace(@"SetProxyServerDesctiption");
            string lResult;

            if (proxyDescription != null)
            {
                lResult = SetConfigParameterValue(string.Format(@"network.proxy.{0}", proxyProtocol), @"""" + proxyDescription.Address + @"""", configContent);
                lResult = SetConfigParameterValue(string.Format(@"network.proxy.{0}_port", proxyProtocol), proxyDescription.Port.ToString(), lResult);
            }
            else
            {
                lResult = configContent;
            }

            return lResult;
        }

        /// <summary>
        /// Replaces every occurrence of the existing user_pref(...) text, or appends a new line
        /// ending in ';' when the preference is not set.
        /// </summary>
        private string SetConfigParameterValue(string parameterName, string parameterValue, string configValues)
        {
            logger.Trace(@"SetConfigParameterValue");
            string lResult;

            string lNewParameter = string.Format(SETTINGS_PARAMETER_TEMPLATE, parameterName, parameterValue);

            // The plain Contains test can succeed where the regex fails, for example when only
            // network.proxy.http_port exists while network.proxy.http is being set; that case also
            // appends a new line.
            if (configValues.Contains(parameterName))
            {
                Match lMatch = Regex.Match(configValues, string.Format(SETTINGS_PARSE_TEMPLATE, parameterName), RegexOptions.Multiline);
                if (lMatch.Success)
                {
                    // Replace swaps every identical copy of the matched text, and the ';' after it
                    // stays in place because it lies outside the match.
                    lResult = configValues.Replace(lMatch.Value, lNewParameter);
                }
                else
                {
                    lResult = configValues + "\n" + lNewParameter + @";";
                }
            }
            else
            {
                lResult = configValues + "\n" + lNewParameter + @";";
            }

            return lResult;
        }

        /// <summary>
        /// Returns the raw value text, with quotes for string preferences, or an empty string when
        /// the preference is missing.
        /// </summary>
        private string GetConfigParameterValue(string parameterName, string configValues)
        {
            logger.Trace(@"GetConfigParameterValue");
            Match lMatch = Regex.Match(configValues, string.Format(SETTINGS_PARSE_TEMPLATE, parameterName), RegexOptions.Multiline);
            if (lMatch != null && lMatch.Groups[@"value"] != null)
            {
                return lMatch.Groups[@"value"].Value;
            }

            return null;
        }
    }
}
