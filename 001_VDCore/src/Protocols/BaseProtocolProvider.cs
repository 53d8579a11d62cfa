/*
 * Creates web requests for a resource location and attaches proxy settings read from the shared
 * HTTP/FTP parameters. The static constructor runs once and lifts the per-host connection limit
 * for the whole process, so many parallel requests to one server are not queued.
 */
using System;
using System.Net;
using NLog;

namespace VD.Core.Protocols
{
	public class BaseProtocolProvider
	{
		private static Logger logger;

		static BaseProtocolProvider()
		{
			logger = LogManager.GetCurrentClassLogger();
			ServicePointManager.DefaultConnectionLimit = Int32.MaxValue;
		}

		public WebRequest GetRequest(ResourceLocation location)
		{
			WebRequest request = WebRequest.Create (new Uri(location.URL, location.DontEscape));
			request.Timeout = 3000;
			SetProxy (request);
			return request;
		}

		protected virtual void SetProxy(WebRequest request)
		{
			IHttpFtpProtocolParameters httpProtocolParameters = HttpFtpProtocolExtension.ProtocolParameters;
			if (httpProtocolParameters.UseProxy)
			{
				WebProxy proxy = new WebProxy(httpProtocolParameters.ProxyAddress, httpProtocolParameters.ProxyPort);
				proxy.BypassProxyOnLocal = httpProtocolParameters.ProxyByPassOnLocal;
				request.Proxy = proxy;
				if (!String.IsNullOrEmpty(httpProtocolParameters.ProxyUserName))
				{
					request.Proxy.Credentials = new NetworkCredential(
						httpProtocolParameters.ProxyUserName,
						httpProtocolParameters.ProxyPassword,
						httpProtocolParameters.ProxyDomain);
				}
			}
			else
			{
				// A null proxy means no proxy at all, not even the system default.
				request.Proxy = null;
			}

		}
	}
}
