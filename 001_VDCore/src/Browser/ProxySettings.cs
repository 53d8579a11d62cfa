namespace VD.Core.Browser
{
    /// <summary>
    /// A browser's proxy for each kind of connection; null where none is set.
    /// </summary>
    public class ProxySettings
    {
        public ProxyServerDescription HTTPProxy { get; set; }
        public ProxyServerDescription FTPProxy { get; set; }
        public ProxyServerDescription SecureProxy { get; set; }
        public ProxyServerDescription SocksProxy { get; set; }
    }
}
