/*
 * Registers the HTTP/FTP protocol providers with ProtocolProviderFactory and builds their proxy
 * parameters from the application settings. InitProtocolHandlers maps both http and https to
 * HttpProtocolProvider and ftp to FtpProtocolProvider.
 */
using System;
using VD.Core.Common;

namespace VD.Core.Protocols {
    public class HttpFtpProtocolExtension {
        public string Name {
            get { return "HTTP/FTP"; }
        }

        public static void InitProtocolHandlers() {
            ProtocolProviderFactory.RegisterProtocolHandler("http", typeof(HttpProtocolProvider));
            ProtocolProviderFactory.RegisterProtocolHandler("https", typeof(HttpProtocolProvider));
            ProtocolProviderFactory.RegisterProtocolHandler("ftp", typeof(FtpProtocolProvider));
        }

        public static IHttpFtpProtocolParameters ProtocolParameters {
            get {
                // Each read builds a new parameters object from the current settings, so changes
                // made to the settings show up on the next access.
                var defaultProtocolParameters = new HttpFtpProtocolParametersSettingsProxy();
                var appSettings = ApplicationSettings.Instance;

                defaultProtocolParameters.UseProxy = appSettings.HttpProxyUse;
                // Address, port and credentials are copied only when the proxy is enabled and an
                // address is set; otherwise only the UseProxy flag is taken.
                if (appSettings.HttpProxyUse && !string.IsNullOrEmpty(appSettings.HttpProxy)) {
                    defaultProtocolParameters.ProxyAddress = appSettings.HttpProxy;
                    if (!string.IsNullOrEmpty(appSettings.HttpPort)) {
                        try {                            
                            // The port text is parsed as an integer. For example, "8080" gives
                            // 8080, while "abc" throws, and the empty catch leaves the port at its
                            // default.
                            defaultProtocolParameters.ProxyPort = Convert.ToInt32(appSettings.HttpPort);
                        } catch { }
                    }
                    defaultProtocolParameters.UseProxy = true;
                    // Credentials are copied only when a user name is set; the password is then
                    // copied even if it is empty.
                    if (!string.IsNullOrEmpty(appSettings.ProxyUser)) {
                        defaultProtocolParameters.ProxyUserName = appSettings.ProxyUser;
                        defaultProtocolParameters.ProxyPassword = appSettings.ProxyPassword;
                    }
                }

                return defaultProtocolParameters;
            }
        }

    }
}
