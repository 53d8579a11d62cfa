namespace VD.Core
{
    /// <summary>
    /// The quality a conversion profile prefers; larger is better.
    /// </summary>
    public enum VideoQuality
    {
        Low = 1,
        Normal = 100,
        High = 1000
    }

    /// <summary>
    /// The container of a video stream; a member's name is the file extension.
    /// </summary>
    public enum VideoStreamTypes
    {
        FLV,
        MP4,
        WebM,
        ThreeGP
    }
}
