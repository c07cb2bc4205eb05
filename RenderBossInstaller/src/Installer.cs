/*
 * Installs, checks, updates and removes an application from a package whose AppInfo lists its
 * files, copying either from a local folder or from a web location after downloading each file
 * into a temporary folder. InstallationPackage.Install is the main path: download if the location
 * is web, point the file list at the staged copies, verify every checksum, clear the installed bin
 * folder, copy file by file, write a new app.info and shortcuts, and undo the copies on failure.
 * One canceled flag, set by stop, is checked between files in both loops. Tagged log lines go to
 * Installer.Log, which builds console output and an HTML log. Installer gathers the installed,
 * local and web packages, picks the newest, and asks a remote update service whether an update is
 * allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using QuaviBex;
using RenderBoss;
using RestSharp;
using System.IO.Compression;

namespace Render_Boss_Installer
{
    /// <summary>
    /// One package is one AppInfo plus the logger and cancel flag that Install and its helpers
    /// share.
    /// </summary>
    public class InstallationPackage
    {
        /// <summary>
        /// Holds the package's file list, version, name and location; Install and
        /// GetUpdateProcessIfReady change location and file paths in place while they run.
        /// </summary>
        public AppInfo Info;
        /// <summary>
        /// Set by stop and read between files in the download and copy loops; Install resets it at
        /// the start, so a stop sent before Install begins has no effect.
        /// </summary>
        private bool canceled;

        /// <summary>
        /// Every log call goes through ?.Invoke, so a package built without a logger runs silently;
        /// the returned string is ignored.
        /// </summary>
        private Func<string, string> Log;

        /// <summary>
        /// Takes effect only at the next file boundary of Install: a download or copy already under
        /// way finishes first.
        /// </summary>
        public void stop()
        {
            canceled = true;
        }

        public void setLogger(Func<string, string> logger)
        {
            Log = logger;
        }

        /// <summary>
        /// Runs the package's main executable with the argument installscriptonly and the runas
        /// verb, so Windows asks for elevation; it returns true once the process has started,
        /// without waiting for it to finish.
        /// </summary>
        public bool InstallAEScript()
        {
            Log?.Invoke("Installing AE Script...");
            // The main executable is looked for first directly in the package location, then under
            // its bin subfolder; a null path becomes an empty string, so FileInfo gets a value it
            // can test with Exists.
            var insScriptHelpFile = new FileInfo(IO.FileInFolder(Info.location, Info.MainExe) ?? "");
            if (!insScriptHelpFile.Exists)
            {
                insScriptHelpFile = new FileInfo(IO.FileInFolder(Info.location, "bin\\" + Info.MainExe ) ?? "");

                // Prior to version 2.0.0.165
                if (!insScriptHelpFile.Exists)
                {
                    Log?.Invoke($"Couldn't install AE Script: {insScriptHelpFile} doesn't exists.");
                    return false;
                }
            
            }
            

            // UseShellExecute must be true for the runas verb to raise the elevation prompt.
            var script = new ProcessStartInfo();
            script.UseShellExecute = true;
            script.WorkingDirectory = insScriptHelpFile.Directory.FullName;
            script.FileName = insScriptHelpFile.FullName;
            script.Arguments = "installscriptonly";
            script.Verb = "runas";
            
            try
            {
                Process.Start(script);
                Log?.Invoke($"Executed {insScriptHelpFile}");
                return true;
            }
            catch (Exception e)
            {
                Log?.Invoke($"Error running {insScriptHelpFile}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The constructors differ only in whether a logger is attached and whether AppInfo is read
        /// from a location or created empty.
        /// </summary>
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

        
        /// <summary>
        /// Falls back to a fixed executable name when the package info names none; Install stores
        /// the same fallback in Info.MainExe before it creates shortcuts.
        /// </summary>
        public string getExecutable()
        {
            if (Info.MainExe == null)
            {
                return getFileInAppFolder("bin\\AE Render Boss.exe");
            }
            
            return getFileInAppFolder("bin\\"+Info.MainExe);
        }

        /// <summary>
        /// Resolves a path relative to the per-user folder named after Info.Name; the relative part
        /// is appended directly to the normalized folder, so callers pass names such as bin\ plus a
        /// file name.
        /// </summary>
        public string getFileInAppFolder(string file)
        {
            return IO.NormalizeDir(IO.GetFileInUserFolder(Info.Name)) + file;
        }

        /// <summary>
        /// Deletes every file under the folder that holds the first listed file, optionally the
        /// desktop and Start Menu shortcuts, and then that folder's subfolders; any failure is
        /// skipped so one locked file doesn't stop the rest.
        /// </summary>
        public void Uninstall(Func<int, string, string> update, bool removeShortcuts)
        {
            Log?.Invoke("Deleting old files");
            // Only the parent directory of this path is used, so the first file doesn't have to
            // exist for the folder to be found.
            var binPath = new FileInfo(getFileInAppFolder("bin\\" + Info.files[0]));
            if (!binPath.Directory.Exists)
            {
                update?.Invoke(0, "No installation found");
                return;
            }

            // An empty array keeps the Concat below valid when shortcuts are kept.
            var shortcuts = new FileInfo[] { };
            if (removeShortcuts)
                shortcuts = new[]
                {
                    new FileInfo(IO.NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)) +
                                 Info.Name + ".lnk"),
                    new FileInfo(IO.NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)) +
                                 Info.Name + ".lnk")
                };
            
            // Collected before any deletion, so the list doesn't change while the loop runs;
            // shortcut paths may not exist, and deleting one that doesn't exist is not an error.
            FileInfo[] deleteTheseFiles = binPath.Directory.GetFiles("*", SearchOption.AllDirectories).Concat(shortcuts).ToArray();
            // Only the top-level subfolders are taken; each one is deleted recursively below.
            DirectoryInfo[] deleteTheseFolders = binPath.Directory.GetDirectories();

            for (var i = 0; i < deleteTheseFiles.Length; i++)
                try
                {
                    deleteTheseFiles[i].Delete();
                    // Progress is measured before the current file counts, so with 4 files it
                    // reports 0, 25, 50, 75 and then 100 at the end.
                    update?.Invoke(100 * i / deleteTheseFiles.Length, "Uninstalling...");
                }
                catch (Exception e)
                {
                    continue; // Let's try to make the best of the situation
                }

            foreach (var dir in deleteTheseFolders)
                try
                {
                    dir.Delete(true);
                }
                catch (Exception e)
                {
                    continue; // as with the files: a locked file leaves its folder
                }

            update?.Invoke(100, "Finished Uninstalling.");
        }


        /// <summary>
        /// Convenience overload that passes this package and its own logger to the static version.
        /// </summary>
        public Process GetUpdateProcessIfReady(bool ignoreVersions)
        {
            return GetUpdateProcessIfReady(this, ignoreVersions, Log);
        }

        /// <summary>
        /// Builds, but does not start, a process that runs the installer found beside an already
        /// downloaded update, with the arguments delay update. It returns null for a web package, a
        /// missing folder, a version no newer than the installed one, a failed checksum or a
        /// missing installer. When the version is not newer, the update folder is emptied.
        /// </summary>
        public static Process GetUpdateProcessIfReady(InstallationPackage thisPack, bool ignoreVersions, Func<string, string> log)
        {
            log?.Invoke($"Web: {thisPack.Info.isLocationWeb()}");
            if (thisPack.Info.isLocationWeb())
            {
                return null;
            }

            // The update files are expected in the bin subfolder of the package location; if that
            // folder is missing, its parent is used instead.
            var updateFolder = new DirectoryInfo(IO.FileInFolder(thisPack.Info.location, "bin\\"));

            if (!updateFolder.Exists)
            {
                log?.Invoke("Folder " + updateFolder.FullName + " didn't exist. Going to " + updateFolder.Parent.FullName);
                updateFolder = updateFolder.Parent;
            } else log?.Invoke("Using Folder " + updateFolder.FullName);
             
            if (updateFolder == null)
                return null;
            
            if (!updateFolder.Exists)
                return null;
            
            // The installed version is read from the app.info in the per-user bin folder, the same
            // place Install writes it.
            var installedVersion = new AppInfo(IO.GetFileInUserFolder("Render Boss\\bin\\")).Version;
            // Versions are compared only when ignoreVersions is false; the update goes ahead when
            // CompareVersions returns 1, meaning the package version is the newer one.
            if (ignoreVersions || Versioning.CompareVersions(thisPack.Info.Version, installedVersion) == 1)
            {
                var dir = updateFolder.FullName;

                // Points every listed file at the update folder before checking, so
                // CheckInvalidFiles hashes the downloaded copies and not the paths read from
                // app.info.
                if (Directory.Exists(dir))
                    AppFile.ChangeFolder(thisPack.Info.files, dir);

                int errors = thisPack.CheckInvalidFiles();
                if (errors > 0)
                {
                    log?.Invoke($"Invalid files downloaded: {errors}");
                    return null;
                }
                // update process
                var process = new Process();
                var installerName = "Render Boss Installer.exe";
                // The installer is searched for in the update folder, its parent and its bin
                // subfolder, in that order; the first hit replaces the bare name with a full path.
                string[] extraFolders = { updateFolder.FullName, updateFolder.Parent.FullName, IO.FileInFolder(updateFolder.FullName, "bin\\") };
                foreach (var folder in extraFolders)
                {
                    var ep = new FileInfo(IO.FileInFolder(folder, installerName));
                    if (ep.Exists)
                    {
                        installerName = ep.FullName;
                        break;
                    }
                }

                // If no folder had the installer, installerName is still the bare file name, so
                // this check looks in the current working directory.
                if (!File.Exists(installerName))
                {
                    log?.Invoke("No installer found.");
                    return null;
                }

                process.StartInfo.FileName = installerName;
                process.StartInfo.WorkingDirectory = updateFolder.FullName;
                process.StartInfo.Arguments = "delay update";
                log?.Invoke("Update Process Ready.");
                return process;
            }
            
            // Reached only when the package is not newer; the update folder is then cleared so
            // stale update files are not offered again.
            log?.Invoke("Version in Update folder is not newer than the installed one. (Installed: " + installedVersion + "  In Folder:" + thisPack.Info.Version+")");
            
            // Clean installer files here
            IO.DeleteAllFilesAndDirs(updateFolder.FullName);
            
            return null;
        }


        /// <summary>
        /// Counts listed files whose checksum is missing or differs from the hash stored in the
        /// package; 0 means every file passed. The *h3 prefixes become heading tags in
        /// Installer.Log.
        /// </summary>
        public int CheckInvalidFiles()
        {
            var errorCount = 0;
            foreach (AppFile f in Info.files)
            {
                // A null result is counted as an error, the same as a mismatch.
                var hash = IO.GetFileChecksum(f.FullName(), 2);
                if (hash != null)
                {
                    // The computed hash is compared against the stored one; f?.Hash yields null
                    // for a null entry, which never equals a non-null hash.
                    if (hash.Equals(f?.Hash))
                    {
                        Log?.Invoke($" Passed - {f.Name}");
                    }
                    else
                    {
                        Log?.Invoke("*h3 Checksum didn't match for " + f.Name);
                        Log?.Invoke("   Processed:  " + hash);
                        Log?.Invoke("   In package: " + f.Hash);
                        errorCount++;
                    }
                }
                else
                {
                    Log?.Invoke($" Null - {f.FullName()}");
                    errorCount++;
                }
            }

            return errorCount;
        }

        /// <summary>
        /// Returns null on success, an empty string when the user cancels, and a message for any
        /// other stop. The web path fills the first half of the progress bar with downloads and the
        /// second half with copies, while a local install uses the whole bar for copies.
        /// </summary>
        public string Install(Func<int, string, string> update, bool createDesktopShortcut)
        {
            // Clears any earlier stop so a new install can run after a cancelled one.
            canceled = false;
            if (Info.files == null)
            {
                return "No file list";
            }

            if (Info.files.Length == 0)
            {
                return "Empty File List";
            }
            
            List<AppFile> failedCopy;

            // Web packages are first downloaded into InstallationDir\TEMP_WEB\bin\, so the
            // validation and copy steps below see web and local packages the same way.
            if (Info.isLocationWeb())
            {
                if (Info.InstallationDir == null)
                {
                    return "No Applicaton Path";
                }

                // The TEMP_WEB folder is the parent of this bin folder; cancelling and cleaning up
                // delete that parent, which removes every download.
                var downloadPath = new DirectoryInfo(IO.FileInFolder(Info.InstallationDir, "TEMP_WEB\\bin\\"));

                Log?.Invoke("Downloading Files to temp folder (" + downloadPath.FullName + ")...");

                downloadPath.Create();
                 for (int i=0;i<Info.files.Length;i++)
                 {
                     // Cancelling during download deletes the staged files and returns an empty
                     // string, which callers can tell apart from the null returned on success.
                     if (canceled)
                     {
                         Log?.Invoke("Stopped by user.");
                         try
                         {
                             IO.DeleteAllFilesAndDirs(downloadPath.Parent.FullName);
                         }
                         catch (Exception e)
                         {
                             // Silent
                         }
                         update.Invoke(0,"Installation Cancelled.");
                         return "";
                     }
                     

                      AppFile thisFile = Info.files[i];

                      // The version's dots become underscores in the URL folder, so version 2.1.0
                      // downloads from location/2_1_0/bin/ plus the file name.
                      var source = Info.location + "/" + Info.Version.Replace('.', '_') + "/bin/" + thisFile.Name;
                      
                      
                       var tempPath = new FileInfo(IO.FileInFolder(downloadPath.FullName, thisFile.Name));
                       // A listed name that would resolve outside the download folder, for example
                       // one containing ..\, is skipped and not downloaded.
                       if (!IsInsideFolder(downloadPath.FullName, tempPath.FullName))
                       {
                           Log?.Invoke("*h2 Invalid file name: " + thisFile.Name);
                           continue;
                       }

                       using (var file = new WebClient())
                       {
                           tempPath.Directory.Create();
                           // Removing an older copy first means the download always writes a fresh
                           // file; FileInfo.Delete does nothing when the file doesn't exist.
                           tempPath.Delete();
                           file.DownloadFile(source, tempPath.FullName);
                       }
                       

                       // Downloads fill 0 to 50 percent: with 10 files, file index 3 reports 15.
                       int percent = ((i * 50) / Info.files.Length);
                       update.Invoke(percent, $"Downloading files...");

                 }
                 // From here on the package location is the TEMP_WEB folder, so the copy step
                 // reads sources from location plus bin\ and the cleanup deletes the whole temp
                 // tree.
                 Info.location = IO.NormalizeDir(downloadPath.Parent.FullName);
                 AppFile.ChangeFolder(Info.files, downloadPath.FullName);
            } // End of Downloading Files



            update.Invoke(-1, "Validating files...");
            Log?.Invoke("Validating Files...");

            // An explicit install source replaces every file's folder before validation, so
            // checksums are taken where the files will be copied from.
            if (!String.IsNullOrEmpty(Info.InstallSourceLocation)) {
                AppFile.ChangeFolder(Info.files, Info.InstallSourceLocation);
            }

            // Validation happens before anything installed is touched, so a bad package stops
            // while the current installation is still intact.
            var errorCount = CheckInvalidFiles();
            if (errorCount > 0)
            {
                Log?.Invoke($"{errorCount} checksums don't match");

                var cancelMessage = "Canceled. Installer files didn't pass the validation.";
                
                // For a web install the downloaded files are deleted on failure, and the message
                // says the download couldn't be verified.
                if (Info.isLocationWeb())
                {
                    try
                    {
                        IO.DeleteAllFilesAndDirs(Info.location);
                    }
                    catch (Exception e)
                    {
                        // Silent
                    }

                    cancelMessage = "Canceled. Downloaded files couldn't be verified.";
                }

                update.Invoke(0,cancelMessage);

                return cancelMessage;
            }

            // The installed bin folder is emptied before copying; shortcuts are kept because
            // removeShortcuts is false, and no progress is reported because update is null.
            Uninstall(null, false);
            failedCopy = new List<AppFile>();

            for (int i = 0; i < Info.files.Length; i++)
            {
                // A cancel during copying removes the files copied so far through reverseInstall,
                // and Install returns an empty string.
                if (canceled)
                {
                    Log?.Invoke("Stopped by user.");

                    reverseInstall(update);
                    update.Invoke(0, "Installation Reversed.");
                    return "";
                }
                var thisFile = Info.files[i];

                // The target path is rebuilt from the per-user folder for every file, so entries
                // with subfolders in their names land in matching subfolders under bin.
                FileInfo fileInfo = new FileInfo(getFileInAppFolder("bin\\" + thisFile.Name));

                // A name that would land outside the bin folder counts as a failure and ends the
                // loop at once; the failure count then triggers reversal further down.
                if (!IsInsideFolder(getFileInAppFolder("bin\\"), fileInfo.FullName))
                {
                    failedCopy.Add(thisFile);
                    Log?.Invoke("*h2 Invalid file name: " + thisFile.Name);
                    Log?.Invoke("");
                    break;
                }

                // Source is the package location plus bin\ plus the name unless
                // InstallSourceLocation is set, in which case the name is appended to that folder
                // directly.
                var source = Info.location + "bin\\" + thisFile.Name;

                if (!String.IsNullOrEmpty(Info.InstallSourceLocation))
                {
                    source = Info.InstallSourceLocation + thisFile.Name;
                }
                

                if (!fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }

                if (fileInfo.Exists)
                {
                    fileInfo.Delete();

                }

                var msg = source + "  ->  " + fileInfo.FullName;

                try
                {
                        // A missing source file is recorded as a failure without throwing, so the
                        // loop reaches the failure check below and stops.
                        if (File.Exists(source))
                        {
                            File.Copy(source, fileInfo.FullName);
                        }
                        else
                        {
                            failedCopy.Add(thisFile);
                            Log?.Invoke("*h2 Source File not found: " + thisFile.Name);
                            Log?.Invoke("*h3 " + msg);
                            Log?.Invoke("");
                        }

                        Log?.Invoke("Done " + msg);
                    

                }
                catch (Exception e)
                {
                    failedCopy.Add(thisFile);
                    Log?.Invoke("*h2 Error copying " + thisFile.FullName());
                    Log?.Invoke("*h3 " + msg);
                    Log?.Invoke("*h3 " + e.Message);
                    Log?.Invoke(e.StackTrace);
                    Log?.Invoke("");
                }

                // A local install spreads copies over 0 to 100: with 4 files, the first copy
                // reports 25 and the last 100.
                var percentage = ((i + 1) * 100) / Info.files.Length;

                // A web install maps copies onto 50 to 100 after the download half, measured
                // before the current file, so with 10 files index 0 reports 50.
                if (Info.isLocationWeb())
                    percentage = 50 + ((i * 50) / Info.files.Length);
                
                update.Invoke(percentage, $"Installing... {percentage}%");
                
                // The copy stops at the first failure, so failedCopy never holds more than one
                // entry when the loop ends.
                if (failedCopy.Count > 0) // Errors found, time to finish 
                {
                    break;
                }
            }

            try
            {
                Log?.Invoke("Adding app.info...");
                // The new app.info is written into the bin folder only when every file was copied;
                // it carries the package's file list and settings and records the install time.
                if (failedCopy.Count == 0) new AppInfo(Info.Name, Info.Version, getFileInAppFolder("bin\\"))
                {
                    files = Info.files,
                    InstallDate = DateTime.Now,
                    FirstRun = DateTime.MinValue,
                    isClickOnce = false,
                    MainExe = Info.MainExe,
                    BinFilesHash = Info.BinFilesHash,
                    webInstallation = Info.isLocationWeb(),
                    ReleaseTrack  = Info.ReleaseTrack,
                    BinTotalSize = Info.BinTotalSize,
                    InstallSourceLocation = Info.InstallSourceLocation
                }.Save(getFileInAppFolder("bin\\"));

                // Downloaded files are removed after a web install only on this path; a thrown
                // error here is logged and the install carries on to shortcuts.
                if (Info.isLocationWeb())
                {
                    // Delete downloaded files
                    try
                    {
                        IO.DeleteAllFilesAndDirs(Info.location);
                    }
                    catch (Exception e)
                    {
                        // Silent
                    }
                }
                    
                    
            }
            catch (Exception e)
            {
                Log?.Invoke("Error: " + e.Message + "\n" + e.StackTrace);
            }

            try
            {
                // The fallback name is stored back in Info so that both shortcuts point at the
                // same executable.
                if (Info.MainExe == null)
                {
                    Info.MainExe = "AE Render Boss.exe";
                }

                // Shortcut creation errors are logged but don't count as install failures.
                IO.CreateShortcut(getFileInAppFolder("bin\\"+Info.MainExe), Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), Info.Name);

                if (createDesktopShortcut)
                {
                    IO.CreateShortcut(getFileInAppFolder("bin\\"+Info.MainExe), Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Info.Name);
                }

            }
            catch (Exception e)
            {
                Log?.Invoke("Error creating shortcuts: " + e.Message + "\n" + e.StackTrace);

            }

            Log?.Invoke($"*h3 Finished Installing. Errors: {failedCopy.Count}");
            // Any failed copy removes the installed files again, and Install returns advice text
            // instead of null.
            if (failedCopy.Count > 0)
            {
                if (Info.isLocationWeb())
                {
                    Log?.Invoke($"*h2 {failedCopy.Count} errors (Web Installation) - {Info.Name} {Info.Version}");
                }
                else
                {
                    Log?.Invoke($"*h2 {failedCopy.Count} errors (Offline Installation) - {Info.Name} {Info.Version}");
                }

                reverseInstall(update);
                update.Invoke(0, "Errors found. The installation was reversed.");

                return "There was an error. Here are a couple of things you can try:\n\n"
                    + "-If you're installing from the web, check your internet connection\n"
                    + "-Change the installation source (offline vs web)\n"
                    + "-Download the installer again\n"
                    + "-Download the alternate installer\n\n"
                + "If you keep having issues email support@vendor.example";
            }

            update.Invoke(100, "Finished Installing " + Info.Version);

            return null;
        }

        /// <summary>
        /// Wraps the accumulated HTML log with the current time and writes it to log.html in the
        /// working directory; any write error is ignored.
        /// </summary>
        public static void SaveLog(string htmlLog)
        {
            try
            {
                var html = "<html><body><h2>Logs:</h2>" + htmlLog + "<br>" + "Date: " + DateTime.Now.ToString() + "</body><html>";
                System.IO.File.WriteAllText("log.html", html);

            }
            catch (Exception e)
            {
                // Ignored
            }
        }

        /// <summary>
        /// Deletes each listed file from the installed bin folder, whether or not it was copied in
        /// this run; names that resolve outside the folder are skipped, and delete errors are
        /// ignored.
        /// </summary>
        private void reverseInstall(Func<int, string, string> update)
        {
            for (int i = 0; i < Info.files.Length; i++)
            {
                AppFile thisFile = Info.files[i];
                FileInfo fileInfo = new FileInfo(getFileInAppFolder("bin\\" + thisFile.Name));
                if (!IsInsideFolder(getFileInAppFolder("bin\\"), fileInfo.FullName))
                {
                    continue;
                }
                Log?.Invoke("Removing " + fileInfo.FullName);
                try
                {
                    fileInfo.Delete();
                }
                catch (Exception e)
                {
                    //Ignored
                }

                // Progress counts down while undoing: with 4 files it reports 100, 75, 50 and 25.
                int percent = ((Info.files.Length - i) * 100) / Info.files.Length;
                update.Invoke(percent, "Reversing Installation...");

                // The short pause slows the countdown so each progress step can be seen.
                System.Threading.Thread.Sleep(30);
            }
        }

        /// <summary>
        /// True when path resolves to a place inside folder; both are made absolute first, so ..\
        /// parts are resolved before comparing.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder);
            // A trailing separator makes the prefix test match whole folder names, so C:\App\bin\
            // does not match C:\App\bin2\x.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            // The comparison ignores case, as Windows paths do.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns every line of an existing file, or null for a null path or a missing file.
        /// </summary>
        private string[] GetLinesFromFile(string file)
        {
            if (file == null)
            {
                return null;
            }

            var fileInfo = new FileInfo(file);

            if (fileInfo.Exists)
            {
                return System.IO.File.ReadAllLines(fileInfo.FullName);
            }

            return null;
        }

        /// <summary>
        /// Downloads text and returns its lines with blank ones removed; returns null and logs if
        /// the request fails.
        /// </summary>
        private string[] GetLinesFromWeb(string url)
        {
            // A null URL falls back to the default app.info address.
            if (url == null)
            {
                url = WebTools.WebAddress(@"http://downloads.example/software/downloads/renderboss/bin/app.info");
            }

            try
            {
                // Splitting on both \n and \r turns each CRLF into an empty entry between the
                // lines, which the loop below removes.
                List<string> wLines = Net.HttpGet(url).Split(new char[] { '\n', '\r' }).ToList();

                for (var i = 0; i < wLines.Count; i++)
                {
                    if (wLines[i].Length == 0)
                    {
                        wLines.RemoveAt(i);
                        // Stepping back after a removal rechecks the index that the next line has
                        // moved into, so consecutive blanks are all removed.
                        i--;
                    }
                }

                return wLines.ToArray();
            }
            catch (Exception e)
            {

                Log?.Invoke("Error getting lines from " + url + ": " + e.Message);
                return null;
            }
        }
    }


    /// <summary>
    /// Drives the installer screen: it reads the installed package, builds packages from a local
    /// folder and the web, chooses the newest one to install, and asks an update service whether an
    /// update is allowed.
    /// </summary>
    class Installer
    {
        /// <summary>
        /// Filled by Load and checkInstallation; newestPack is one of the three built in Load, and
        /// LatestPackage picks it.
        /// </summary>
        public InstallationPackage webPack, localPack, installedPack, selectedPack, newestPack;
        /// <summary>
        /// Receives progress and status as percent and text; -1 is passed with status text that has
        /// no percent, such as the installed version.
        /// </summary>
        private Func<int,string,string> setStatus;
        private string localFile;
        /// <summary>
        /// Set only by checkLatestVersionAzure after the server's reply parses; null after any
        /// failure.
        /// </summary>
        public VersionData webVersion;

        /// <summary>
        /// localDir is the folder used for the local package when Load runs.
        /// </summary>
        public Installer(Func<int, string, string> updateStatusMethod, string localDir)
        {
            setStatus = updateStatusMethod;
            localFile = localDir;

        }


        /// <summary>
        /// The installed package is read only if it hasn't been read yet; the local and web
        /// packages are rebuilt each time.
        /// </summary>
        public void Load()
        {
            if (installedPack == null)
                checkInstallation();

            // Every package built here logs through the static Log, so all output collects in
            // HtmlLog.
            localPack = new InstallationPackage(localFile, Log);

            webPack =
                new InstallationPackage(
                    WebTools.WebAddress("http://downloads.example/software/downloads/renderboss/bin/app.info"), Log);

            // The installed package comes first in the list, so it is the starting point the local
            // and web packages are compared against.
            newestPack = LatestPackage(new[] { installedPack, localPack, webPack });
            Console.WriteLine("Newest Location: " + newestPack.Info.location);

        }

        /// <summary>
        /// Rereads the installed package and returns it, or null when no version could be read from
        /// its app.info.
        /// </summary>
        internal InstallationPackage getInstalledPackage()
        {
            var p = IO.GetFileInUserFolder("Render Boss\\bin\\");
            installedPack =
                new InstallationPackage(p, Log);

            if (installedPack?.Info.Version == null)
            {
                return null;
            }

            return installedPack;
        }


        /// <summary>
        /// Posts form fields and returns the response body as UTF-8 text. On failure it returns
        /// ":::" plus the error message unless throws is true.
        /// </summary>
        public static string Post2(string url, NameValueCollection data, int timeout = 5000, bool throws = false)
        {
            try
            {
                using (WebClient wb = new WebClient())
                {
                    byte[] response = wb.UploadValues(url, "POST", data);
                    return System.Text.Encoding.UTF8.GetString(response);
                }
            }
            catch (Exception e)
            {
                if (throws)
                    throw e;
                // The ::: prefix marks an error text in place of a server reply;
                // checkLatestVersionAzure looks for the same prefix.
                return ":::" + e.Message;
            }
        }

        /// <summary>
        /// Sends a JSON body and returns the response text; only WebException is caught and turned
        /// into the ::: error text, so any other exception reaches the caller.
        /// </summary>
        public static string Post(string url, string json, int timeout = 5000, bool throws = false)
        {
            try
            {
                var request = System.Net.WebRequest.CreateHttp(url);
                request.Timeout = timeout;
                request.Method = "POST";
                request.ContentType = "application/json";

                var jsonData = System.Text.Encoding.UTF8.GetBytes(json);
                request.ContentLength = jsonData.Length;
                // ContentLength is set before writing so the body length matches the header.
                request.GetRequestStream().Write(jsonData, 0, jsonData.Length);

                var response = request.GetResponse();
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException e)
            {
                if (throws)
                    throw e;
                // With throws false, callers tell a failure apart from a reply only by the :::
                // prefix.
                return ":::" + e.Message;
            }
        }

        /// <summary>
        /// Replaces each backslash followed by hex digits with the character for that number; the
        /// text between matches is copied unchanged.
        /// </summary>
        public static string UnescapeCodes(string src)
        {
            // The match is greedy, so every hex digit after the backslash is used: a\41-z becomes
            // aA-z, but \41b is read as the single code 41B.
            var p = new Regex(@"\\([0-9A-Fa-f]+)");
            var buf = new StringBuilder();
            int pos = 0;
            foreach (Match m in p.Matches(src))
            {
                buf.Append(src.Substring(pos, m.Index - pos));
                // pos moves past each escape so the next Substring copies only the literal text
                // between matches.
                pos = m.Index + m.Length;
                // The hex digits are parsed as an int and cast to a single UTF-16 char.
                var cp = System.Convert.ToInt32(m.Groups[1].ToString(), 16);
                buf.Append((char)cp);
            }
            buf.Append(src.Substring(pos));
            return buf.ToString();
        }

        /// <summary>
        /// Replaces each \x followed by two hex digits with that character; \x41 becomes A.
        /// </summary>
        private string remEscChars(string str)
        {
            int pos = 0;
            string strHex = null;
            string strChar = null;

            // Each pass replaces every copy of the found sequence at once, and the loop runs until
            // no \x is left.
            try
            {
                //Locate the escaped sequences
                while ((pos = str.IndexOf(@"\x")) >= 0)
                {
                    //Get the ascii value ...
                    strHex = str.Substring(pos + 2, 2);

                    //Convert it to an ASCII character ...
                    strChar = Convert.ToString(Convert.ToChar(Convert.ToInt32(strHex, 16)));

                    //Replace the sequence with the proper ASCII character ...
                    str = str.Replace(@"\x" + strHex, strChar);
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return str;

        }


        /// <summary>
        /// Posts the release track to the update service and returns its verdict; every failure
        /// comes back as an UpdateResult with allowed false and a reason rather than as an
        /// exception.
        /// </summary>
        internal UpdateResult checkLatestVersionAzure(string releaseTrack = null)
        {
            var azureFunctionURL =
                WebTools.WebAddress("https://updatehandler.example/api/UpdateChecker?code=YOUR_FUNCTION_KEY");

            // A null track defaults to stable.
            if (releaseTrack == null)
            {
                releaseTrack = "stable";
            }
            // The anonymous object is sent as JSON with a key and a releaseTrack property.
            var resquestData = new { key = "", releaseTrack = releaseTrack };
           

            var client = new RestClient(azureFunctionURL);
            var request = new RestRequest();
            // The 20-second timeout is longer than the 5-second default that Post and Post2 use.
            request.Timeout = 20000; // milliseconds
            request.AddHeader("Content-Type", "application/json");
            request.AddJsonBody(resquestData);

            IRestResponse response = client.Post<UpdateResult>(request);

            // The reply body is treated as an escaped, quoted JSON string: it is unescaped and
            // then the surrounding quotes are trimmed so the text can be parsed as an
            // UpdateResult.
            string originalString = System.Text.RegularExpressions.Regex.Unescape(response?.Content);
            // Trim removes every leading and trailing double quote, not just one pair.
            originalString = originalString.Trim(new Char[] { '"' });

            // Cleared first so that a failed check leaves no version from an earlier call.
            webVersion = null;

            if (originalString == null)
            {
                return new UpdateResult()
                {
                    allowed = false,
                    reason = "No response from server"
                };
            }
            // A reply that starts with :: is read as an error text; the ::: marker is cut off and
            // the rest becomes the reason.
            if (originalString.StartsWith("::"))
            {
                return new UpdateResult()
                {
                    allowed = false,
                    reason = originalString.Replace(":::", "").Trim()
                };
            }

            try
            {
                UpdateResult result = Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateResult>(originalString);
                // The version is kept only after a successful parse, for use by other code that
                // reads webVersion.
                webVersion = result.version;
                return result;
            }
            catch (Exception e)
            {
                return new UpdateResult
                {
                    allowed = false,
                    reason = "Couldn't parse response: " + e.Message
                };
            }
        }



        /// <summary>
        /// Collects HTML for every logged line across all packages; SaveLog writes it out.
        /// </summary>
        public static string HtmlLog = "";

        /// <summary>
        /// Writes a line to the console and appends it to HtmlLog. A leading * followed by a tag
        /// and a space wraps the text in that tag; returning null lets it serve as the packages'
        /// Func logger.
        /// </summary>
        public static string Log(string text)
        {
            // Empty text adds a line break to both outputs; processing then carries on with the
            // same text.
            if (string.IsNullOrEmpty(text))
            {
                Console.WriteLine();
                HtmlLog += "<br>";
            }

            string htmlTag = null;

            // Only text starting with * and longer than two characters can carry a tag, and only
            // when it contains a space.
            if (text.StartsWith("*") && text.Length > 2)
            {
                var templates = text.IndexOf(' ');
                if (templates != -1)
                {
                    // The tag is everything between the * and the first space: in *h2 Invalid
                    // file, the space is at index 3, so the tag is h2.
                    htmlTag = text.Substring(1, templates - 1);
                    // This cut keeps two characters before the space: *h2 Invalid becomes 2
                    // Invalid, and the Substring(2) below leaves Invalid.
                    text = text.Substring(templates - 1);
                }
            }


            if (htmlTag != null)
            {
                // Drops the two leftover characters from the cut above, so only the message is
                // shown.
                text = text.Substring(2);
            }

            Console.WriteLine(text);
            if (htmlTag != null)
            {
                HtmlLog = HtmlLog + "<" + htmlTag + ">";
            }

            HtmlLog += text;

            if (htmlTag != null)
            {
                HtmlLog = HtmlLog + "</" + htmlTag + ">";
            }

            // Heading tags (names starting with h) get no extra <br>, because the heading already
            // ends its line; untagged and other tagged text do.
            if (htmlTag == null)
            {
                HtmlLog += "<br>";
            }
            else if (!htmlTag.StartsWith("h"))
            {
                HtmlLog += "<br>";
            }


            return null;
        }


        /// <summary>
        /// Reads app.info from the per-user bin folder into installedPack and, when a version was
        /// found, shows it in the status line.
        /// </summary>
        private void checkInstallation()
        {
            var p = IO.GetFileInUserFolder("Render Boss\\bin\\");
            installedPack =
                new InstallationPackage(p, Log);

            if (installedPack?.Info.Version != null)
            {
                // -1 goes with status text that has no percent, as in Install's validation step.
                setStatus?.Invoke(-1, "Version " + installedPack.Info.Version + " is installed");

            }

        }


        public static bool ChangeShortcut = true;

        /// <summary>
        /// Installs the newest package without a desktop shortcut unless it is the installed
        /// package object itself; the result string from Install is discarded.
        /// </summary>
        public void InstallNewest()
        {
            // This compares references, so it only skips when LatestPackage returned
            // installedPack.
            if (newestPack != installedPack)
            {
                newestPack?.Install(setStatus, false);

            }
        }

        /// <summary>
        /// Returns null for a null or empty array. A package replaces the current pick only when
        /// CompareVersions returns 1 for it against that pick, so among equal versions the first
        /// one in the array stays.
        /// </summary>
        public InstallationPackage LatestPackage(InstallationPackage[] packs)
        {
            if (packs == null)
            {
                return null;
            }
            if (packs.Length == 0)
            {
                return null;
            }

            InstallationPackage latest = null;

            foreach (InstallationPackage thisIns in packs)
            {
                // latest is null on the first pass, so the first package is compared against a
                // null version.
                if (Versioning.CompareVersions(thisIns.Info.Version, latest?.Info.Version) == 1)
                {
                    latest = thisIns;
                }

            }

            return latest;
        }
    }
}
