/*
 * Installs, validates, updates and removes an application described by an AppInfo whose file list
 * carries SHA-256 hashes. Install clears any previous copy with Uninstall, optionally downloads
 * the files from a web location into a temporary folder, and checks every hash with
 * CheckInvalidFiles. It then copies the files into the bin folder under the app folder, saves an
 * installed AppInfo there and creates shortcuts; copy errors or a stop during copying roll back
 * through reverseInstall. Progress goes to an (int, string) callback and messages to an optional
 * logger. GetUpdateProcessIfReady validates a staged update and prepares its installer process
 * without starting it.
 */
namespace QuaviBex
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;

    public class InstallationPackage
    {
        /// <summary>
        /// Reset at the start of Install and checked once per file in its download and copy loops;
        /// stop only sets it.
        /// </summary>
        bool canceled = false;
        public AppInfo Info;
        Func<string, string> Log;

        public void stop()
        {
            canceled = true;
        }
        public void setLogger(Func<string, string> logger)
        {
            Log = logger;
        }
        /// <summary>
        /// Looks for MainExe in the app location, then in its bin subfolder, and launches it
        /// elevated with the installscriptonly argument. Returns true as soon as the process
        /// starts, without waiting for it.
        /// </summary>
        public bool InstallAEScript()
        {
            Log?.Invoke("Installing AE Script...");

            FileInfo script = new FileInfo(IO.FileInFolder(Info.location, Info.MainExe) ?? "");
            if (!script.Exists)
            {
                script = new FileInfo(IO.FileInFolder(Info.location, @"bin\" + Info.MainExe) ?? "");
                if (!script.Exists)
                {
                    Log?.Invoke(string.Format("Couldn't install AE Script: {0} doesn't exists.", script));
                    return false;
                }
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            // Shell execute is required for the runas verb to request elevation; if the user
            // declines, Process.Start throws and false is returned.
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = script.Directory.FullName;
            startInfo.FileName = script.FullName;
            startInfo.Arguments = "installscriptonly";
            startInfo.Verb = "runas";

            try
            {
                Process.Start(startInfo);
                Log?.Invoke(string.Format("Executed {0}", script));
                return true;
            }
            catch (Exception e)
            {
                Log?.Invoke(string.Format("Error running {0}: {1}", script, e.Message));
                return false;
            }
        }

        // Constructors
        public InstallationPackage(string location, Func<string, string> newLog)
        {
            setLogger(newLog);
            Info = new AppInfo(location);
        }
        public InstallationPackage(string location)
        {
            Info = new AppInfo(location);
        }
        public InstallationPackage(Func<string, string> newLog)
        {
            setLogger(newLog);
            Info = new AppInfo();
        }
        public InstallationPackage()
        {
            Info = new AppInfo();
        }

        // Files
        public string getExecutable()
        {
            // A null MainExe falls back to the default executable name inside bin.
            if (Info.MainExe == null) return getFileInAppFolder("bin\\AE Render Boss.exe");
            return getFileInAppFolder("bin\\" + Info.MainExe);
        }
        public string getFileInAppFolder(string file)
        {
            // The relative file is appended to the normalized app folder for Info.Name, so callers
            // pass paths such as bin\name.
            return IO.NormalizeDir(IO.GetFilepathInAppFolder(Info.Name)) + file;
        }

        // Uninstallation
        public void Uninstall(Func<int, string, string> update, bool removeShortcuts)
        {
            Log?.Invoke("Deleting old files");

            FileInfo exe = new FileInfo(getFileInAppFolder(@"bin\" + Info.files[0]));
            if (!exe.Directory.Exists)
            {
                update?.Invoke(0, "No installation found");
                return;
            }
            // Desktop and Start Menu shortcuts are named after Info.Name. They join the same
            // delete loop, and FileInfo.Delete does nothing when a file is absent.
            FileInfo[] shortcuts = new FileInfo[0];
            if (removeShortcuts)
            {
                shortcuts = new FileInfo[]
                {
                    new FileInfo(IO.NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.Desktop))+Info.Name+".lnk"),
                    new FileInfo(IO.NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu))+Info.Name+".lnk")
                };
            }

            FileInfo[] files = exe.Directory.GetFiles("*", SearchOption.AllDirectories).Concat(shortcuts).ToArray();
            DirectoryInfo[] dirs = exe.Directory.GetDirectories();

            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    files[i].Delete();
                    // Progress is taken before counting the file just deleted: with 4 files it
                    // reports 0, 25, 50, 75, then 100 below.
                    update?.Invoke(100 * i / files.Length, "Uninstalling...");
                }
                catch (Exception e)
                {

                }
            }
            foreach (DirectoryInfo d in dirs) d.Delete(true);
            update?.Invoke(100, "Finished Uninstalling.");
        }
        public Process GetUpdateProcessIfReady(bool ignoreVersions)
        {
            return GetUpdateProcessIfReady(this, ignoreVersions, Log);
        }
        /// <summary>
        /// Builds, but does not start, a process that runs the installer from a staged update
        /// folder; the caller must call Start on the result. Returns null when the location is on
        /// the web, the folder is absent, a hash fails, or no installer is found.
        /// </summary>
        public static Process GetUpdateProcessIfReady(InstallationPackage thisPack, bool ignoreVersions, Func<string, string> log)
        {
            log?.Invoke(string.Format("Web: {0}", thisPack.Info.isLocationWeb()));
            if (thisPack.Info.isLocationWeb()) return null;

            // The staged folder is location\bin\; if that is missing, its parent (the location
            // itself) is used.
            DirectoryInfo folder = new DirectoryInfo(IO.FileInFolder(thisPack.Info.location, "bin\\"));
            if (!folder.Exists)
            {
                log?.Invoke("Folder " + folder.FullName + " didn't exist. Going to " + folder.Parent.FullName);
                folder = folder.Parent;
            }
            else log?.Invoke("Using Folder " + folder.FullName);
            if (folder == null) return null;

            if (!folder.Exists) return null;

            // Proceeds when ignoreVersions is set or Versioning.CompareVersions returns 1;
            // otherwise the staged folder is emptied below.
            if (ignoreVersions || Versioning.CompareVersions(thisPack.Info.Version, "") == 1)
            {
                string newSource = folder.FullName;
                if (Directory.Exists(newSource))
                    AppFile.ChangeFolder(thisPack.Info.files, newSource);

                int invalidFiles = thisPack.CheckInvalidFiles();
                if (invalidFiles > 0)
                {
                    log?.Invoke(string.Format("Invalid files downloaded: {0}", invalidFiles));
                    return null;
                }

                Process proc = new Process();
                // Starts as a bare name; when none of the locations holds it, File.Exists below
                // checks that name against the current working directory.
                string installer = "Render Boss Installer.exe";
                // Search order is the staged folder, its parent, then its bin subfolder; the first
                // hit wins.
                string[] locations = new string[] { folder.FullName, folder.Parent.FullName, IO.FileInFolder(folder.FullName, @"bin\") };
                foreach (string l in locations)
                {
                    FileInfo fi = new FileInfo(IO.FileInFolder(l, installer));
                    if (fi.Exists)
                    {
                        installer = fi.FullName;
                        break;
                    }
                }
                if (!File.Exists(installer))
                {
                    log?.Invoke("No installer found.");
                    return null;
                }

                proc.StartInfo.FileName = installer;
                proc.StartInfo.WorkingDirectory = folder.FullName;
                proc.StartInfo.Arguments = "delay update";

                log?.Invoke("Update Process Ready.");
                return proc;
            }
            else
            {
                log?.Invoke("Version in Update folder is not newer than the installed one. (Installed:  In Folder:" + thisPack.Info.Version + ")");
                // A staged update that is not taken has its files and subfolders deleted.
                IO.DeleteAllFilesAndDirs(folder.FullName);
                return null;
            }
        }
        /// <summary>
        /// Hashes each listed file with SHA-256 and compares the result to the hash stored for it.
        /// A mismatch, or a file that yields no checksum, counts as invalid. Returns 0 when every
        /// file passes or the list is empty.
        /// </summary>
        public int CheckInvalidFiles()
        {
            int invalid = 0;
            foreach (AppFile f in Info.files)
            {
                var checksum = IO.GetFileChecksum(f.FullName(), IO.HASH_SHA256);
                if (checksum != null)
                {
                    if (checksum.Equals(f?.Hash))
                {
                        Log?.Invoke(" Passed - " + f.Name);
                    }
                    else
                    {
                        Log?.Invoke("*h3 Checksum didn't match for " + f.Name);
                        Log?.Invoke("   Processed:  " + checksum);
                        Log?.Invoke("   In package: " + f.Hash);
                        invalid++;
                    }
                }
            else
            {
                Log?.Invoke(" Null - " + f.FullName());
                    invalid++;
                }
            }
            return invalid;
        }

        // Installation
        public string Install(Func<int, string, string> update, bool createDesktopShortcut)
        {
            canceled = false;
            if (Info.files == null) return "No file list";
            if (Info.files.Length == 0) return "Empty File List";

            // Runs only after the list checks, which guarantee the Info.files[0] entry Uninstall
            // relies on. The old installation is already gone if download or validation later
            // fails.
            Uninstall(null, false);

            if (Info.isLocationWeb())
            {
                if (Info.InstallationDir == null) return "No Applicaton Path";
                // Downloads are staged in InstallationDir\TEMP_WEB\bin\, which the cancel and
                // cleanup paths delete as a whole.
                var InstallerPath = IO.FileInFolder(Info.InstallationDir, @"TEMP_WEB\bin\");
                DirectoryInfo directoryToDownload = new DirectoryInfo(InstallerPath);
                Log?.Invoke("Downloading Files to temp folder (" + directoryToDownload.FullName + ")...");
                directoryToDownload.Create();

                for (int i = 0; i < Info.files.Length; i++)
                {
                    if (canceled)
                    {
                        Log?.Invoke("Stopped by user.");
                        try
                        {
                            // Stopping during download removes the whole TEMP_WEB folder; deletion
                            // errors are ignored.
                            IO.DeleteAllFilesAndDirs(directoryToDownload.Parent.FullName);
                        }
                        catch (Exception e) { }
                        update(0, "Installation Cancelled.");
                        return "";
                    }

                    AppFile file = Info.files[i];
                    // Files are fetched from location/version/bin/name, with dots in the version
                    // turned into underscores: version 1.2.3 and file a.dll give
                    // location/1_2_3/bin/a.dll.
                    var downloadSource = Info.location + "/" + Info.Version.Replace('.', '_') + "/bin/" + file.Name;

                    using (WebClient wc = new WebClient())
                    {
                        var file2 = new FileInfo(IO.FileInFolder(directoryToDownload.FullName, file.Name));

                        file2.Directory.Create();

                        // Any earlier copy is removed first; a download error is not caught here
                        // and propagates out of Install.
                        file2.Delete();

                        wc.DownloadFile(downloadSource, file2.FullName);
                    }

                    // The download phase covers 0–50%: with 4 files it reports 0, 12, 25, 37.
                    int progress = i * 50 / Info.files.Length;
                    update(progress, "Downloading files...");
                }
                // Location now points at TEMP_WEB, so the copy loop's source, Info.location +
                // bin\name, reads the downloaded files.
                Info.location = IO.NormalizeDir(directoryToDownload.Parent.FullName);
            }

            update(-1, "Validating files...");
            Log?.Invoke("Validating Files...");

            // When set, InstallSourceLocation is applied before the hash check and also replaces
            // the copy source below.
            if (!string.IsNullOrEmpty(Info.InstallSourceLocation)) AppFile.ChangeFolder(Info.files, Info.InstallSourceLocation);

            int invalidFiles = CheckInvalidFiles();
            // Any mismatch stops before copying; for a web install, the downloaded files are
            // deleted.
            if (invalidFiles > 0)
            {
                Log?.Invoke(string.Format("{0} checksums don't match", invalidFiles));
                var canceledMessage = "Canceled. Installer files didn't pass the validation.";
                if (Info.isLocationWeb())
                {
                    try { IO.DeleteAllFilesAndDirs(Info.location); } catch (Exception e) { }
                    canceledMessage = "Canceled. Downloaded files couldn't be verified.";
                }
                update(0, canceledMessage);
                return canceledMessage;
            }

            List<AppFile> filesErrors = new List<AppFile>();

            for (int i = 0; i < Info.files.Length; i++)
            {
                if (canceled)
                {
                    Log?.Invoke("Stopped by user.");
                    // Stopping during the copy deletes every listed file from bin, including ones
                    // not yet copied.
                    reverseInstall(update);
                    update(0, "Installation Reversed.");
                    return "";
                }

                AppFile file = Info.files[i];
                var newFile = new FileInfo(getFileInAppFolder(@"bin\" + file.Name));

                var source = Info.location + @"bin\" + file.Name;
                // InstallSourceLocation is joined to the name directly, so it needs its own
                // trailing separator.
                if (!string.IsNullOrEmpty(Info.InstallSourceLocation)) source = Info.InstallSourceLocation + file.Name;

                if (!newFile.Directory.Exists) newFile.Directory.Create();
                if (newFile.Exists) newFile.Delete();

                var path = source + "  ->  " + newFile.FullName;
                try
                {
                    // A missing source counts as an error, but the Done line below is still
                    // logged.
                    if (File.Exists(source)) File.Copy(source, newFile.FullName);
                    else
                    {
                        filesErrors.Add(file);
                        Log?.Invoke("*h2 Source File not found: " + file.Name);
                        Log?.Invoke("*h3 " + path);
                        Log?.Invoke("");
                    }
                    Log?.Invoke("Done " + path);
                }
                catch (Exception ex)
                {
                    filesErrors.Add(file);
                    Log?.Invoke("*h2 Error copying " + file.FullName());
                    Log?.Invoke("*h3 " + path);
                    Log?.Invoke("*h3 " + ex.Message);
                    Log?.Invoke(ex.StackTrace);
                    Log?.Invoke("");
                }

                // Local, with 4 files: 25, 50, 75, 100. Web: 50 + i*50/n, giving 50, 62, 75, 87.
                int progress = (i + 1) * 100 / Info.files.Length;
                if (Info.isLocationWeb()) progress = 50 + i * 50 / Info.files.Length;
                update(progress, string.Format("Installing... {0}%", progress));

                // The loop stops at the first error; files after it are not copied, and the copied
                // ones are removed by reverseInstall below.
                if (filesErrors.Count > 0)
                {
                    break;
                }
            }

            try
            {
                Log?.Invoke("Adding app.info...");
                // Writes a record of this installation into bin, copying the package metadata,
                // with FirstRun set to DateTime.MinValue. Any error here is only logged and does
                // not fail the install.
                AppInfo installedAppinfo = new AppInfo(Info.Name, Info.Version, getFileInAppFolder(@"bin\"));
                installedAppinfo.files = Info.files;
                installedAppinfo.InstallDate = DateTime.Now;
                installedAppinfo.FirstRun = DateTime.MinValue;
                installedAppinfo.isClickOnce = false;
                installedAppinfo.MainExe = Info.MainExe;
                installedAppinfo.BinFilesHash = Info.BinFilesHash;
                installedAppinfo.webInstallation = Info.isLocationWeb();
                installedAppinfo.ReleaseTrack = Info.ReleaseTrack;
                installedAppinfo.BinTotalSize = Info.BinTotalSize;
                installedAppinfo.InstallSourceLocation = Info.InstallSourceLocation;

                installedAppinfo.Save(getFileInAppFolder(@"bin\"));

                // The temporary download folder is deleted only if saving the record succeeded,
                // since both share this try.
                if (Info.isLocationWeb())
                {
                    try
                    {
                        IO.DeleteAllFilesAndDirs(Info.location);
                    }
                    catch (Exception e) { }
                }
            }
            catch (Exception e)
            {
                Log?.Invoke("Error: " + e.Message + "\n" + e.StackTrace);
            }

            try
            {
                if (Info.MainExe == null) Info.MainExe = "AE Render Boss.exe";
                // A Start Menu shortcut is always attempted, the desktop one only on request;
                // errors are only logged.
                IO.CreateDesktopShortcut(getFileInAppFolder("bin\\" + Info.MainExe), Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), Info.Name);
                if (createDesktopShortcut) IO.CreateDesktopShortcut(getFileInAppFolder("bin\\" + Info.MainExe), Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Info.Name);
            }
            catch (Exception e)
            {
                Log?.Invoke("Error creating shortcuts: " + e.Message + "\n" + e.StackTrace);
            }

            Log?.Invoke(string.Format("*h3 Finished Installing. Errors: {0}", filesErrors.Count));

            if (filesErrors.Count > 0)
            {
                if (Info.isLocationWeb()) Log?.Invoke(string.Format("*h2 {0} errors (Web Installation) - {1} {2}", filesErrors.Count, Info.Name, Info.Version));
                else Log?.Invoke(string.Format("*h2 {0} errors (Offline Installation) - {1} {2}", filesErrors.Count, Info.Name, Info.Version));

                // Any copy error removes the listed files from bin and returns guidance text
                // instead of null.
                reverseInstall(update);
                update(0, "Errors found. The installation was reversed.");
                return "There was an error. Here are a couple of things you can try:\n\n-If you're installing from the web, check your internet connection\n-Change the installation source (offline vs web)\n-Download the installer again\n-Download the alternate installer\n\nIf you keep having issues email support@vendor.example";
            }
            else
            {
                update(100, "Finished Installing " + Info.Version);
                return null;
            }
        }

        // logs
        public static void SaveLog(string htmlLog)
        {
            try
            {
                string contents = "<html><body><h2>Logs:</h2>" + htmlLog + "<br>Date: " + DateTime.Now.ToString() + "</body><html>";
                File.WriteAllText("log.html", contents);
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Deletes bin\ plus each Info.files entry, ignoring errors and sleeping 30 ms per file.
        /// Progress counts down, so 4 files give 100, 75, 50, 25. The callback must not be null.
        /// </summary>
        private void reverseInstall(Func<int, string, string> update)
        {
            for (int i = 0; i < Info.files.Length; i++)
            {
                AppFile file = Info.files[i];
                var fileInfo = new FileInfo(getFileInAppFolder(@"bin\" + file));
                Log?.Invoke("Removing " + fileInfo.FullName);
                try
                {
                    fileInfo.Delete();
                }
                catch (Exception e) { }
                int progress = (Info.files.Length - i) * 100 / Info.files.Length;
                update(progress, "Reversing Installation...");
                System.Threading.Thread.Sleep(30);
            }
        }
        /// <summary>
        /// Returns the file's lines, or null when the path is null or the file is missing.
        /// </summary>
        private string[] GetLinesFromFile(string file)
        {
            if (file == null) return null;

            FileInfo fi = new FileInfo(file);
            if (fi.Exists)
            {
                string[] lines = System.IO.File.ReadAllLines(fi.FullName);
                return lines;
            }
            return null;
        }
        /// <summary>
        /// The response is split on both \n and \r and empty pieces are removed, so CRLF endings
        /// leave no blank entries, while whitespace-only lines stay. Any error is logged and gives
        /// null.
        /// </summary>
        private string[] GetLinesFromWeb(string url)
        {
            if (url == null) url = "http://downloads.vendor.example/software/downloads/renderboss/bin/app.info";  // Default url
            try
            {
                var response = WebTools.Get(url, 10000);

                var lines = response.Split(new[] { '\n', '\r' }).ToList();
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Length == 0)
                    {
                        lines.RemoveAt(i);
                        i--;
                    }
                }
                return lines.ToArray();
            }
            catch (Exception e)
            {
                Log?.Invoke("Error getting lines from " + url + ": " + e.Message);
                return null;
            }
        }
    }
}
