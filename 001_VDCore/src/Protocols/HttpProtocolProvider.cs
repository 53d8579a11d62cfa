/*
 * Fetches pages and byte streams over HTTP for the downloaders built on it. CreateRequest starts
 * from the base GetRequest and adds cookies or integrator security, credentials, custom headers
 * and, last, browser-like headers with any POST body. GetData reads a whole response as text in
 * the charset named by its content type and keeps non-POST results in a shared cache. CreateStream
 * and GetRemoteResource return the response stream itself, and GetRemoteResource also returns file
 * details. Locations that ask for integration options without a matching integrator share one
 * static cookie container.
 */
using System;
using System.Net;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Xml.XPath;
using System.Text;
using System.Reflection;
using NLog;
using WPFLocalization;

namespace VD.Core.Protocols
{
	public class HttpProtocolProvider : BaseProtocolProvider, IProtocolProvider
	{
		private const string HEADER_CONTENT_ENCODING = "Content-Encoding";
		private const string HEADER_CONTENT_GZIP = "gzip";
		private const string HEADER_CONTENT_DEFLATE = "deflate";

		private static Logger logger = LogManager.GetCurrentClassLogger();
		private static CookieContainer localHttpCookieContainer = new CookieContainer();

		static HttpProtocolProvider()
		{
			logger.Trace("Init HttpProtocolProvider");
			// Replaces the process-wide certificate callback; a server certificate is accepted
			// only when the platform reported no policy errors.
			ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(certificateCallBack);
		}
		
		private static bool certificateCallBack(
			object sender,
			System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			System.Security.Cryptography.X509Certificates.X509Chain chain,
			System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		private void FillCredentials(HttpWebRequest request, ResourceLocation rl)
		{
			logger.Trace("FillCredentials");
			if (rl.Authenticate) {
				string login = rl.Login;
				string domain = string.Empty;
				int index = login.IndexOf('\\');
				if (index >= 0)
				{
					domain = login.Substring(0, index);
					login = login.Substring(index + 1);
				}

				NetworkCredential credential = new NetworkCredential(login, rl.Password);
				credential.Domain = domain;
				request.Credentials = credential;
			}
		}

		private void FillHeaders(HttpWebRequest request, ResourceLocation rl)
		{
			if (rl.Headers != null && rl.Headers.Count > 0) {
				foreach (string key in rl.Headers.Keys) {
					request.Headers.Add(key, rl.Headers[key]);
				}
			}
		}
		
		public virtual string GetData(ResourceLocation rl) 
		{
			logger.Trace("GetPageData rl={0}", rl.URL);
			// The cache is keyed by the raw URL, not the normalized one, and an empty cached value
			// counts as a miss. A request with post data is neither answered from it nor stored.
			bool isPost = rl.PostDataRequest != null || !string.IsNullOrEmpty(rl.PostData);
			string result = isPost ? null : HttpRequestCache.Instance.Get(rl.URL);
			if (string.IsNullOrEmpty(result)) {
				string contentType;
				Stream stream = CreateStream(rl, 0, 0, out contentType);

				// The charset is cut from the content type, e.g. "text/html; charset=utf-8" gives
				// "utf-8"; when GetEncoding throws for a missing or unknown name, the reader falls
				// back to its own default encoding.
				string charset = TextUtil.JustAfter(contentType, "charset=", ";");
				Encoding enc = null;
				try {
					enc = Encoding.GetEncoding(charset);
				} catch {
					enc = null;
				}

				using (StreamReader reader = enc != null ? new StreamReader(stream, enc) : new StreamReader(stream)) {
					result = reader.ReadToEnd();
				}
				if (!string.IsNullOrEmpty(result)) {
					if (!isPost) {
						HttpRequestCache.Instance.Add(rl.URL, result);
					}
				} else {
					// An empty body ends up here as an exception, including the empty MemoryStream
					// that CreateStream returns after a failed request.
					throw new TelmeLinException(String.Format(LocExtension.GetString("UnableToGetDataFrom"), rl.URL));
				}
			}
			return result;
		}

		public virtual Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition)
		{
			string contentType;
			return CreateStream(rl, initialPosition, endPosition, out contentType);
		}

		public virtual HttpWebRequest CreateRequest(ResourceLocation rl, long initialPosition, long endPosition)
		{
			logger.Trace("CreateStream rl={0} initialPosition={1} endPosition={2}", rl, initialPosition, endPosition);

			HttpWebRequest request = (HttpWebRequest)GetRequest(rl);
			// The handler decompresses gzip and deflate bodies itself, so streams from
			// CreateStream are already plain.
			request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			// FillExtraData must stay after FillIntegrationData, FillCredentials and FillHeaders,
			// because it can open the request stream for POST, after which the request can no
			// longer be changed.
			FillIntegrationData(request, rl);
			FillCredentials(request, rl);
			FillHeaders(request, rl);
			FillExtraData(request, rl);

			// Position 0 sends no Range header. A positive end gives a closed range, e.g. 100 and
			// 199 request bytes=100-199; an end of 0 or less asks for everything from the start
			// position on.
			if (initialPosition != 0) {
				if (endPosition <= 0) {
					request.AddRange(initialPosition);
				} else {
					request.AddRange("bytes", initialPosition, endPosition);
				}
			}

			return request;
		}

