using System;
using System.Collections.Generic;

namespace RenderBoss
{
    public class VersionData
    {
        public string version;
        public string changelog;
        public string customKey;
        public string[] tracks;
        public string[] usersAllowed;
        public string[] usersNotAllowed;
        public List<Url> urls;

        public bool forceDownVersion = false;
        public bool isCustomVersion = false;

        public int percentageAllowed = 100;
        /// <summary>
        /// Returns the url corresponding to the name provided (releaseNotes, whatever else)
        /// </summary>
        /// <param name="urlName">Name of the url (releaseNotes, github, etc)</param>
        /// <returns></returns>
        internal string getUrl(string urlName)
        {
            if (urls == null) return null;

            foreach (var url in urls)
                if (url.name.Equals(urlName, StringComparison.OrdinalIgnoreCase))
                    return url.url;
            return null;
        }
    }

    public struct Url
    {
        public String name;
        public String url;
    }
}
