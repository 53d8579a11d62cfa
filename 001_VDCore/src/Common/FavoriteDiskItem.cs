namespace VD.Core.Common
{
    /// <summary>
    /// One entry of ApplicationSettings.FavoriteDiskLocations, stored in config.xml.
    /// </summary>
    public class FavoriteDiskItem
    {
    }
}
