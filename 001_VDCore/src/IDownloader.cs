using System.Collections.Generic;

namespace VD.Core
{
    /// <summary>
    /// A download whose video can be fetched from several mirrors.
    /// </summary>
    public interface IDownloader
    {
        /// <summary>
        /// Resolves the video page again when the mirrors it gave may have expired.
        /// </summary>
        void VideoResourceInfoRenew();

        List<ResourceLocation> Mirrors { get; }

        ResourceLocation ResourceLocation { get; }
    }

    /// <summary>
    /// Chooses the mirror each new connection of a download uses.
    /// </summary>
    public interface IMirrorSelector
    {
        void Init(IDownloader downloader);

        ResourceLocation GetNextResourceLocation();
    }

    /// <summary>
    /// Splits the bytes of a remote file into the ranges of a segmented download.
    /// </summary>
    public interface ISegmentCalculator
    {
        CalculatedSegment[] GetSegments(int segmentCount, RemoteFileInfo remoteFileInfo);

        CalculatedSegment[] GetSegments(int segmentCount, long initialPosition, RemoteFileInfo remoteFileInfo);
    }
}
