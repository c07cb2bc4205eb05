/*
 * Static file-system helpers for reading, writing, moving, copying, hashing, deleting and zipping
 * files, and for building paths. Writes go through WriteLinesToFile, which TryWriteLinesToFile
 * retries; the temp-file helpers use that retry to fill a side file, then TryMoveFile moves it
 * over the target. Reads work the same way: ReadFileText does the reading and TryReadFileText
 * retries it. Path joining goes through NormalizeDir and NormalizeDirSeparators. The only shared
 * state is the Log delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace QuaviBex {
    public static partial class IO {
        /// <summary>
        /// Optional sink for error text. Callers invoke it with ?. so leaving it null is allowed,
        /// and any value it returns is ignored.
        /// </summary>
        public static Func<string, string> Log;


        /// <summary>
        /// Appends the name to the roaming application-data folder after NormalizeDir gives that
        /// folder a trailing separator, e.g. "cfg.txt" becomes "&lt;AppData&gt;\cfg.txt".
        /// </summary>
        public static string GetFileInUserFolder(string file) {
            return NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) + file;
        }


        /**
         * List files in folder, recursively
         */
        public static string[] ListFilesInFolder(string dir) {
            // Matches every file and recurses into subfolders. Like the full overload, it returns
            // paths relative to dir, or null on a blank dir or any error.
            return ListFilesInFolder(dir, "*", true);
        }

        /**HASHES**/
        public const int HASH_MD5 = 1;
        /// <summary>
        /// These select the algorithm in GetFileChecksum. Any other value, including 1, falls back
        /// to MD5.
        /// </summary>
        public const int HASH_SHA256 = 2;
        public const int HASH_SHA512 = 3;
        public static string GetFilesChecksum(string[] files, int type) {
            // -> Combine ALL file checksums, by combining (and checksumming) their content checksum AND their lengths
            return GetFilesChecksum(null, files, type);
        }

        /// <summary>
        /// When folder is null, each entry is used as given. Otherwise FileInFolder joins it to the
        /// folder. Array order is kept, and the chained hash depends on that order.
        /// </summary>
        public static string GetFilesChecksum(string folder, string[] files, int type) {
            var fs = new FileInfo[files.Length]; // -> Combine ALL file checksums, by combining (and checksumming) their content checksum AND their lengths
            for (var i = 0; i < files.Length; i++) {
                var f = files[i];
                if (folder != null) {
                    f = FileInFolder(folder, files[i]);
                }
                fs[i] = new FileInfo(f);
            }
            return GetFilesChecksum(fs, type);
        }

        /// <summary>
        /// Folds the files into one running hash: h1 = GetHash("" + len1 + cs1), then h2 =
        /// GetHash(h1 + len2 + cs2), and so on. Reordering the files changes the result, and an
        /// empty array returns "".
        /// </summary>
        public static string GetFilesChecksum(FileInfo[] files, int type) {
            var hash = "";
            foreach (var f in files) {
                // For a file that does not exist, GetFileChecksum returns null, and f.Length
                // throws before the hash is updated.
                var cs = GetFileChecksum(f.FullName, type);
                hash = Tools.GetHash(string.Join(string.Empty, hash, f.Length.ToString(), cs), type);
            }
            return hash;
        }

        public static void DeleteAllFilesAndDirs(string location) {
            DeleteAllFilesAndDirs(new DirectoryInfo(location), "*");
        }

        /// <summary>
        /// Files matching the filter are deleted first. Then dir.Delete(true) removes the whole
        /// tree, so files outside the filter go too. A missing directory is a no-op.
        /// </summary>
        public static void DeleteAllFilesAndDirs(DirectoryInfo dir, string filter) {
            if (!dir.Exists)
                return;
            var fils = dir.GetFiles(filter, SearchOption.AllDirectories);
            foreach (var f in fils)
                f.Delete();
            dir.Delete(true);
        }

        /// <summary>
        /// Returns null when IsFileLocked reports the file busy. Otherwise it returns an exclusive
        /// stream that creates or truncates the file. The lock lasts until the caller disposes that
        /// stream.
        /// </summary>
        public static FileStream LockFile(string lockFile) {
            if (IsFileLocked(lockFile))
                return null;
            return new FileStream(lockFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }

        public static bool WriteLinesUsingTempFile(string filepath, string[] lines, string tempSuffix) {
            return WriteLinesUsingTempFile(filepath, lines, tempSuffix, false);
        }
        /// <summary>
        /// The text is written to a side file, which is then moved over the target, so the target
        /// is replaced in one move. Returns true only if both the write and the move succeeded.
        /// </summary>
        public static bool WriteLinesUsingTempFile(string filepath, string[] lines, string tempSuffix, bool reportTime) {
            var allTime = System.Diagnostics.Stopwatch.StartNew();
            // For example, "data.txt" with suffix "w" gives "data.txt_w.tmp". An empty suffix
            // gives "data.txt_.tmp".
            string newFilePath = filepath + "_" + tempSuffix + ".tmp";
            File.Delete(newFilePath);
            // Five attempts 100 ms apart. The final failure is rethrown rather than returned as
            // false.
            var writtenToTemp = TryWriteLinesToFile(newFilePath, lines, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 5, 100, true, true);
            var movingTime = System.Diagnostics.Stopwatch.StartNew();
            // Fifty attempts 20 ms apart, deleting the target first. Failure returns false without
            // throwing.
            var moved = TryMoveFile(newFilePath, filepath, true, 50, 20, true, false);
            if (reportTime)
                Console.WriteLine(string.Format("Updated {0} in {1} millis ({2} since operation started)", filepath, movingTime.ElapsedMilliseconds, allTime.ElapsedMilliseconds));
            return writtenToTemp && moved;
        }

        public static bool AppendLinesUsingTempFile(string filepath, string[] lines, string tempSuffix) {
            return AppendLinesUsingTempFile(filepath, lines, tempSuffix, false);
        }

        /// <summary>
        /// Copies the current file into the temp file, appends there, then moves the temp file
        /// back. Readers of filepath never see a half-appended file. The result reflects only the
        /// move; the move throws on its final failure.
        /// </summary>
        public static bool AppendLinesUsingTempFile(string filepath, string[] lines, string tempSuffix, bool reportTime) {
            var allTime = System.Diagnostics.Stopwatch.StartNew();
            string newFilePath = filepath + "_" + tempSuffix + ".tmp";
            File.Delete(newFilePath);
            if (File.Exists(filepath))
                File.Copy(filepath, newFilePath);
            // Lines are joined with no leading newline. Appending ["c"] to a file ending "…b"
            // therefore gives "…bc" on the same line.
            TryWriteLinesToFile(newFilePath, lines, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 50, 20, true, true);
            var movingTime = System.Diagnostics.Stopwatch.StartNew();
            var moved = TryMoveFile(newFilePath, filepath, true, 50, 20, true, true);
            if (reportTime)
                Console.WriteLine(string.Format("Updated {0} in {1} millis ({2} since operation started)", filepath, movingTime.ElapsedMilliseconds, allTime.ElapsedMilliseconds));
            return moved;
        }

        /// <summary>
        /// Retries delete-then-move up to attempts times, sleeping pause ms between tries. With
        /// attempts of 0 it returns false at once. Deleting a missing target does not throw, so
        /// only the move itself can keep failing.
        /// </summary>
        public static bool TryMoveFile(string from, string to, bool deleteExisting, int attempts, int pause, bool printFailedAttemps, bool throwException) {
            for (int i = 0; i < attempts; i++) {
                try {
                    if (deleteExisting)
                        File.Delete(to);
                    File.Move(from, to);
                    return true;
                } catch (Exception e) {
                    if (i == attempts - 1 && throwException)
                        throw e;
                    Thread.Sleep(pause);
                }
            }
            return false;
        }

        public static void WriteTextToFile(string filepath, string text) {
            WriteLinesUsingTempFile(filepath, new string[] { text }, "");
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. The text is written as UTF-8 without a
        /// byte-order mark. FileShare.None makes concurrent opens fail while the write is in
        /// progress.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> WriteTextAsync(string filePath, string text) {
            byte[] encodedText = System.Text.Encoding.UTF8.GetBytes(text);

            using (var sourceStream = new System.IO.FileStream(
                filePath,
                System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None,
                bufferSize: 4096, useAsync: true)) {
                await sourceStream.WriteAsync(encodedText, 0, encodedText.Length);
                return true;
            };
        }

        /// <summary>
        /// The wait between attempts uses Thread.Sleep, so it blocks the calling thread rather than
        /// yielding. On the last attempt the exception propagates only when throwException is set.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> AsyncTryWriteTextToFile(string file, string content, int attempts, int waitPeriod, bool printFailedAttemps, bool throwException) {
            var attempt = 0;
            while (attempt < attempts) {
                try {
                    await WriteTextAsync(file, content);
                    return true;
                } catch (Exception e) {
                    if (attempt == attempts - 1 && throwException)
                        throw e;
                    Thread.Sleep(waitPeriod);
                }
                attempt++;
            }
            return false;
        }


        /// <summary>
        /// Defaults to 10 attempts with a 1000 ms wait, so a file that stays unreadable costs about
        /// 10 seconds before null is returned.
        /// </summary>
        public static string TryReadFileText(string file) {
            return TryReadFileText(file, 10);
        }

        public static string TryReadFileText(string file, int max, int wait) {
            return TryReadFileText(file, max, wait, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public static string TryReadFileText(string file, int max) {
            return TryReadFileText(file, max, 1000, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// A missing file returns null from ReadFileText without an exception, so it is not
        /// retried. Null therefore means either "absent" or "every attempt threw".
        /// </summary>
        public static string TryReadFileText(string file, int attempts, int wait, FileMode mode, FileAccess access, FileShare share) {
            for (var i = 0; i < attempts; i++) {
                try {
                    return ReadFileText(file, mode, access, share);
                } catch (Exception) {
                    Thread.Sleep(wait);
                }
            }
            return null;
        }

        /// <summary>
        /// StreamReader decodes as UTF-8 unless it finds a byte-order mark. Returns "" for an empty
        /// file and null for a missing one.
        /// </summary>
        public static string ReadFileText(string file, FileMode mode, FileAccess access, FileShare share) {
            if (!File.Exists(file))
                return null;
            var content = "";
            using (FileStream fs = new FileStream(file, mode, access, share))
            using (StreamReader sr = new StreamReader(fs)) {
                content = sr.ReadToEnd();
            }
            return content;
        }

        /// <summary>
        /// Walks up the tree until it finds an existing parent, then creates each level on the way
        /// back down. Failures in the recursive branch are swallowed, so callers must re-check
        /// Exists afterwards.
        /// </summary>
        public static void CreateAllDirs(DirectoryInfo targetDir) {
            if (targetDir.Parent.Exists) {
                targetDir.Create();
                return;
            }
            try {
                CreateAllDirs(targetDir.Parent);
                targetDir.Create();
            } catch (Exception) { }
        }

        /// <summary>
        /// Returns null if the source is missing. Otherwise Item1 holds the destination paths
        /// written and Item2 holds one message per failed copy. Folders that still do not exist are
        /// skipped without an entry in either list.
        /// </summary>
        public static Tuple<string[], string[]> CopyFileToMultipleFolders(string source, string[] dirs, bool createDirs, bool onlyIfDifferent) {
            var sourceInfo = new FileInfo(source);
            var oldSum = "";
            if (onlyIfDifferent)
                oldSum = GetFileChecksum(source, HASH_MD5);
            if (!sourceInfo.Exists)
                return null;

            var files = new List<string>();
            var errors = new List<string>();

            foreach (var dir in dirs) {
                var targetDir = new DirectoryInfo(dir);
                if (createDirs)
                    CreateAllDirs(targetDir);
                // DirectoryInfo caches Exists, so Refresh is needed to see a folder that
                // CreateAllDirs has just made.
                targetDir.Refresh();
                if (!targetDir.Exists)
                    continue;

                // When onlyIfDifferent is set, a destination whose MD5 matches the source,
                // compared case-insensitively, is left untouched and not reported.
                var destFile = FileInFolder(targetDir.FullName, sourceInfo.Name);

                // Overwrite if different
                if (onlyIfDifferent)
                    if (File.Exists(destFile) && GetFileChecksum(destFile, HASH_MD5).Equals(oldSum, StringComparison.OrdinalIgnoreCase))
                        continue;

                try {
                    File.Delete(destFile);
                    File.Copy(sourceInfo.FullName, destFile);
                    files.Add(destFile);
                } catch (Exception e) {
                    errors.Add("Error Copying " + sourceInfo.FullName + " -> " + destFile + " | " + e.Message);
                }
            }
            return new Tuple<string[], string[]>(files.ToArray(), errors.ToArray());
        }

        /// <summary>
        /// Returns null when the file is missing. Reads 4096-byte chunks asynchronously and decodes
        /// them into a StringBuilder.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> ReadTextAsync(string filePath) {
            if (!File.Exists(filePath))
                return null;
            using (var sourceStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, bufferSize: 4096, useAsync: true)) {

                var sb = new System.Text.StringBuilder();
                // A single Decoder is kept across chunks so that a multi-byte UTF-8 character
                // split across two reads is joined correctly instead of becoming two replacement
                // characters.
                var decoder = System.Text.Encoding.UTF8.GetDecoder();

                byte[] buffer = new byte[0x1000];
                // Sized by GetMaxCharCount so that one full buffer of bytes always fits after
                // decoding.
                char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                int numRead;
                while ((numRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length)) != 0) {
                    int numChars = decoder.GetChars(buffer, 0, numRead, chars, 0);
                    sb.Append(chars, 0, numChars);
                }

                return sb.ToString();
            }
            ;
        }

        public static bool TryWriteToFile(string file, string content) {
            return TryWriteLinesToFile(file, new string[] { content }, FileMode.Create, FileAccess.Write, FileShare.Read, 10, 100, false, false);
        }
        public static bool TryWriteToFile(string file, string content, FileMode mode, FileAccess access, FileShare share, int attempts, int pause, bool printFailedAttemps, bool throwException) {
            return TryWriteLinesToFile(file, new string[] { content }, mode, access, share, attempts, pause, printFailedAttemps, throwException);
        }

        /// <summary>
        /// Retries WriteLinesToFile up to attempts times, sleeping pause ms after each failure.
        /// Returns false after the last failure unless throwException is set, in which case that
        /// exception is rethrown.
        /// </summary>
        public static bool TryWriteLinesToFile(string file, string[] content, FileMode mode, FileAccess access, FileShare share, int attempts, int pause, bool printFailedAttemps, bool throwException) {
            for (int i = 0; i < attempts; i++) {
                try {
                    WriteLinesToFile(file, content, mode, access, share);
                    return true;
                } catch (Exception e) {
                    if (i == attempts - 1 && throwException)
                        throw e;
                    Thread.Sleep(pause);
                }
            }
            return false;
        }

        public static void WriteLinesToFile(string file, string[] content) {
            WriteLinesToFile(file, content, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        public static void WriteLinesToFile(string file, string content, FileMode mode, FileAccess access, FileShare share) {
            WriteLinesToFile(file, new string[] { content }, mode, access, share);
        }

        /// <summary>
        /// The lines are joined with Environment.NewLine and no trailing newline, so ["a","b"]
        /// becomes "a\r\nb" on Windows, encoded as UTF-8 without a byte-order mark. The mode
        /// decides between truncating (Create) and appending (Append).
        /// </summary>
        public static void WriteLinesToFile(string file, string[] content, FileMode mode, FileAccess access, FileShare share) {
            using (FileStream fs = new FileStream(file, mode, access, share)) {
                var data = System.Text.Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, content));
                fs.Write(data.ToArray(), 0, data.Length);
                fs.Flush();
            }
        }


        public static bool IsFileLocked(string f) {
            return IsFileLocked(f, FileAccess.ReadWrite, FileShare.None);
        }
        /// <summary>
        /// A missing file counts as unlocked. Only an IOException from opening or locking marks it
        /// locked; other exceptions, such as access denied, reach the caller.
        /// </summary>
        public static bool IsFileLocked(string f, FileAccess access, FileShare share) {
            if (!File.Exists(f))
                return false;
            FileStream stream = null;
            var file = new FileInfo(f);
            bool locked = false;
            try {
                // The open uses the requested access and share, so a file can be reported locked
                // simply because another handle conflicts with that combination.
                stream = file.Open(FileMode.Open, access, share);
                try { stream.Lock(0, 1); } // held by another process (Mono enforces FileShare only inside one process)
                finally { stream.Close(); }
            } catch (IOException) {
                locked = true;
            }
            return locked;
        }


        /// <summary>
        /// Returns uppercase hex with the dashes removed: 32 characters for MD5, 64 for SHA-256 and
        /// 128 for SHA-512. A missing file gives null.
        /// </summary>
        public static string GetFileChecksum(string file, int type) {
            if (!File.Exists(file))
                return null;
            // The 1,000,000-byte buffer reduces the number of reads on large files.
            // FileShare.ReadWrite lets a file that is open for writing elsewhere still be hashed.
            using (var bStream = new BufferedStream(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), 1000000)) {
                if (type == HASH_SHA256)
                    return BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(bStream)).Replace("-", string.Empty);
                if (type == HASH_SHA512)
                    return BitConverter.ToString(System.Security.Cryptography.SHA512.Create().ComputeHash(bStream)).Replace("-", string.Empty);
                return BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(bStream)).Replace("-", string.Empty);
            }
        }


        /// <summary>
        /// Cuts at the last dot, so "a.tar.gz" becomes "a.tar" and a name with no dot is returned
        /// unchanged.
        /// </summary>
        public static string RemoveExtension(string filename) {
            var last = filename.LastIndexOf('.');
            if (last == -1)
                return filename;
            var newFile = filename.Substring(0, last);
            if (newFile.Length > 0)
                return newFile;
            // When the only dot is at index 0, the prefix is empty. The last character is then
            // dropped and the search repeats on the shorter string.
            return RemoveExtension(filename.Substring(0, filename.Length - 1));
        }

        /// <summary>
        /// Returns null for a blank dir. Any exception is printed to the console and also produces
        /// null.
        /// </summary>
        public static string[] ListFilesInFolder(string dir, string filter, bool subdirs) {
            if (dir.Trim().Length == 0)
                return null;
            try {
                var sOpt = SearchOption.AllDirectories;
                if (!subdirs)
                    sOpt = SearchOption.TopDirectoryOnly;

                var files = Directory.GetFiles(dir, filter, sOpt);
                // Each result has the first dir.Length characters cut off. "C:\a" with file
                // "C:\a\b.txt" gives "\b.txt"; with "C:\a\" it gives "b.txt".
                var sub = dir.Length;

                for (var i = 0; i < files.Length; i++)
                    files[i] = files[i].Substring(sub);
                return files;
            } catch (Exception e) {
                Console.WriteLine(e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Sums the lengths of the listed relative files under dir. A missing folder gives 0, and
        /// files that are missing or throw are skipped.
        /// </summary>
        public static long GetDirSize(string dir, string[] files) {
            var size = 0l;
            if (!new DirectoryInfo(dir).Exists)
                return 0;
            dir = NormalizeDir(dir);
            foreach (var f in files) {
                try {
                    var info = new FileInfo(dir + f);
                    if (info.Exists)
                        size += info.Length;
                } catch (Exception) { }
            }
            return size;
        }

        /// <summary>
        /// NormalizeDir guarantees one separator between the parts. The joined result is then
        /// cleaned again, so "a/" plus "/b" gives "a\b" on Windows.
        /// </summary>
        public static string FileInFolder(string folder, string file) {
            return NormalizeDirSeparators(NormalizeDir(folder) + file);
        }

        public static string NormalizeFileInFolder(string folder, string file, char separator) {
            return NormalizeDirSeparators(NormalizeDir(folder, separator) + NormalizeDirSeparators(file, separator), separator);
        }

        public static string NormalizeDirSeparators(string file) {
            return NormalizeDirSeparators(file, Path.DirectorySeparatorChar);
        }

        public static string NormalizeDirSeparators(string file, char dividerChar) {
            // ResolveSeparator may override the requested separator based on the input before any
            // replacement takes place.
            dividerChar = ResolveSeparator(file, dividerChar);
            file = file.Trim();
            file = file.Replace('/', dividerChar);
            file = file.Replace('\\', dividerChar);

            var chars = file.ToCharArray().ToList();
            // Remove repeated DirSeparators
            for (var i = 1; i < chars.Count - 1; i++) {
                // Scanning starts at index 1, so a separator pair at the very start is kept:
                // "\\\\host\\\\share" becomes "\\\\host\\share".
                if (chars[i] == dividerChar && chars[i + 1] == dividerChar) {
                    chars.RemoveAt(i);
                    // Stepping back one position lets a run of three or more separators collapse
                    // to one.
                    if (i > 0)
                        i--;
                }
            }
            file = string.Join("", chars.ToArray());
            return file;
        }

        public static string NormalizeDir(string dir) {
            return NormalizeDir(dir, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// An empty input stays empty instead of becoming a lone separator. Any other input ends
        /// with exactly one separator, e.g. "C:/a//b" becomes "C:\a\b\" when the separator is '\'.
        /// </summary>
        public static string NormalizeDir(string dir, char dividerChar) {
            dividerChar = ResolveSeparator(dir, dividerChar);
            dir = NormalizeDirSeparators(dir, dividerChar);
            if (dir.Length > 0)
                if (!dir.EndsWith(dividerChar.ToString()))
                    dir += dividerChar;
            return dir;
        }


        // Creates a shortcut of :targetFile at :path
        /*
            + path: If null, the desktop folder is used 
        */
        public static void CreateShortcut(string targetFile, string path, string shortcutName) {
            // The ".lnk" extension is always appended to shortcutName. The file is created through
            // the Windows Script Host COM object, which is available only on Windows.
            if (path == null)
                path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            path = NormalizeDir(path) + shortcutName + ".lnk";
            var windowsScriptShell = new IWshRuntimeLibrary.WshShell();
            var shortcut = (IWshRuntimeLibrary.IWshShortcut)windowsScriptShell.CreateShortcut(path);
            shortcut.TargetPath = targetFile;
            shortcut.Save();
            Console.WriteLine("Shortcut target: " + targetFile + " -> " + shortcut.FullName);
        }

        /// <summary>
        /// A missing source returns quietly. Otherwise the zip holds one entry named after the file
        /// alone, without its folders.
        /// </summary>
        public static void CompressFile(string filename, string zipPath, bool throwExceptions) {
            var fileinfo = new FileInfo(filename);
            if (!fileinfo.Exists)
                return;
            try {
                // ZipArchiveMode.Create cannot open an existing archive, so any old zip is removed
                // first. When throwExceptions is false, errors go to Log instead.
                File.Delete(zipPath);
                using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create)) {
                    archive.CreateEntryFromFile(filename, fileinfo.Name);
                }

            } catch (Exception e) {
                if (throwExceptions)
                    throw e;
                Log?.Invoke("Error compressing file " + filename + ": " + e.StackTrace);
            }
        }
    }
}
