/*
 * Static helpers that find, read, write, delete, hide and mark files and folders for sync tools,
 * with branches for Windows and for other systems. Folder lookups start from special folders or
 * the program's base folder and join names through FileInFolder and NormalizeDir. After Effects
 * URIs become local paths in two steps: UriToNeutralPath gives a form with '/' separators and
 * drives written as "/c", and UriToLocalPath turns that into this machine's form. FindCommonPath
 * matches the shared tail of two paths to split off a Windows root and a Mac root. Deletes retry
 * with a pause between attempts, and a wildcard name is deleted file by file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace QuaviBex {
    public static partial class IO {

        /**APP AND USER FOLDERS**/
        public static string GetFilepathInAppFolder(string file = "") {
            // The Render Boss folder under ApplicationData is created on every call, so callers
            // get a path whose folder exists; the file itself isn't created.
            string appDir = NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) + "Render Boss" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(appDir);
            return NormalizeDirSeparators(appDir + file);
        }

        public static DirectoryInfo GetAppDirInUserFolder() {
            return new DirectoryInfo(GetFilepathInAppFolder());
        }

        /// <summary>
        /// A null sub is treated as empty and gives the Render Boss folder itself.
        /// </summary>
        public static DirectoryInfo GetSubDirInUserFolder(string sub = null) {
            return new DirectoryInfo(GetFilepathInAppFolder(sub ?? ""));
        }

        // Windows: %APPDATA%; elsewhere the home folder (callers pass "/Library/Preferences/..." there)
        public static string GetFilepathInUserAppDataFolder(string file) {
            return FileInFolder(Environment.GetFolderPath(Tools.IsOSWindows() ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.UserProfile), file);
        }

        public static string GetFilepathInInstalledFolder(string file) {
            // BaseDirectory is the folder the program was loaded from, not the current working
            // directory.
            return FileInFolder(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        public static string GetFileInMyDocuments(string file) {
            return FileInFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), file);
        }

        // The 32-bit Program Files folder, ending with a separator
        public static string GetProgramFilesFolder() {
            return NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        }

        public static DirectoryInfo GetSubdir(DirectoryInfo dir, string sub) {
            // A null dir gives null instead of throwing; GetFileInDir has no such check.
            return dir == null ? null : new DirectoryInfo(FileInFolder(dir.FullName, sub));
        }

        public static FileInfo GetFileInDir(DirectoryInfo dir, string file) {
            return new FileInfo(FileInFolder(dir.FullName, file));
        }

        /**PATHS**/
        // '|' as separator: keep the separator the path already uses (the first one found), or the system's one
        static char ResolveSeparator(string path, char dividerChar) {
            if (dividerChar != '|')
                return dividerChar;
            // Example: "C:/x\y" gives '/', the first separator met; "name" has none and gives the
            // system's separator.
            int i = path.IndexOfAny(new[] { '\\', '/' });
            return i < 0 ? Path.DirectorySeparatorChar : path[i];
        }

        public static string FilenameOnly(this string filepath, bool lowerCase = true) {
            if (filepath == null)
                return null;
            // LastIndexOfAny gives -1 when there is no separator, so the +1 keeps the whole
            // string: "a\b/C.TXT" and "C.TXT" both give "c.txt".
            string name = filepath.Substring(filepath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            return lowerCase ? name.ToLower() : name;
        }

        // The folder part of a path, with its trailing separator
        public static string FolderOnly(string filepath) {
            // A path with no separator gives an empty string; only a null path gives null.
            // "a\b\c.txt" gives "a\b\".
            return filepath?.Substring(0, filepath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        public static string ExtractExtension(string filepath) {
            // Path.GetExtension gives ".aep", which becomes "aep"; a name without an extension
            // gives an empty string.
            return Path.GetExtension(filepath).TrimStart('.');
        }

        // Unicode composed form, so folder names typed on Mac (decomposed) and Windows match
        public static string NormalizeCulture(string text) {
            return text?.Normalize(System.Text.NormalizationForm.FormC);
        }

        // After Effects style path: decoded, '/' separators, drive "C:" as "/c"
        public static string UriToNeutralPath(string uri) {
            if (string.IsNullOrWhiteSpace(uri))
                return uri;
            // Escapes are decoded first and backslashes turned into '/': "C%3A\My%20Folder"
            // becomes "C:/My Folder".
            string path = Uri.UnescapeDataString(uri).Replace('\\', '/');
            if (path.Length > 2 && path[0] == '/' && path[2] == ':') // "/C:/..." as in Uri.AbsolutePath
                path = path.Substring(1);
            // A leading drive letter becomes a lowercase root folder: "C:/My Folder/x.aep" gives
            // "/c/My Folder/x.aep"; a path with no drive passes through unchanged.
            if (path.Length > 1 && path[1] == ':' && char.IsLetter(path[0]))
                path = "/" + char.ToLower(path[0]) + path.Substring(2);
            return path;
        }

        // An After Effects URI ("/c/My%20Folder/x.aep", "~/Desktop/x.mov") as a path of this machine
        public static string UriToLocalPath(string uri, bool resolveHome = true) {
            if (string.IsNullOrWhiteSpace(uri))
                return uri;
            string path = UriToNeutralPath(uri);
            // A leading "~" is swapped for the user profile folder, so "~/Desktop/x.mov" starts at
            // the home folder; resolveHome false keeps the "~".
            if (resolveHome && path.StartsWith("~"))
                path = NormalizeDirSeparators(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), '/') + path.Substring(1);
            // Outside Windows the neutral form is returned as the local path.
            if (!Tools.IsOSWindows())
                return path;
            // Only a first folder of one letter counts as a drive: "/c/My Folder" becomes "C:/My
            // Folder" and then "C:\My Folder", and "/c" alone becomes "C:", while "/cd/x" stays a
            // folder.
            if (path.Length > 1 && path[0] == '/' && char.IsLetter(path[1]) && (path.Length == 2 || path[2] == '/'))
                path = char.ToUpper(path[1]) + ":" + path.Substring(2);
            return path.Replace('/', '\\');
        }

        public static string WindowsPathToJsPath(string path) {
            return TextTools.UrlEncode(UriToNeutralPath(path));
        }

        /// <summary>
        /// Result of FindCommonPath: the part of each path before their shared tail; both are null
        /// when the paths share no trailing name.
        /// </summary>
        public class CommonPaths {
            public string Root1;
            public string Root2;
        }

        /// <summary>
        /// Result of FindCommonPathMacAndWindows: the shared tail as written in the Windows path,
        /// and each platform's root before it.
        /// </summary>
        public class CrossPlatformPaths {
            public string CommonEnd;
            public string MacRoot;
            public string WinRoot;
        }

        // Longest common trailing part (folder names, case-insensitive) of two paths; the roots are what precedes it
        public static CommonPaths FindCommonPath(string path1, string path2) {
            char[] separators = { '\\', '/' };
            // Empty entries are dropped so doubled or trailing separators don't upset the
            // name-by-name match.
            string[] names1 = path1.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            string[] names2 = path2.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            int common = 0;
            // Names are compared from the end backwards until one differs or a path runs out.
            // Example: "D:\Proj\Shots\a" and "/Volumes/Work/Proj/Shots/a" share 3 names, so
            // RemoveLastNames gives the roots "D:\" and "/Volumes/Work/".
            while (common < names1.Length && common < names2.Length
                && names1[names1.Length - 1 - common].Equals(names2[names2.Length - 1 - common], StringComparison.OrdinalIgnoreCase))
                common++;
            if (common == 0)
                return new CommonPaths();
            return new CommonPaths { Root1 = RemoveLastNames(path1, common), Root2 = RemoveLastNames(path2, common) };
        }

        static string RemoveLastNames(string path, int count) {
            for (int i = 0; i < count; i++) {
                // Each pass trims trailing separators and then cuts after the last separator left,
                // removing one name and keeping the separator before it.
                path = path.TrimEnd('\\', '/');
                path = path.Substring(0, path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            }
            return path;
        }

        public static CrossPlatformPaths FindCommonPathMacAndWindows(string winPath, string macPath) {
            CommonPaths roots = FindCommonPath(winPath, macPath);
            // CommonEnd is the Windows path after its root, so it keeps Windows separators: root
            // "D:\" of "D:\Proj\Shots\a" leaves "Proj\Shots\a". It is null when nothing is shared.
            return new CrossPlatformPaths { WinRoot = roots.Root1, MacRoot = roots.Root2, CommonEnd = roots.Root1 == null ? null : winPath.Substring(roots.Root1.Length) };
        }

        public static string NormalizeFtpServer(string server, string port, string path) {
            return Net.normalizeFtpServer(server, port, path);
        }

        /**READING**/
        public static string ReadFileText(string file) {
            return ReadFileText(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        // Reads from byte :offset to the end
        public static string ReadFileText(string file, FileMode mode, FileAccess access, FileShare share, long offset) {
            // A missing file gives null rather than an exception.
            if (!File.Exists(file))
                return null;
            using (var fs = new FileStream(file, mode, access, share)) {
                // offset counts bytes, not characters: offset 10 starts decoding at the eleventh
                // byte of the file.
                fs.Seek(offset, SeekOrigin.Begin);
                using (var sr = new StreamReader(fs))
                    return sr.ReadToEnd();
            }
        }

        public static string[] ReadFileLines(string file) {
            // "\r\n" is listed before "\n" so Windows line ends leave no '\r' behind; a file
            // ending in a newline gives a last empty entry.
            return ReadFileText(file)?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        public static string[] TryReadFileLines(string file) {
            // Same splitting as ReadFileLines, applied to TryReadFileText's result; null stays
            // null.
            return TryReadFileText(file)?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        // Reads files through (to get them into the disk cache); returns the time taken
        public static string PrereadFiles(List<FileInfo> files) {
            var watch = Stopwatch.StartNew();
            // Files are read one after another; the byte total is what was actually read, not the
            // sizes the FileInfo objects report.
            long bytes = files.Sum(f => PrereadFile(f));
            return string.Format("Read {0} files ({1} bytes) in {2} millis", files.Count, bytes, watch.ElapsedMilliseconds);
        }

        public static string PrereadFilesMultiThreaded(List<FileInfo> files, int threads) {
            var watch = Stopwatch.StartNew();
            long bytes = 0;
            // Math.Max turns a thread count of 0 or less into 1, which Parallel.ForEach accepts.
            // Interlocked.Add keeps the shared byte total right while several threads add to it.
            System.Threading.Tasks.Parallel.ForEach(files, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) },
                f => Interlocked.Add(ref bytes, PrereadFile(f)));
            return string.Format("Read {0} files ({1} bytes) in {2} millis with {3} threads", files.Count, bytes, watch.ElapsedMilliseconds, threads);
        }

        static long PrereadFile(FileInfo file) {
            long total = 0;
            // A new 1,000,000-byte buffer is used for each file; the data is thrown away and only
            // the count is kept. FileShare.ReadWrite lets files that other programs have open
            // still be read.
            var buffer = new byte[1000000];
            using (var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                int read;
                while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                    total += read;
            }
            return total;
        }

        // Oldest first
        public static List<string> SortFilesByLastWrite(List<string> files) {
            // File.GetLastWriteTime gives a fixed early time for a missing file rather than
            // throwing, so missing files sort first.
            return files.OrderBy(f => File.GetLastWriteTime(f)).ToList();
        }

        /**WRITING**/
        public static bool TryWriteLinesToFile(string file, string[] content) {
            // FileMode.Create replaces an existing file; 10 and 100 sit in the places where
            // TryWriteToFile forwards its attempts and pause.
            return TryWriteLinesToFile(file, content, FileMode.Create, FileAccess.Write, FileShare.Read, 10, 100, false, false);
        }

        public static bool TryWriteToFile(string file, string[] content, int attempts, int pause, bool printFailedAttemps, bool throwException) {
            return TryWriteLinesToFile(file, content, FileMode.Create, FileAccess.Write, FileShare.Read, attempts, pause, printFailedAttemps, throwException);
        }

        public static void WriteTextToFile(string filepath, string text, bool createDirs, bool append) {
            // When createDirs is set, the file's folder is created first. append selects
            // FileMode.Append, which adds to an existing file or creates it, and otherwise Create
            // replaces the file.
            if (createDirs)
                CreateAllDirs(new FileInfo(filepath).Directory);
            WriteLinesToFile(filepath, text, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        // Copies to the folders that exist, only where the file differs
        public static Tuple<string[], string[]> CopyFileToMultipleFolders(string source, string[] dirs) {
            return CopyFileToMultipleFolders(source, dirs, false, true);
        }

        /**DELETING**/
        // :file may hold wildcards (* ?) in its name part
        public static bool TryDeleteFile(string file, int attempts = 3, int pause = 100) {
            // Only the name part is checked for wildcards; the folder part is used as written.
            string name = Path.GetFileName(file);
            if (name.IndexOfAny(new[] { '*', '?' }) >= 0) {
                string dir = Path.GetDirectoryName(file);
                // A missing folder means nothing matches, and that counts as success.
                if (!Directory.Exists(dir))
                    return true;
                bool all = true;
                // Each match gets its own attempts, and the loop goes on after a failure; the
                // result is true only if every match was deleted.
                foreach (var f in Directory.GetFiles(dir, name))
                    all &= TryDeleteFile(f, attempts, pause);
                return all;
            }
            // File.Delete doesn't throw for a missing file whose folder exists, so that case
            // returns true at once. The pause comes only between attempts, never after the last,
            // and attempts of 0 or less return false without trying.
            for (int i = 0; i < attempts; i++) {
                try {
                    File.Delete(file);
                    return true;
                } catch (Exception) {
                    if (i < attempts - 1)
                        Thread.Sleep(pause);
                }
            }
            return false;
        }

        public static bool TryDeleteFile(FileInfo file, int attempts, int pause) {
            return TryDeleteFile(file.FullName, attempts, pause);
        }

        public static System.Threading.Tasks.Task<bool> TryDeleteFileAsync(string file) {
            // Runs the default three attempts with 100 ms pauses on a thread-pool task.
            return System.Threading.Tasks.Task.Run(() => TryDeleteFile(file));
        }

        public static bool TryDeleteDir(DirectoryInfo dir, int attempts, int pause) {
            for (int i = 0; i < attempts; i++) {
                try {
                    // Refresh reads the folder's state again, so a folder that is already gone
                    // counts as success instead of throwing.
                    dir.Refresh();
                    if (dir.Exists)
                        dir.Delete(true);
                    return true;
                } catch (Exception) {
                    if (i < attempts - 1)
                        Thread.Sleep(pause);
                }
            }
            return false;
        }

        /**ATTRIBUTES AND SYNC**/
        // Returns true when the folder ends up in the requested state
        public static bool SetDirHideState(DirectoryInfo dir, bool hide = true, bool recursive = false) {
            // The folder itself is always included; recursive adds every file and subfolder below
            // it.
            var items = new List<FileSystemInfo> { dir };
            if (recursive)
                items.AddRange(dir.GetFileSystemInfos("*", SearchOption.AllDirectories));
            foreach (var item in items)
                item.Attributes = hide ? item.Attributes | FileAttributes.Hidden : item.Attributes & ~FileAttributes.Hidden;
            // A failure to set any item's attributes throws rather than returning false; the
            // returned value checks only the top folder.
            dir.Refresh();
            return ((dir.Attributes & FileAttributes.Hidden) != 0) == hide;
        }

        public static void UnhideFile(string file) {
            File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.Hidden);
        }

        // Gives everyone full control of :file (Windows ACL)
        public static void OpenAccess(string file) {
            if (!Tools.IsOSWindows())
                return;
            // Adds an allow rule for the Everyone group (WorldSid) to the current ACL and writes
            // it back; existing rules stay.
            FileSecurity security = File.GetAccessControl(file);
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            File.SetAccessControl(file, security);
        }

        // Marks :path as ignored by Dropbox (com.dropbox.ignored stream on Windows, extended attribute elsewhere)
        public static bool IgnoreDropboxPath(string path) {
            try {
                if (Tools.IsOSWindows()) {
                    // The ":com.dropbox.ignored" suffix writes an NTFS alternate data stream on
                    // the file or folder, not a separate file.
                    File.WriteAllText(path + ":com.dropbox.ignored", "1");
                    return true;
                }
                // The path is quoted for xattr, and success is read from its exit code; failing to
                // start xattr throws and ends in the catch.
                var process = Process.Start(new ProcessStartInfo("xattr", "-w com.dropbox.ignored 1 \"" + path + "\"") { UseShellExecute = false, CreateNoWindow = true });
                process.WaitForExit();
                return process.ExitCode == 0;
            } catch (Exception e) {
                Log?.Invoke("Couldn't set Dropbox to ignore " + path + ": " + e.Message);
                return false;
            }
        }

        public static bool AddEntriesToResilioSyncIgnoreFile(string dir) {
            return AddEntriesToResilioSyncIgnoreFile(new DirectoryInfo(dir));
        }

        // Adds :dir (relative to the synced folder holding .sync/IgnoreList) to that IgnoreList; false if no synced folder is found
        public static bool AddEntriesToResilioSyncIgnoreFile(DirectoryInfo dir) {
            // The search starts at the parent and walks upward, so the nearest enclosing folder
            // that has .sync/IgnoreList is used.
            for (DirectoryInfo root = dir.Parent; root != null; root = root.Parent) {
                string ignoreList = FileInFolder(root.FullName, ".sync/IgnoreList");
                if (!File.Exists(ignoreList))
                    continue;
                // The entry is dir's path below that root: root "D:\Sync" and dir
                // "D:\Sync\cache\tmp" give "cache\tmp", with the separators dir's path uses.
                string entry = dir.FullName.Substring(root.FullName.Length).Trim('\\', '/');
                // An exact line match keeps the same entry from being added twice; the leading
                // newline keeps the entry off a last line that has no line end.
                if (!File.ReadAllLines(ignoreList).Contains(entry))
                    File.AppendAllText(ignoreList, Environment.NewLine + entry);
                return true;
            }
            return false;
        }

        public static void RevealFileInFolder(FileInfo file) {
            // Explorer's /select opens the folder with the file highlighted; other systems just
            // open the containing folder.
            if (Tools.IsOSWindows())
                Process.Start("explorer.exe", "/select,\"" + file.FullName + "\"");
            else
                OpenWithSystem(file.Directory.FullName);
        }

        public static void OpenWithSystem(string path) {
            try { Process.Start(path); }
            catch (System.ComponentModel.Win32Exception) { Process.Start("xdg-open", "\"" + path + "\""); } // Mono can fail to shell-execute a file, folder or URL: open it with the system opener
        }

        public static void CreateDesktopShortcut(string targetFile, string path, string shortcutName) {
            CreateShortcut(targetFile, path, shortcutName);
        }

        /**HASHES**/
        public static string GetFileChecksum(string file) {
            // SHA-256 is the default for both checksum helpers.
            return GetFileChecksum(file, HASH_SHA256);
        }

        public static string GetFilesChecksum(FileInfo[] files) {
            return GetFilesChecksum(files, HASH_SHA256);
        }
    }
}
