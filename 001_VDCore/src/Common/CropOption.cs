namespace VD.Core.Common
{
    /// <summary>
    /// How the picture of a conversion is cropped.
    /// </summary>
    public enum CropOption
    {
        Auto,
        Manual,
        Disabled
    }
}
