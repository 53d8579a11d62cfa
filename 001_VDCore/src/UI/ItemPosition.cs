namespace VD.Core.UI
{
    /// <summary>
    /// Where a watermark is placed on the picture.
    /// </summary>
    public enum ItemPosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Center
    }
}
