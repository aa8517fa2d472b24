// Stand-in for the maker's utility library: lists of mirror server URLs, shared between the jobs
// that name the same servers, with the members that the download client uses.
using System.Collections.Generic;

namespace DentalShareUtils
{
    public class MirrorList
    {
        internal MirrorList(string[] urls)
        {
            Urls = (string[])urls.Clone();
        }

        public string[] Urls { get; }

        public int Count { get { return Urls.Length; } }
    }

    public static class MirrorListPool
    {
        private static readonly Dictionary<string, MirrorList> pool = new Dictionary<string, MirrorList>();

        /// <summary>
        /// Null for null, else the one MirrorList held for that sequence of URLs.
        /// </summary>
        public static MirrorList GetMirrorList(string[] urls)
        {
            if (urls == null) { return null; }
            string key = string.Join("\n", urls);
            lock (pool)
            {
                if (!pool.TryGetValue(key, out MirrorList list))
                {
                    list = new MirrorList(urls);
                    pool.Add(key, list);
                }
                return list;
            }
        }
    }
}
