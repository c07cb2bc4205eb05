/*
 * Plain data holders for an update check. UpdateRequest carries identifying and version fields,
 * with its optional flags false by default. UpdateResult carries the returned version data,
 * whether the update is allowed (false by default) and a reason string.
 */
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Security.Cryptography;
using QuaviBex;
using System.IO.Compression;

namespace RenderBoss
{
    class UpdateRequest
    {
        public string name;
        public string email;
        public string key;
        public string track;
        public string currentVersion;
        public string machineName;
        public string urlName = null;
        public bool isMac = false;
        public bool isCustomVersion = false;
        public bool fromArchive = false;
    }

    public class UpdateResult
    {
        public VersionData version;
        public bool allowed = false;
        public string reason = "";

    }

}
