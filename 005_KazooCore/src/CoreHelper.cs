/*
 * Static helpers: suffix checks on navigated registration page URLs, reading and rewriting the
 * "size" query parameter of a URL, and expanding group breakpoints into a per-item group index.
 */
using ohLog;
using CyreTro.Os.App;
using CyreTro.Xen;
using MvvmCross.Platform;
using MvvmCross.Platform.IoC;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kazoo.Core
{
    public class CoreHelper
    {
        public static Boolean IsRegistrationOnFinishedPage(String aNavigatedUrl)
        {
            // The suffix match ignores case; a null URL throws instead of returning false.
            return (aNavigatedUrl.ToLower().EndsWith("thanks") ||
                aNavigatedUrl.ToLower().EndsWith("thanks-studio-master") ||
                aNavigatedUrl.ToLower().EndsWith("thanks-tidal-already-claimed") ||
                aNavigatedUrl.ToLower().EndsWith("thanks-tidal") ||
                aNavigatedUrl.ToLower().EndsWith("maybe-later"));
        }

        public static String GetSize(String aUrl)
        {
            try
            {
                // Returns null when the URL has no query, has no size parameter or cannot be
                // parsed. A relative URL makes the Uri constructor throw, and the error is logged
                // through the resolved IModel.
                var uri = new Uri(aUrl);
                if (uri.Query.Length > 0)
                {
                    var query = Lri.ParseQuery(uri.Query.Substring(1));
                    if (query.ContainsKey("size"))
                    {
                        return query["size"];
                    }
                }
            }
            catch (Exception e)
            {
                Mvx.Resolve<IModel>().Log.Write("CoreHelper.GetSize Error - " + e.Message + " " + aUrl);
                return null;
            }
            return null;
        }

        public static String AppendSize(String aUrl, uint? aSize, Boolean aForceSize)
        {
            if (aSize == null)
            {
                return aUrl;
            }

            String result = aUrl;
            try
            {
                var uri = new Uri(aUrl);
                // Only URLs that already have a query are changed, so a URL without one comes back
                // unchanged even when aForceSize is true. With a query present, aForceSize adds
                // size even when it was absent.
                if (uri.Query.Length > 0)
                {
                    var query = Lri.ParseQuery(uri.Query.Substring(1));

                    Boolean updated = false;

                    if (query.ContainsKey("size") || aForceSize)
                    {
                        query["size"] = aSize.ToString();
                        updated = true;
                    }

                    if (updated)
                    {
                        // The query is rebuilt from the parsed entries, escaping values but not
                        // keys, and put back into the original string by text replacement. For
                        // example, ?size=100&x=1 with aSize 200 becomes ?size=200&x=1.
                        List<String> s = new List<string>();
                        foreach (var e in query)
                        {
                            s.Add(e.Key + "=" + Uri.EscapeDataString(e.Value));
                        }
                        var newQuery = "?" + String.Join("&", s);

                        result = aUrl.Replace(uri.Query, newQuery);
                    }
                }
            }
            catch (Exception e)
            {
                Mvx.Resolve<IModel>().Log.Write("CoreHelper.AppendSize Error - " + e.Message + " " + aUrl);
            }

            // On any failure the original URL is returned unchanged.
            return result;
        }

        public static Boolean IsRegistrationOnClosePage(String aNavigatedUrl)
        {
            return (aNavigatedUrl.ToLower().EndsWith("close"));
        }

        /// <summary>
        /// Given the total length of the list, and the index of points at which group breakpoints
        /// occur, return a list representing which group each item in the list is part of.
        ///
        /// eg. input list length is 9, aIndexList = {1, 4, 5}
        /// result = { 0, 1, 1, 1, 2, 3, 3, 3, 3 }
        ///
        /// </summary>
        public static IList<uint> ExplodeIndexList(int aTotal, uint[] aIndexList)
        {
            List<uint> results = new List<uint>();

            uint lastMarker = 0;
            // count starts at -1 so that the first non-empty group gets index 0. A marker equal to
            // the previous one adds no items and does not advance count, so an empty group uses no
            // index. For example, {0, 3} with total 5 gives {0,0,0,1,1}.
            int count = -1;
            for(int i=0; i<aIndexList.Length; i++)
            {
                //count how many we need of this group
                uint thisMarker = aIndexList[i];
                var numberToAdd = thisMarker - lastMarker;
                if (numberToAdd > 0)
                {
                    count++;
                }
                //add them
                for (int j = 0; j < numberToAdd; j++)
                {
                    results.Add((uint)count);
                }

                // save this for use next time round the loop
                lastMarker = thisMarker;
            }

            // add one to account for last group
            count++;
            // The items after the last marker form the final group. With an empty index list,
            // every one of the aTotal items gets group 0.
            for (int i = 0; i < aTotal - lastMarker; i++)
            {
                results.Add((uint)count);
            }

            return results;
        }
    }
}
