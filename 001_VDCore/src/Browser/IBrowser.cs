namespace VD.Core.Browser
{
    /// <summary>
    /// A web browser whose proxy settings the program reads and writes.
    /// </summary>
    public interface IBrowser
    {
        ProxySettings ProxySettings { get; set; }
    }
}
