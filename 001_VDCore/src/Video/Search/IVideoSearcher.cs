using System.Collections.Generic;

namespace VD.Core.Video.Search
{
    /// <summary>
    /// What a video search looks for.
    /// </summary>
    public enum SearchType
    {
        Title,
        Keyword,
        Playlist,
        Username,
        MyVideos,
        MyUploads,
        MyFavorites,
        MyPlaylists
    }

    /// <summary>
    /// Searches the videos of one site.
    /// </summary>
    public interface IVideoSearcher
    {
        string Name { get; }

        IList<MovieInfo> SearchVideos(SearchType type, string criterion, int startIndex, int count);
    }
}
