/*
 * Holds two FileInfo lists, created and deleted, which stay null unless assigned.
 */
using System.Collections.Generic;
using System.IO;

namespace QuaviBex
{
    public struct FilesDeletedOrCreated
    {
        public List<FileInfo> created;
        public List<FileInfo> deleted;
    }
}
