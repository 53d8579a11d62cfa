using NLog;
using VD.Core.Video;
using System;
using System.Linq;

namespace VD.Core
{
  /// <summary>
  /// Defines the mirror selector that sequentially selects a resource form the list of mirrors
  /// </summary>
  public class SequentialMirrorSelector : IMirrorSelector
  {
    #region Fields
    /// <summary>
    /// Mirrors are handed out in order and wrap back to the first one.
    /// </summary>
    private IDownloader downloader;
    private int queryMirrorCount = 0;
    #endregion

    #region Methods
    /// <summary>
    /// Inits a mirror selector by the specified downloader
    /// </summary>
    /// <param name="downloader">The downloader for initilization mirror selector</param>
    public void Init(IDownloader downloader)
    {
      // A new downloader always starts from its first mirror.
      queryMirrorCount = 0;
      this.downloader = downloader;
    }

    /// <summary>
    /// Gets a resource location to download the video
    /// </summary>
    /// <returns>Resource Location that should be used to download the video</returns>
    public ResourceLocation GetNextResourceLocation()
    {
      // Mirror info is refreshed first, so the list can shrink between calls. That is why the
      // index is checked before it is used.
      downloader.VideoResourceInfoRenew();

      if (downloader.Mirrors == null || downloader.Mirrors.Count == 0) // there are no mirrors for the downloader
      {
        return downloader.ResourceLocation;
      }

      ResourceLocation location;

      // The lock makes the bounds check and the increment one step for callers that share this
      // selector.
      lock (downloader.Mirrors)
      {
        if (queryMirrorCount >= downloader.Mirrors.Count)
        {
          queryMirrorCount = 0;
        }

        location = downloader.Mirrors[queryMirrorCount++];
      }

      return location;
    }
    #endregion
  }
}
