/*
 * Uploads one local file. It asks a web service for an upload link for the target path, caches
 * that link, then streams the file to it in a POST.
 */
using System;
using System.Collections.Generic;
using QuaviBex;
using System.IO;
using System.Net;
using System.Web;

namespace RenderBoss
{
    internal class DropboxUploader
    {
        
        internal string dropboxFilename;
        internal FileInfo localFile;
        internal string link { get { return _link; } }
        private string _link = null;

    internal DropboxUploader(FileInfo file, string dropboxLocation)
        {
            localFile = file;
            // The target path is the destination folder joined with the local file's name, using
            // '/'.
            dropboxFilename = IO.NormalizeFileInFolder(dropboxLocation, localFile.Name, '/');
        }

        internal string getLink()
        {
            string url = WebTools.WebAddress("https://uploads.example/api/GetUploadLink?code=YOUR_FUNCTION_KEY&targetPath=" + dropboxFilename);
            _link = WebTools.Get(url, 30000);
            return link;
        }

        /// <summary>
        /// Returns null on success and an error string otherwise. The link is fetched only when
        /// none is cached yet.
        /// </summary>
        internal string upload()
        {
            if (link == null)
                try
                {
                    getLink();
                    // A reply beginning with ":::" is treated as an error message.
                    if (link.StartsWith(":::"))
                        return "Error getting link: " + link;
                }
                catch (Exception e)
                {
                    return "Error getting link: " + e.Message;
                }
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Content-Type", "application/octet-stream");

                    using (Stream inputStream = File.OpenRead(localFile.FullName))
                    {
                        using (Stream outputStream = client.OpenWrite(new Uri(link), "POST"))
                        {
                            inputStream.CopyTo(outputStream);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return "Error Uploading: " + e.Message;
            }
            return null;
        }

        
    }
}
