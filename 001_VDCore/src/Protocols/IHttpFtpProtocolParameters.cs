namespace VD.Core.Protocols
{
	/// <summary>
	/// The proxy settings HTTP and FTP requests are sent with.
	/// </summary>
	public interface IHttpFtpProtocolParameters
	{
		bool UseProxy { get; }
		string ProxyAddress { get; }
		int ProxyPort { get; }
		bool ProxyByPassOnLocal { get; }
		string ProxyUserName { get; }
		string ProxyPassword { get; }
		string ProxyDomain { get; }
	}

	/// <summary>
	/// The proxy settings copied from ApplicationSettings, or given for a proxy test.
	/// </summary>
	public class HttpFtpProtocolParametersSettingsProxy : IHttpFtpProtocolParameters
	{
		public bool UseProxy { get; set; }
		public string ProxyAddress { get; set; }
		public int ProxyPort { get; set; }
		public bool ProxyByPassOnLocal { get; set; }
		public string ProxyUserName { get; set; }
		public string ProxyPassword { get; set; }
		public string ProxyDomain { get; set; }
	}
}
