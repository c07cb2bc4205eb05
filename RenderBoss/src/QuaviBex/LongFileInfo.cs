/*
 * Wraps FileInfo so paths longer than 248 characters are opened with the "\\?\" prefix, while
 * FullName reports the path without it.
 */
using System.IO;

namespace QuaviBex
{
    public class LongFileInfo
    {
        public const string LONG_PREFIX = @"\\?\";        

        public bool isLong { get; private set; }
        public FileInfo info { get; private set; }
        /// <summary>
        /// Strips the four prefix characters added in the constructor, so callers see the path as
        /// given. Returns null when constructed with a null path.
        /// </summary>
        public string FullName
        {
            get
            {
                if (info == null) return null;
                else if (isLong)
                {
                    string fullname = info.FullName.Substring(LONG_PREFIX.Length);
                    return fullname;
                }
                else return info.FullName;
            }
        }
        public long Length
        {
            get => info.Length;
        }
        public bool Exists
        {
            get => info.Exists;
        }
        public string Extension
        {
            get => info.Extension;
        }
        public string Name
        {
            get => info.Name;
        }
        public string DirectoryName
        {
            get => info.DirectoryName;
        }
        public DirectoryInfo Directory
        {
            get => info.Directory;
        }

        public LongFileInfo(string path)
        {
            if (path == null) return;

            // The length is checked before prefixing, so a path of exactly 248 characters stays
            // unprefixed.
            isLong = path.Length > 248;

            if (isLong) path = LONG_PREFIX + path;

            info = new FileInfo(path);
        }
    }
}
