/*
 * Sends one search to each chosen site searcher and merges their lists round-robin. Each site
 * string is matched by Name against a fixed static set of searchers, and a site with no match
 * contributes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VD.Core.Video.Search
{
    public static class VideoSearchManager
    {
        static IVideoSearcher[] videoSearchers = new IVideoSearcher[]{
                                                                        new YoutubeSearcher(),
                                                                        new CommonSearcher("video.google.com"),
                                                                        new CommonSearcher("video.yahoo.com"),
                                                                        new CommonSearcher("www.dailymotion.com")
                                                                     };
        public static IList<MovieInfo> SearchVideos(SearchType type, string criterion, int startIndex, int count, IList<string> sites)
        {
            IList<MovieInfo> res = new List<MovieInfo>();

            IList<MovieInfo>[] resListWithRounding = new IList<MovieInfo>[sites.Count];

            for (int i = 0; i < resListWithRounding.Length; i++)
            {
                IVideoSearcher searcher = videoSearchers.FirstOrDefault(s => s.Name == sites[i]);
                if (searcher != null)
                {
                    resListWithRounding[i] = searcher.SearchVideos(type, criterion, startIndex, count);
                }
            }

            int j = 0;
            bool isAddingItems;
            // Row j takes the j-th item of each list in site order, so lists of 3 and 1 items with
            // count 3 give A0, B0, A1. Count is checked only after a whole row, so with three
            // sites of two items and count 2 the result holds 3.
            do
            {
                isAddingItems = false;
                for (int i = 0; i < sites.Count; i++)
                {
                    if (resListWithRounding[i] != null && j < resListWithRounding[i].Count())
                    {
                        res.Add(resListWithRounding[i][j]);
                        isAddingItems = true;
                    }
                }
                j++;
            } while (res.Count < count && isAddingItems == true);

            return res;
        }
    }
}
