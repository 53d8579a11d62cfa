/*
 * Checks a proxy configuration by fetching a fixed test URL through an HttpProtocolProvider
 * subclass that applies the parameters passed to its constructor. Success means the response body
 * matches the expected text exactly.
 */
using System;
using System.Text;
using System.Net;

namespace VD.Core.Protocols {
    public class HttpTestProtocolProvider : HttpProtocolProvider {
        /// <summary>
        /// The comparison is exact, so a body such as "1" followed by a newline counts as a
        /// failure.
        /// </summary>
        private const String EXPECTED_TEST_RESULT = "1";
        private static ResourceLocation TEST_URL = new ResourceLocation("http://proxytest.example/proxy");

        #region Ctor
        public HttpTestProtocolProvider(IHttpFtpProtocolParameters testProxySettings)
            : base() {
                ProxySettings = testProxySettings;
        }
        #endregion //Ctor

        public IHttpFtpProtocolParameters ProxySettings { get; set; }

        public bool TestProxy() {            
            String result = GetData(TEST_URL);
            return result == EXPECTED_TEST_RESULT;
        }

        #region HttpProtocolProvider Members
        /// <summary>
        /// Uses the constructor's settings for each request. When UseProxy is false, Proxy is set
        /// to null, so the request goes out directly without any default proxy.
        /// </summary>
        protected override void SetProxy(WebRequest request) {
            if (ProxySettings.UseProxy) {
                var proxy = new WebProxy(ProxySettings.ProxyAddress, ProxySettings.ProxyPort);
                proxy.BypassProxyOnLocal = ProxySettings.ProxyByPassOnLocal;

                request.Proxy = proxy;

                if (!String.IsNullOrEmpty(ProxySettings.ProxyUserName)) {
                    // Credentials, including the domain, are attached only when a user name is
                    // given.
                    request.Proxy.Credentials = new NetworkCredential(ProxySettings.ProxyUserName, ProxySettings.ProxyPassword, ProxySettings.ProxyDomain);
                }
            } else {
                request.Proxy = null;
            }
        }

        public override string GetData(ResourceLocation rl) {

            String content = null;
            String contentType;
            var httpStream = CreateStream(rl, 0, 0, out contentType);
            //detect encoding
            String charset = TextUtil.JustAfter(contentType, "charset=", ";");
            Encoding encoding = null;
            try {
                // Encoding.GetEncoding throws for a null or unknown name; the catch then leaves
                // encoding null, so the reader below falls back to its default UTF-8 decoding with
                // byte-order-mark detection.
                encoding = Encoding.GetEncoding(charset);
            } catch { encoding = null; }
            // Disposing the reader also closes the underlying response stream once the whole body
            // has been read.
            using (var streamReader = encoding != null ? new System.IO.StreamReader(httpStream, encoding) : new System.IO.StreamReader(httpStream)) {
                content = streamReader.ReadToEnd();
            }
            return content;
        }
        #endregion //HttpProtocolProvider Members         

    }
}
