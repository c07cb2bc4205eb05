/*
 * Holds the metadata of an application package and reads it from, or writes it to, two plain-text
 * files: app.info, with one "Key;Value" pair per line, and app.files, whose file list AppFile
 * handles. Every loading path goes through Load, which picks a source from the location string. A
 * URL containing a fixed host marker goes to a JSON update service that returns only the version.
 * Any other web address is treated as a web folder, and anything else as a local folder.
 * Web-folder and local loads both pass the key/value lines to LoadFromLines, which fills the
 * public fields. Save writes both files back for local locations only, and a first local load also
 * rewrites app.info to record FirstRun.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using RenderBoss;

namespace QuaviBex
{
    /// <summary>
    /// The loaders fill these public fields directly. A field left null, or at DateTime.MinValue
    /// for dates, means the value was absent, and it is left out when app.info is written.
    /// </summary>
    public class AppInfo
    {
        // ======= PUBLIC VARIABLES ========

        public string Name = null;
        public string Version = null;
        public string ReleaseTrack = null;
        public string InstallSourceLocation = null;
        public string MainExe = null;
        public string InstallationDir = null;
        public string BinFilesHash = null;

        /// <summary>
        /// Folder path or web address the info was loaded from. isLocationWeb and Save both read
        /// it, so it must be non-null before either is called.
        /// </summary>
        public string location;

        /// <summary>
        /// File list read from app.files. It stays null when no list was found, and then SaveInfo
        /// skips the Size and Files lines.
        /// </summary>
        public AppFile[] files;

        public long BinTotalSize = 0L;

        public float MinHoursBetweenUpdates = 24f;
        public bool isClickOnce = false;
        /// <summary>
        /// Starts true and is cleared only when app.info contains a FirstRun entry. LoadFromDir
        /// checks it to decide whether to rewrite app.info.
        /// </summary>
        public bool isFirstRun = true;
        /// <summary>
        /// Set at the end of LoadFromLines even when no key matched, so it only shows that some
        /// app.info text was processed.
        /// </summary>
        public bool parsed = false;
        public bool webInstallation = false;

        /// <summary>
        /// Appended verbatim after the known keys when app.info is written. The loaders do not fill
        /// it, so extra lines must be added by the caller.
        /// </summary>
        public List<string> CustomLines = new List<string>();

        public DateTime InstallDate = DateTime.MinValue;
        public DateTime FirstRun = DateTime.MinValue;


        /// <summary>
        /// Builds an entry without reading any file. InstallationDir comes from
        /// QuaviBex.IO.GetFilepathInAppFolder called with the name plus a trailing backslash.
        /// </summary>
        public AppInfo(string name, string version, string location)
        {
            Name = name;
            Version = version;
            this.location = location;
            InstallationDir = QuaviBex.IO.GetFilepathInAppFolder(name + "\\");
        }


        public AppInfo()
        {

        }


        public AppInfo(string location)
        {

            Load(location);
        }


        public AppInfo(string location, bool clickOnceDefault)
        {
            // Set before Load so that a ClickOnce line in app.info overrides this default, while a
            // file without that line keeps it.
            isClickOnce = clickOnceDefault;
            Load(location);
        }


        private void setDirectory(string newDir)
        {
            location = newDir;
        }


        /// <summary>
        /// Matches any location starting with "http", ignoring case and leading spaces, so https
        /// addresses count too. A null location throws NullReferenceException.
        /// </summary>
        public bool isLocationWeb()
        {
            return location.Trim().ToLower().StartsWith("http");
        }


        /// <summary>
        /// Writes app.info and app.files into directory, or into location when directory is null.
        /// For example, Save(null) after a local load writes back to the folder that was loaded.
        /// </summary>
        public void Save(string directory)
        {
            // Web locations are never written to, and no exception is raised for them.
            if (isLocationWeb()) return;
            FileInfo info;
            FileInfo files;

            if (directory == null)
            {
                DirectoryInfo dir = new DirectoryInfo(location);
                info = new FileInfo(QuaviBex.IO.FileInFolder(dir.FullName, "app.info"));
                files = new FileInfo(QuaviBex.IO.FileInFolder(dir.FullName, "app.files"));
            }
            else
            {
                 info = new FileInfo(QuaviBex.IO.FileInFolder(directory, "app.info"));
                 files = new FileInfo(QuaviBex.IO.FileInFolder(directory, "app.files"));
            }

            SaveInfo(info.FullName);
            SaveFiles(files.FullName);
        }


        /// <summary>
        /// Booleans are written as True or False, which bool.Parse in LoadFromLines reads back. A
        /// value containing ';' would be cut at that character on reload, because LoadFromLines
        /// keeps only the second split part.
        /// </summary>
        private void SaveInfo(string file)
        {
            List<string> lines = new List<string>();
            lines.AddRange(new string[]{
                "AppName;" + Name,
                "AppVersion;" + Version,
                String.Format("ClickOnce;{0}", isClickOnce),
                String.Format("WebInstall;{0}", webInstallation)
            });
            // BinTotalSize is written as it is held; it is not recomputed from files.
            if (files != null)
            {
                lines.AddRange(new string[]{
                    String.Format("Size;{0}", BinTotalSize),
                    String.Format("Files;{0}", files.Length),
                });
            }

            if (BinFilesHash != null) lines.Add("Hash;" + BinFilesHash);
            if (ReleaseTrack != null) lines.Add("ReleaseTrack;" + ReleaseTrack);
            if (InstallSourceLocation != null) lines.Add("InstallSource;" + InstallSourceLocation);
            if (MainExe != null) lines.Add("MainExe;" + MainExe);

            // ZuluTime prints the stored value with its UTC offset appended, a form DateTime.Parse
            // accepts when LoadFromLines reads it back.
            if (InstallDate != DateTime.MinValue) lines.Add("InstallDate;" + DateTimeTools.ZuluTime(InstallDate));
            if (FirstRun != DateTime.MinValue) lines.Add("FirstRun;" + DateTimeTools.ZuluTime(FirstRun));

            lines.AddRange(CustomLines);

            File.WriteAllLines(file, lines.ToArray());
        }


        private void SaveFiles(string file)
        {
            File.WriteAllLines(file, AppFile.ConvertToSaveLines(files));
        }


        public void Load(string location)
        {
            this.location = location;

            // Web addresses containing the fixed host marker get only a version from the JSON
            // service. Other web addresses download app.info and app.files, and anything else is
            // read as a local folder.
            if (location.Trim().ToLower().StartsWith("http"))
            {
                if(location.Contains("azurewebsites"))
                    LoadFromWebUsingUpdateHandler(location);
                else
                    LoadFromWeb(location);
            }
            else
                LoadFromDir(new DirectoryInfo(location));
        }


        /// <summary>
        /// Only Version changes; Name, files and the other fields keep their values. With no url a
        /// default service address is used, and on non-Windows systems a mac flag is added to its
        /// query. Any download or JSON failure is logged and leaves Version as it was.
        /// </summary>
        public void LoadFromWebUsingUpdateHandler(string url = null)
        {
            if (url == null)
            {
                url = WebTools.WebAddress("https://update-handler.example/api/UpdateChecker?code=YOUR_UPDATE_FUNCTION_KEY");
                if (!Tools.IsOSWindows())
                    url += "&mac=true";
            }

            try
            {
                string jsoncodeResult = WebTools.Get(url);
                // A null version object makes the member access throw, which ends in the catch
                // below.
                UpdateResult result = JsonConvert.DeserializeObject<UpdateResult>(jsoncodeResult);
                Version = result.version.version;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Checking for latest version in server", true, false);
            }
        }


        /// <summary>
        /// Accepts either the app.info address or its folder. A folder address goes through
        /// QuaviBex.IO.NormalizeDir with '/' before app.info is appended.
        /// </summary>
        public void LoadFromWeb(string url)
        {
            if (url == null)
                url = WebTools.WebAddress("http://downloads.example/software/downloads/renderboss/bin/app.info");

            if (!url.ToLower().EndsWith("app.info"))
                url = QuaviBex.IO.NormalizeDir(url, '/') + "app.info";

            // The folder address is kept in location and later serves as the base for app.files.
            // Replace removes every occurrence of app.info, not only the last.
            location = url.Replace("app.info", "");

            string result = WebTools.Get(url);
            // Splitting on both '\n' and '\r' leaves an empty entry between the two characters of
            // each CRLF. The loop drops these and steps i back so that the entry shifted into the
            // freed slot is also checked.
            List<string> resultLines = (result.Split(new char[] { '\n', '\r' })).ToList();
            for (int i = 0; i < resultLines.Count; i++)
                if (resultLines[i].Length == 0)
                {
                    resultLines.RemoveAt(i);
                    i--;
                }
            LoadFromLines(resultLines.ToArray());

            // A web package also needs its file list and a folder to download into
            if (Version == null) return;
            // location is passed as the base for the downloaded entries, and InstallationDir is
            // rebuilt from the Name read from app.info.
            files = AppFile.ConvertArrayFromString(WebTools.Get(location + "app.files").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries), location);
            InstallationDir = QuaviBex.IO.GetFilepathInAppFolder(Name + "\\");
        }


        /// <summary>
        /// Looks for app.info and app.files in dir first and falls back to dir\bin\ separately for
        /// each one, so the two files can come from different folders.
        /// </summary>
        private void LoadFromDir(DirectoryInfo dir)
        {
            string binDir = QuaviBex.IO.FileInFolder(dir.FullName, "bin\\");

            // Set before parsing, so an InstallSource line in app.info replaces this bin path.
            if (Directory.Exists(binDir))
                InstallSourceLocation = binDir;
                
            FileInfo info = new FileInfo(QuaviBex.IO.FileInFolder(dir.FullName, "app.info"));
            // This local shadows the files field, which is why the assignment below uses
            // this.files.
            FileInfo files = new FileInfo(QuaviBex.IO.FileInFolder(dir.FullName, "app.files"));

            if(!info.Exists)
                info = new FileInfo(QuaviBex.IO.FileInFolder(binDir, "app.info"));
            if (!files.Exists)
                files = new FileInfo(QuaviBex.IO.FileInFolder(binDir, "app.files"));

            // Stamped before parsing. A FirstRun line in app.info replaces it; without one, this
            // current time is what the rewrite below records.
            FirstRun = DateTime.Now;

            if (files.Exists)
            {
                try
                {
                    string[] filesInfo = File.ReadAllLines(files.FullName);
                    // Entries get dir.FullName as their base even when app.files was found under
                    // bin. A read or parse error is swallowed and leaves the field unchanged.
                    this.files = AppFile.ConvertArrayFromString(filesInfo, dir.FullName);
                }
                catch (Exception ) { }
            }

            // Without app.info only the file list and the bin path are loaded, and parsed is not
            // set.
            if (!info.Exists) return;
            string[] lines = File.ReadAllLines(info.FullName);

            LoadFromLines(lines);

            // On a first run app.info is rewritten from the fields alone, so the next load finds
            // FirstRun and clears isFirstRun. Keys that LoadFromLines does not read are carried
            // over only if they are in CustomLines, and write errors are ignored.
            if (isFirstRun)
                try
                {
                    SaveInfo(info.FullName);
                }
                catch (Exception ) { }
        }


        /// <summary>
        /// Keys match case-sensitively and unknown keys are skipped. Each line is parsed inside its
        /// own try, so one bad value, such as "ClickOnce;yes" failing bool.Parse, leaves that field
        /// unchanged and the remaining lines are still read.
        /// </summary>
        public void LoadFromLines(string[] lines)
        {
            foreach(string l in lines)
            {
                // Only the first two parts are used: "AppName;A;B" sets Name to "A".
                string[] items = l.Split(';');
                if (items.Length > 1)
                {
                    try
                    {
                        if (items[0].Equals("AppName")) Name = items[1];
                        else if (items[0].Equals("AppVersion")) Version = items[1];
                        else if (items[0].Equals("InstallSource")) InstallSourceLocation = items[1];
                        else if (items[0].Equals("MainExe")) MainExe = items[1];
                        else if (items[0].Equals("ClickOnce")) isClickOnce = bool.Parse(items[1]);
                        else if (items[0].Equals("FirstRun"))
                        {
                            FirstRun = DateTime.Parse(items[1]);
                            isFirstRun = false;
                        }
                        else if (items[0].Equals("InstallDate")) InstallDate = DateTime.Parse(items[1]);
                        else if (items[0].Equals("ReleaseTrack")) ReleaseTrack = items[1];
                        else if (items[0].Equals("Hash")) BinFilesHash = items[1];
                    }
                    catch (Exception ) { }
                }
            }
            parsed = true;
        }
    }
}
