/*
 * Searches YouTube through the Google GData client and maps feed entries to MovieInfo.
 * SearchVideos builds the query and request settings, using the username and password of an
 * authorizable YouTubeIntegrationOption from ApplicationSettings when one exists. It then sets the
 * feed address and filters by SearchType. Search<T> rejects the account-only types without
 * credentials, applies paging and fetches a video or playlist feed. It converts entries one by one
 * and skips those that fail. Each playlist result costs one more request for its members, used
 * only to find a thumbnail.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Google.GData.YouTube;
using Google.YouTube;
using Google.GData.Client;
using VD.Core.Integration;
using Google.GData.Extensions.MediaRss;
using NLog;
using System.Text.RegularExpressions;
using System.Linq;

namespace VD.Core.Video.Search
{
    class YoutubeSearcher : IVideoSearcher
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        #region IVideoSearcher Members

        public string Name
        {
            // This value is what VideoSearchManager compares site strings against.
            get { return "youtube.com"; }
        }

        public IList<MovieInfo> SearchVideos(SearchType type, string criterion, int startIndex, int count)
        {
            logger.Trace("SearchVideos");

            IList<MovieInfo> res = new List<MovieInfo>();

            YouTubeQuery query = new YouTubeQuery(YouTubeQuery.DefaultVideoUri);
            // SafeSearch None asks the service for unfiltered results.
            query.SafeSearch = YouTubeQuery.SafeSearchValues.None;

            // Uses the first stored option of that type. With none, or with one that is not
            // authorizable, requests are anonymous and the account-only search types fail in
            // Search<T>.
            CommonIntegrationOption youTubeIntegrationOption = ApplicationSettings.Instance.IntegrationOptions.Values.FirstOrDefault((io) => io is YouTubeIntegrationOption);
            bool isAuthorizable = ((youTubeIntegrationOption != null) && ((YouTubeIntegrationOption)youTubeIntegrationOption).IsAuthorizable);

            YouTubeRequestSettings settings;
            if (isAuthorizable == false)
            {
                settings = new YouTubeRequestSettings(
                    "TelmeLin",
                    "YOUR_YOUTUBE_DEVELOPER_KEY");
            }
            else
            {
                settings = new YouTubeRequestSettings(
                    "TelmeLin",
                    "YOUR_YOUTUBE_DEVELOPER_KEY",
                    ((YouTubeIntegrationOption)youTubeIntegrationOption).Username,
                    ((YouTubeIntegrationOption)youTubeIntegrationOption).Password);
            }

            YouTubeRequest request = new YouTubeRequest(settings);
            // A SearchType without a case leaves the result empty.
            switch (type)
            {
                case SearchType.Keyword:
                    query.Query = criterion;
                    Search<Google.YouTube.Video>(query, request, res, startIndex, count, isAuthorizable, false);
                    break;
                // A criterion counts as a playlist id only if it is all digits and uppercase
                // letters with some digit directly followed by a letter. 4F2A is an id, while
                // MUSIC and ab12 are searched as playlist keywords.
                case SearchType.Playlist:
                    //playlist with criterion playlistId
                    if (!Regex.Match(criterion, @"\A[0-9A-Z]*[0-9][A-Z][0-9A-Z]*\z").Success)
                    {
                        // search playlists if not id
                        query.Uri = new Uri("http://gdata.youtube.com/feeds/api/playlists/snippets");
                        query.Query = criterion;
                        Search<Playlist>(query, request, res, startIndex, count, isAuthorizable, false);
                    }
                    else
                    {
                        query.Uri = new Uri("http://gdata.youtube.com/feeds/api/playlists/" + criterion);
                        Search<Google.YouTube.Video>(query, request, res, startIndex, count, isAuthorizable, false);
                    }
                    break;
                // The default video feed is kept; only the author filter narrows it.
                case SearchType.Username:
                    //videos with criterion Username
                    query.Author = criterion;
                    Search<Google.YouTube.Video>(query, request, res, startIndex, count, isAuthorizable, false);
                    break;
                case SearchType.MyVideos:
                    //videos with criterion query and author=me
                    query.Uri = new Uri("http://gdata.youtube.com/feeds/api/users/default/uploads");
                    // Combines the text filter with the signed-in user's uploads feed, so it needs
                    // credentials.
                    query.Query = criterion;
                    Search<Google.YouTube.Video>(query, request, res, startIndex, count, isAuthorizable, true);
                    break;
                case SearchType.MyUploads:
                    //videos with author=me:
                    query.Uri = new Uri("http://gdata.youtube.com/feeds/api/users/default/uploads");
                    // No text filter applies here: the criterion is ignored, and uploads are
                    // sorted by publish date.
                    query.OrderBy = "published";
                    Search<Google.YouTube.Video>(query, request, res, startIndex, count, isAuthorizable, true);
                    break;
                case SearchType.MyFavorites:
                    //favorites of authorized user
                    query.Uri = new Uri("http://gdata.youtube.com/feeds/api/users/default/favorites?v=2");
                    Search<Google.YouTube.Video>(query, request, res, startIndex, count, isAuthorizable, true);
                    break;
                case SearchType.MyPlaylists:
                    //Playlist of authorized user
                    query.Uri = new Uri("http://gdata.youtube.com/feeds/api/users/default/playlists");
                    Search<Playlist>(query, request, res, startIndex, count, isAuthorizable, true);
                    break;
            }
            return res;
        }

        /// <summary>
        /// T only selects a branch, and any type other than Playlist or Video fetches nothing.
        /// Entries are appended to the caller's res, so they add to whatever it already holds.
        /// </summary>
        private void Search<T>(YouTubeQuery query, YouTubeRequest request, IList<MovieInfo> res, int startIndex, int count, bool isAuthorizable, bool isAuthorizationRequired)
        {
            logger.Trace("Search<T>");

            if (isAuthorizationRequired && !isAuthorizable)
            {
                throw new TelmeLinException(WPFLocalization.LocExtension.GetString("IntegrationLogInRequired"));
            }

            query.StartIndex = startIndex;
            query.NumberToRetrieve = count;

            try
            {
                // i wish i could write "case typeof(T)", but unable...
                if (typeof(T) == typeof(Playlist))
                {
                    Feed<Playlist> feed = request.Get<Playlist>(query);
                    foreach (Playlist list in feed.Entries)
                    {
                        try
                        {
                            // GetPlaylist issues a second request per playlist; if it or the
                            // mapping throws, only that playlist is dropped.
                            res.Add(GetMovieInfo(list, request.GetPlaylist(list)));
                        }
                        catch (Exception e)
                        {
                            logger.TraceException("Youtube playlist parse exception", e);
                        }
                    }
                }
                else if (typeof(T) == typeof(Google.YouTube.Video))
                {
                    Feed<Google.YouTube.Video> feed = request.Get<Google.YouTube.Video>(query);
                    foreach (Google.YouTube.Video video in feed.Entries)
                    {
                        try
                        {
                            res.Add(GetMovieInfo(video));
                        }
                        catch (Exception e)
                        {
                            logger.TraceException("Youtube video parse exception", e);
                        }
                    }
                }
            }
            catch (GDataRequestException exc)
            {
                // Only this exact response body becomes the localized authorization error. Any
                // other request error is rethrown by throw, which keeps its stack trace.
                if (exc.ResponseString == "Error=BadAuthentication\n")
                {
                    throw new TelmeLinException(WPFLocalization.LocExtension.GetString("AuthorizationFailed"), exc);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The watch-page address is rewritten from the short form without www to the www watch
        /// form, and other forms pass through. The first thumbnail is used, and EmbedUrl stays null
        /// when there is no media content or the content is an rtsp stream.
        /// </summary>
        private MovieInfo GetMovieInfo(Google.YouTube.Video youtubeVideo)
        {
            logger.Trace("GetMovieInfo Google.YouTube.Video");

            return new MovieInfo
            {
                Description = youtubeVideo.Description,
                VideoName = youtubeVideo.Title,
                LinkUrl = youtubeVideo.WatchPage.AbsoluteUri.Replace("http://youtube.com/?v=", "http://www.youtube.com/watch?v="),
                ThumnailUrl = youtubeVideo.Thumbnails != null && youtubeVideo.Thumbnails.Count > 0 ? youtubeVideo.Thumbnails[0].Url : null,
                EmbedUrl = ((youtubeVideo.Media != null && youtubeVideo.Media.Content != null && !youtubeVideo.Media.Content.Url.StartsWith("rtsp://")) ? youtubeVideo.Media.Content.Url : null)
            };
        }

        private MovieInfo GetMovieInfo(Playlist youtubePlaylist, Feed<PlayListMember> playlistVideos)
        {
            logger.Trace("GetMovieInfo Google.YouTube.Playlist");

            // The thumbnail comes from the first member that has one; with no members, or none
            // with thumbnails, the playlist has no thumbnail.
            if (playlistVideos != null && playlistVideos.TotalResults > 0)
            {
                PlayListMember firstWithThubnail = playlistVideos.Entries.FirstOrDefault((m) => m.Thumbnails.Count > 0);

                return new MovieInfo
                {
                    Description = youtubePlaylist.Summary,
                    VideoName = youtubePlaylist.Title,
                    GroupID = GetPlayListID(youtubePlaylist.Id),
                    ThumnailUrl = (firstWithThubnail != null && firstWithThubnail.Thumbnails != null) ? firstWithThubnail.Thumbnails[0].Url : null
                };
            }
            else
            {
                return new MovieInfo
                {
                    Description = youtubePlaylist.Summary,
                    VideoName = youtubePlaylist.Title,
                    GroupID = GetPlayListID(youtubePlaylist.Id)
                };
            }
        }

        private string GetPlayListID(string entityId)
        {
            logger.Trace("GetPlayListID");

            // snippet: is checked first, so an id holding both markers uses the snippet segment.
            // The segment ends at the next ':' as TextUtil.JustAfter extracts it, and an id with
            // neither marker gives an empty GroupID.
            if (entityId.Contains("snippet:"))
            {
                return TextUtil.JustAfter(entityId, "snippet:", ":");
            }
            else if (entityId.Contains("playlist:"))
            {
                return TextUtil.JustAfter(entityId, "playlist:", ":");
            }
            else
            {
                return string.Empty;
            }
        }
        #endregion
    }
}