		public virtual Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition, out string contentType)
		{
			logger.Trace("CreateStream rl={0} initialPosition={1} endPosition={2}", rl, initialPosition, endPosition);
			HttpWebRequest request = CreateRequest(rl, initialPosition, endPosition);

			try
			{
				WebResponse response = request.GetResponse();
				Stream result = response.GetResponseStream();
				contentType = response.ContentType;
				return result;
			}
			catch (Exception ex)
			{
				// Any response failure, an HTTP error status included, is logged and turned into
				// an empty stream with a null content type. Failures while building the request,
				// such as writing POST data, happen before the try and still propagate.
				logger.TraceException("CreateStream", ex);
				contentType = null;
				return new MemoryStream();
			}
		}

		private void FillIntegrationData(HttpWebRequest request, ResourceLocation rl)
		{
			if (rl.UseIntegrationOptions)
			{
				Integration.ISecurityIntegrator securityIntegrator = GetSecurityIntegrator(rl);

				if (securityIntegrator != null)
				{
					securityIntegrator.EmbedSecurityOptions(request);
				}
				else
				{
					// Without a matching integrator the shared static container is used, so
					// cookies set by one response are sent with later requests.
					request.CookieContainer = localHttpCookieContainer;
				}
			}

			// Cookies without a domain are scoped to the location's server URL, since the
			// container needs a domain to store them.
			if (rl.Cookies.Count > 0)
			{
				if (request.CookieContainer == null)
					request.CookieContainer = new CookieContainer(rl.Cookies.Count);
				foreach (Cookie c in rl.Cookies)
				{
					if (!String.IsNullOrEmpty(c.Domain))
						request.CookieContainer.Add(c);
					else
						request.CookieContainer.Add(new Uri(rl.ServerURL), c);
				}
			}
		}

		public CookieContainer LocalHttpCookieContainer
		{
			get
			{
				return localHttpCookieContainer;
			}
			set
			{
				localHttpCookieContainer = value;
			}
		}

		private void FillExtraData(HttpWebRequest request, ResourceLocation rl)
		{
			// This 10-second timeout replaces the 3-second one set by GetRequest.
			request.Timeout = 10000;
			request.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; WOW64; Trident/4.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; MDDC)";
			request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip,deflate");
			request.ContentType = @"application/x-www-form-urlencoded";
			if (!String.IsNullOrEmpty(rl.Referer))
			{
				request.Referer = rl.Referer;
			}

			byte[] data = null;
			if (rl.PostDataRequest != null)
			{
				// The request text is form-encoded as request=<urlencoded>, with underscores also
				// escaped as %5F since UrlEncode leaves them as they are.
				data = System.Text.ASCIIEncoding.ASCII.GetBytes("request=" + HttpUtility.UrlEncode(rl.PostDataRequest).Replace("_", "%5F"));
			}
			else if (rl.PostData != null)
			{
				data = System.Text.ASCIIEncoding.ASCII.GetBytes(rl.PostData);
			}

			// An empty or absent body leaves the method as GET. ContentLength must be set before
			// GetRequestStream, because once the stream is open the request's headers can no
			// longer be changed.
			if (data != null && data.Length > 0)
			{
				request.Method = "POST";
				request.ContentLength = data.Length;
				Stream stream = request.GetRequestStream();
				stream.Write (data, 0, data.Length);
				stream.Close();
			}
		}

		public virtual RemoteFileInfo GetRemoteResource(ResourceLocation rl, out Stream stream)
		{
			logger.Trace("GetFileInfo rl={0}", rl);

			HttpWebRequest request = (HttpWebRequest)GetRequest(rl);
			FillCredentials(request, rl);
			FillHeaders(request, rl);
			FillIntegrationData(request, rl);
			FillExtraData(request, rl);
			// Unlike CreateStream, an error status here throws out of the method. No
			// AutomaticDecompression is set, so the Content-Encoding check below does the
			// decompressing.
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			RemoteFileInfo result = new RemoteFileInfo();
			result.MimeType = response.ContentType;
			result.LastModified = response.LastModified;
			result.FileSize = response.ContentLength;
			// Range support needs the server's Accept-Ranges value to equal "bytes", compared
			// case-insensitively, and the location's permission to use several downloads.
			result.AcceptRanges = string.Compare(response.Headers["Accept-Ranges"], "bytes", true) == 0 && rl.TryUseMultipleDownloads;
			try
			{
				string contentEncoding = response.Headers[HEADER_CONTENT_ENCODING];
				if (contentEncoding != null && contentEncoding.ToLower().Contains(HEADER_CONTENT_GZIP))
				{
					stream = new System.IO.Compression.GZipStream(response.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress);
				}
				else if (contentEncoding != null && contentEncoding.ToLower().Contains(HEADER_CONTENT_DEFLATE))
				{
					stream = new System.IO.Compression.DeflateStream(response.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress);
				}
				else stream = response.GetResponseStream();
			}
			catch (Exception ex)
			{
				logger.TraceException("CreateStream", ex);
				stream = new MemoryStream();
			}

			result.FileURL = rl.URL;
			return result;
		}

		public Integration.ISecurityIntegrator GetSecurityIntegrator(ResourceLocation resourceLocation)
		{
			Type typeISecurityIntegrator = typeof(Integration.ISecurityIntegrator);
			// Returns the first integration option that implements the security integrator
			// interface and whose site pattern matches the raw URL, or null when none does.
			return new List<Integration.CommonIntegrationOption>(ApplicationSettings.Instance.IntegrationOptions.Values).
				FirstOrDefault(io => typeISecurityIntegrator.IsInstanceOfType(io) &&
					((Integration.ISecurityIntegrator)io).SiteUrlValidator.IsMatch(resourceLocation.URL)) as Integration.ISecurityIntegrator;
		}
	}
}
