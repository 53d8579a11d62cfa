using System.Net;
using System.Text.RegularExpressions;

namespace VD.Core.Integration
{
	/// <summary>
	/// An integration option that adds a site's log-in data to the requests sent to that site.
	/// </summary>
	public interface ISecurityIntegrator
	{
		/// <summary>
		/// Matches the URLs of the site this option signs requests for.
		/// </summary>
		Regex SiteUrlValidator { get; }

		void EmbedSecurityOptions(HttpWebRequest request);
	}
}
