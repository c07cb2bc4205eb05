/*
 * Spreads one logical file over numbered siblings, so a write can fall through to the next name
 * when writing one fails. Names follow the format "@_#.^": the base path, an underscore, a number,
 * a dot and the extension. Number 0 means the base path itself. Reads take the newest readable
 * candidate by write time, and a text write then deletes the other candidates on a separate
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace QuaviBex
{
    class FlexFile
    {
        const string CHAR_FILEPATH = "@";
        const string CHAR_INCREMENT = "#";
        const string CHAR_EXTENSION = "^";
        /// <summary>
        /// Upper bound on increments tried by each write, 0 through 999.
        /// </summary>
        const int MAX = 1000;



        private string filepath;
        private string format = "@_#.^";
        /// <summary>
        /// The last file read successfully. Until a read succeeds, lastRead falls back to a
        /// FileInfo for the base path.
        /// </summary>
        private FileInfo _lastRead = null;

        public FileInfo lastRead
        {
            get
            {
                if (_lastRead != null) return _lastRead;
                try
                {
                    _lastRead = new FileInfo(filepath);
                    return _lastRead;
                }
                catch (Exception e)
                {
                    return null;
                }
            }
            private set { _lastRead = value; }
        }

        public long Length
        {
            // -1 only when no FileInfo could be made for the base path.
            get { return lastRead == null ? -1 : lastRead.Length; }
        }

        public DirectoryInfo Directory { get => lastRead?.Directory; }
        public string Name { get => lastRead?.Name; }
        public string FullName { get => lastRead?.FullName; }

        /// <summary>
        /// True when the base file or any numbered sibling exists; the directory is listed on every
        /// call.
        /// </summary>
        public bool Exists { get { return getCandidateFiles().Length != 0; } }

        public FlexFile(string filepath)
        {
            this.filepath = filepath;
        }

        public FlexFile(FileInfo file)
        {
            this.filepath = file.FullName;
        }

        public FileInfo[] getCandidateFiles()
        {
            List<FileInfo> files = new List<FileInfo>();

            FileInfo inputFile = new FileInfo(filepath);
            DirectoryInfo Dir = inputFile.Directory;
            // A missing directory gives an empty array rather than an error.
            if (!Dir.Exists) return files.ToArray();

            if (inputFile.Exists) files.Add(inputFile);

            // Builds the wildcard pattern by formatting with "*" and stripping the directory part.
            // For base "C:\out\log.txt" it searches "log.txt_*." followed by the extracted
            // extension. The base file has no underscore suffix, so it is added separately above.
            string format = getFilename("*").Substring(Dir.FullName.Length).Trim('\\', '/');
            files.AddRange(Dir.GetFiles(format));

            return files.ToArray();
        }

        public FileInfo getLatestFileToRead(FileInfo[] files = null)
        {
            if (files == null) files = getCandidateFiles();
            if (files == null || files.Length == 0) return null;

            FileInfo latest = null;

            for (int i = 0; i < files.Length; i++)
            {
                // The strict comparison keeps the earlier entry when write times are equal.
                if (latest == null || files[i].LastWriteTime.CompareTo(latest.LastWriteTime) > 0)
                    latest = files[i];
            }

            return latest;
        }

        public string getFilename(int increment)
        {
            if (increment == 0) return filepath;
            else return getFilename(increment.ToString());
        }
        public string getFilename(string increment)
        {
            if (string.IsNullOrWhiteSpace(increment)) return filepath;

            string ext = IO.ExtractExtension(filepath);
            // The base path is substituted last, so any '#' or '^' characters inside it are not
            // replaced. Increment 3 on "C:\out\log.txt" gives "C:\out\log.txt_3." plus the
            // extension.
            string newF = format.Replace(CHAR_INCREMENT, increment).Replace(CHAR_EXTENSION, ext).Replace(CHAR_FILEPATH, filepath);
            return newF;
        }

        /// <summary>
        /// Write a text to a free flex file path. Returns the file full path that got written if successful, or null if file was not written succesfully.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string write(string text)
        {
            // Tries the base path, then increments from 1 upward, and returns the first name
            // written. Any exception moves on to the next number, and null means all 1000 attempts
            // failed.
            for (int i = 0; i < MAX; i++)
            {
                try
                {
                    string filename = getFilename(i);
                    File.WriteAllText(filename, text);
                    // Only this overload deletes the other candidates afterwards.
                    cleanFilesAsync(filename);
                    return filename;
                }
                catch (Exception e) { }
            }

            return null;
        }

        public string write(string[] lines)
        {
            for (int i = 0; i < MAX; i++)
            {
                try
                {
                    string filename = getFilename(i);
                    IO.WriteLinesToFile(filename, lines);
                    return filename;
                }
                catch (Exception e) { }
            }

            return null;
        }



        public string write(byte[] bytes)
        {
            for (int i = 0; i < MAX; i++)
            {
                try
                {
                    string filename = getFilename(i);
                    File.WriteAllBytes(filename, bytes);
                    return filename;
                }
                catch (Exception e) { }
            }

            return null;
        }

        /// <summary>
        /// Runs on a new thread and returns at once. Every candidate except the kept path, compared
        /// case-insensitively, is deleted, and deletion errors are ignored.
        /// </summary>
        public void cleanFilesAsync(string fileToKeep)
        {
            new Thread(new ThreadStart(() =>
            {
                FileInfo[] files = getCandidateFiles();
                foreach (var file in files)
                {
                    if (file.FullName.Equals(fileToKeep, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        file.Delete();
                    }
                    catch (Exception e) { }
                }
            })).Start();
        }

        public string[] readLines()
        {
            List<FileInfo> files = new List<FileInfo>();
            files.AddRange(getCandidateFiles());

            // Tries candidates newest first and drops any that fail to read. The one that succeeds
            // is recorded in lastRead, and null is returned when none can be read.
            while (files.Count > 0)
            {
                FileInfo latest = getLatestFileToRead(files.ToArray());
                try
                {
                    string[] text = IO.ReadFileLines(latest.FullName);
                    lastRead = latest;
                    return text;
                }
                catch (Exception e)
                {
                    files.Remove(latest);
                    continue;
                }
            }

            return null;
        }

        public string readText()
        {
            List<FileInfo> files = new List<FileInfo>();
            files.AddRange(getCandidateFiles());

            while (files.Count > 0)
            {
                FileInfo latest = getLatestFileToRead(files.ToArray());
                try
                {
                    string text = IO.ReadFileText(latest.FullName);
                    lastRead = latest;
                    return text;
                }
                catch (Exception e)
                {
                    files.Remove(latest);
                    continue;
                }
            }

            return null;
        }

    }
}
