using System;
using System.Collections.Generic;
using NLog;

namespace VD.Core
{
	/// <summary>
	/// Creates the protocol provider registered for a URL's scheme. The providers are registered
	/// once at start-up by HttpFtpProtocolExtension.InitProtocolHandlers.
	/// </summary>
	public static class ProtocolProviderFactory
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();
		private static Dictionary<string, Type> protocolHandlers = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// A later registration of the same scheme replaces the earlier one.
		/// </summary>
		public static void RegisterProtocolHandler(string scheme, Type providerType)
		{
			logger.Trace("RegisterProtocolHandler scheme={0} type={1}", scheme, providerType);
			lock (protocolHandlers)
			{
				protocolHandlers[scheme] = providerType;
			}
		}

		/// <summary>
		/// A new provider for the URL's scheme, or null when the URL has no registered scheme.
		/// </summary>
		public static IProtocolProvider GetProvider(string url)
		{
			logger.Trace("GetProvider url={0}", url);
			Uri uri;
			Type providerType;
			lock (protocolHandlers)
			{
				if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !protocolHandlers.TryGetValue(uri.Scheme, out providerType))
				{
					return null;
				}
			}
			return (IProtocolProvider)Activator.CreateInstance(providerType);
		}
	}
}
