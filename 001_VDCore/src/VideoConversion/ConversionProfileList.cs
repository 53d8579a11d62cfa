using VD.Core.Common;

namespace VD.Core.VideoConversion
{
  /// <summary>
  /// Represents the profile list of Video Conversion
  /// </summary>
  public class ConversionProfileList : SerializableList<VideoConversionProfile>
  {
    #region Properties
    /// <summary>
    /// Tith of the profile list
    /// </summary>
    public string Title { get; set; }
    #endregion

    #region Constructors
    /// <summary>
    /// Default iniitializer
    /// </summary>
    public ConversionProfileList()
      : base()
    {
    }
    #endregion
  }
}
