namespace VD.Core.Common
{
    /// <summary>
    /// The TV standard a DVD is made for.
    /// </summary>
    public enum VideoFormat
    {
        PAL,
        NTSC
    }
}
