/*
 * Checks that the FireFox class reads and writes proxy preferences in a Firefox profile laid out
 * under the temporary per-user folder that TestData sets up. WriteProfile creates profiles.ini and
 * a single prefs.js. Each test then builds a FireFox, sets ProxySettings and reads them back, so a
 * value counts only if it survives the round trip through prefs.js.
 */
using System;
using System.IO;
using VD.Core.Browser;
using Xunit;

namespace VDCore.Tests
{
    public class FireFoxTests
    {
        /// <summary>
        /// Lays a Firefox profile under the temporary ApplicationData the way FireFox.cs finds it
        /// and returns the path of its prefs.js.
        /// </summary>
        private static string WriteProfile(string prefs)
        {
            // Touching TestData.Root runs its static constructor, which redirects the per-user
            // folders before ApplicationData is resolved on the next line.
            Assert.NotNull(TestData.Root);
            string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox");
            // Stops the test before anything is written if ApplicationData did not land under the
            // temporary root.
            Assert.StartsWith(TestData.Root, config);
            string profile = Directory.CreateDirectory(Path.Combine(config, "Profiles", "test.default")).FullName;
            // A single relative profile marked Default, whose Path is taken against the Mozilla
            // folder, so it points at the profile folder made above.
            File.WriteAllText(Path.Combine(config, "profiles.ini"),
                "[General]\nStartWithLastProfile=1\n\n[Profile0]\nName=default\nIsRelative=1\nPath=Profiles/test.default\nDefault=1\n");
            File.WriteAllText(Path.Combine(profile, "prefs.js"), prefs);
            return Path.Combine(profile, "prefs.js");
        }

        [Fact]
        public void ProxyIsReadFromTheProfileWrittenAndReadBack()
        {
            // With share_proxy_settings false and type 1 (manual), only the HTTP proxy is set, so
            // the read should give an enabled HTTP proxy and no FTP proxy.
            string prefs = WriteProfile("user_pref(\"network.proxy.http\", \"old.example\");\nuser_pref(\"network.proxy.http_port\", 3128);\n" +
                "user_pref(\"network.proxy.share_proxy_settings\", false);\nuser_pref(\"network.proxy.type\", 1);\n");
            FireFox browser = new FireFox();

            ProxySettings settings = browser.ProxySettings;
            Assert.Equal("old.example:3128", settings.HTTPProxy.ToString());
            Assert.True(settings.HTTPProxy.Enabled);
            Assert.Null(settings.FTPProxy);

            browser.ProxySettings = new ProxySettings { HTTPProxy = new ProxyServerDescription("new.example:8080") { Enabled = true } };
            settings = browser.ProxySettings;
            Assert.Equal("new.example:8080", settings.HTTPProxy.ToString());
            // After the write, the type entry still holds 1, matching the Enabled proxy that was
            // set.
            Assert.Contains("user_pref(\"network.proxy.type\", 1);", File.ReadAllText(prefs));
        }

        [Fact]
        public void ProxyIsWrittenWhenItsNameOccursOnlyAsThePrefixOfAnotherPreference()
        {
            // Only network.proxy.http_port exists, and its name begins with network.proxy.http, so
            // the writer must add the host entry instead of taking the port line for it.
            WriteProfile("user_pref(\"network.proxy.http_port\", 3128);\n");
            FireFox browser = new FireFox();

            browser.ProxySettings = new ProxySettings { HTTPProxy = new ProxyServerDescription("new.example:8080") };

            Assert.Equal("new.example:8080", browser.ProxySettings.HTTPProxy.ToString());
        }

        [Fact]
        public void EachSchemeIsWrittenWithItsOwnProxy()
        {
            WriteProfile("user_pref(\"network.proxy.type\", 0);\n");
            FireFox browser = new FireFox();

            // Each scheme gets a distinct host and port, so a value written into another scheme's
            // preference shows up on read-back.
            browser.ProxySettings = new ProxySettings { HTTPProxy = new ProxyServerDescription("web.example:8080"), FTPProxy = new ProxyServerDescription("files.example:2121"),
                SecureProxy = new ProxyServerDescription("secure.example:8443"), SocksProxy = new ProxyServerDescription("socks.example:1080") };

            ProxySettings settings = browser.ProxySettings;
            Assert.Equal("web.example:8080", settings.HTTPProxy.ToString());
            Assert.Equal("files.example:2121", settings.FTPProxy.ToString());
            Assert.Equal("secure.example:8443", settings.SecureProxy.ToString());
            Assert.Equal("socks.example:1080", settings.SocksProxy.ToString());
        }
    }
}
