// Stand-in for the client of an outside IP-to-country service, which can't be had here: it
// knows no address and no country, so Utils.Country falls back to the current region.
namespace VD.Core
{
    public static class Ip2coutry
    {
        public static string PublicIpAddress
        {
            get { return null; }
        }

        public static string Ip2Country(string ip)
        {
            return null;
        }
    }
}
