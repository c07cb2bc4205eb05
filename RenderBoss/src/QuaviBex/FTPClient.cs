/*
 * Uploads queued local files to an FTP server on one background thread, retrying each file and
 * reporting through optional callbacks. AddFtpUpload appends local/remote pairs to a list that
 * every member locks before touching it. ProcessFtpQueue starts the worker running UploadFtpQueue.
 * The worker takes the head item, creates its remote parent folders with createFtpDir, uploads it
 * with uploadFileToFtp, and removes it on success, on a missing source or after the last failed
 * attempt. Each request URL is built from the normalized server prefix, then the settings folder,
 * then the remote path, and setting exiting makes the worker return between steps.
 */
using System.Threading;

namespace QuaviBex
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;

    public class FtpClient
    {
        public FtpServerSettings ftp;
        /// <summary>
        /// Polled by the worker before each attempt and after each failure. Returning there skips
        /// the final queue clear and the thread reset, and ProcessFtpQueue does nothing while this
        /// is true.
        /// </summary>
        public bool exiting = false;
        /// <summary>
        /// Shared by caller threads and the worker; each read or change locks this list instance.
        /// </summary>
        private List<FtpQueueItem> uploadQueue = new List<FtpQueueItem>();
        /// <summary>
        /// Null until the first ProcessFtpQueue. The worker sets it back to null when its loop ends
        /// normally, so the next call builds a new Thread, since a finished Thread cannot be
        /// started again.
        /// </summary>
        private Thread ftpUploadThread = null;
        private DateTime lastUpload = DateTime.Now.AddMinutes(-1);
        private Func<string, string> Log;
        private Func<int, string, string> Status;

        /// <summary>
        /// Server and port are merged by IO.NormalizeFtpServer into the prefix that starts every
        /// request URL.
        /// </summary>
        public FtpClient(Func<string, string> Log, string server, string port, string user, string password, string folder)
        {
            this.Log = Log;
            string serverStart = IO.NormalizeFtpServer(server, port, "");
            this.ftp = new FtpServerSettings(serverStart, user, password, folder);
        }
        /// <summary>
        /// Without a logger, Log stays null, so every message is dropped.
        /// </summary>
        public FtpClient(string server, string port, string user, string password, string folder)
        {
            string serverStart = IO.NormalizeFtpServer(server, port, "");
            this.ftp = new FtpServerSettings(serverStart, user, password, folder);
        }

        #region Logging
        private void log(string t)
        {
            log(t, true);
        }
        /// <summary>
        /// Messages passed with alwaysPrint false are discarded; all others go to Log if one was
        /// given.
        /// </summary>
        private void log(string t, bool alwaysPrint)
        {
            if (alwaysPrint) Log?.Invoke(t);
        }
        #endregion

        #region Queue

        /// <summary>
        /// Runs on the worker thread until the queue is empty or exiting is set. The head item
        /// stays in the list while it is worked on and is removed by reference once it succeeds,
        /// its local file is missing, or its last attempt fails. Because the loop re-reads the
        /// count each pass, items added meanwhile are handled in the same run.
        /// </summary>
        private void UploadFtpQueue(Func<int, string, string> updateStatus)
        {
            const int maxAttempts = 4;
            DateTime start = DateTime.Now;

            this.log("Starting uploads...", false);

            // Captured once, before any item is removed, and used as the divisor for the progress
            // percentage.
            int totalFilesToUpload = QueueCount();
            while (QueueCount() > 0 && !exiting)
            {
                try
                {
                    FtpQueueItem currentUpload;
                    lock (uploadQueue) currentUpload = uploadQueue[0];

                    for (int i = 0; i < maxAttempts; i++)
                    {
                        if (exiting) return;
                        // Only a slash after the first character yields a parent folder:
                        // "renders/shot1/a.png" creates "renders/shot1", while "/a.png" (slash at
                        // 0) creates nothing.
                        int slash = currentUpload.remoteFile.LastIndexOf('/');
                        if (slash > 0)
                        {
                            string folder = currentUpload.remoteFile.Substring(0, slash);
                            log("Creating Ftp Dir " + folder, false);
                            // The result is not checked; if the folder could not be made, the
                            // upload itself fails and is retried.
                            this.createFtpDir(folder);
                        }
                        if (File.Exists(currentUpload.localFile))
                        {
                            try
                            {
                                bool uploaded;
                                // The first three attempts use the configured host; the fourth
                                // asks uploadFileToFtp to rewrite it with an ftp. prefix.
                                if (i < maxAttempts - 1) uploaded = uploadFileToFtp(currentUpload.localFile, currentUpload.remoteFile);
                                else uploaded = uploadFileToFtp(currentUpload.localFile, currentUpload.remoteFile, true);
                                // Turning a false result into an exception sends it through the
                                // same logging, delay and drop handling as a thrown error.
                                if (!uploaded) throw new WebException("Upload failed");

                                if (i > 0) log("Uploading to FTP attempt " + (i + 1) + "  Server:" + ftp.server);
                                lock (uploadQueue) uploadQueue.Remove(currentUpload);
                                lastUpload = DateTime.Now;
                                break;
                            }
                            catch (Exception ex)
                            {
                                log("Couldn't upload " + currentUpload.localFile + " to " + currentUpload.remoteFile + "  ::  " + ex.GetType() + "  " + ex.Message);
                                if (exiting) return;

                                // Waits one second before the next attempt; after the fourth
                                // failure the item is dropped so the loop moves on.
                                if (i < maxAttempts - 1) Thread.Sleep(1000);
                                else lock (uploadQueue) uploadQueue.Remove(currentUpload);
                            }

                            // Passes the share still queued against the count at start: with 10
                            // queued at start and 3 left, it passes 30.
                            updateStatus?.Invoke(100 * QueueCount() / totalFilesToUpload, "Uploaded " + currentUpload.remoteFile);
                        }
                        else
                        {
                            // A missing local file is dropped without an upload or a log line.
                            lock (uploadQueue) uploadQueue.Remove(currentUpload);
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any error outside the per-attempt handling drops the head of the queue, so
                    // the loop cannot keep retrying the same failing item.
                    FtpQueueItem failed = null;
                    lock (uploadQueue)
                    {
                        if (uploadQueue.Count > 0)
                        {
                            failed = uploadQueue[0];
                            uploadQueue.RemoveAt(0);
                        }
                    }
                    if (failed != null) log("Error uploading " + failed.localFile + " to " + failed.remoteFile + " on FTP " + e.Message);
                }
            }
            // Empties whatever is still queued once the loop ends.
            lock (uploadQueue) uploadQueue.Clear();
            ftpUploadThread = null;
            log("Finished uploading. (" + prettyTime((DateTime.Now - start).TotalSeconds) + " minutes)");
        }
        /// <summary>
        /// Splits seconds into whole minutes and seconds, truncating fractions: 125.7 gives 2 and
        /// 5, formatted "2:05".
        /// </summary>
        public string prettyTime(double seconds)
        {
            int m = (int)(seconds / 60);
            int s = (int)(seconds - m * 60);
            return string.Format("{0}:{1}", m, s.ToString().PadLeft(2, '0'));
        }
        private int QueueCount()
        {
            lock (uploadQueue) return uploadQueue.Count;
        }
        public void clearFtpQueue()
        {
            lock (uploadQueue) uploadQueue.Clear();
        }
        public void AddFtpUpload(string file, string remote)
        {
            lock (uploadQueue) uploadQueue.Add(new FtpQueueItem(file, remote));
        }
        public void ProcessFtpQueue(bool forceUpload)
        {
            ProcessFtpQueue(forceUpload, null);
        }


        public void ProcessFtpQueue(bool forceUpload, Func<int, string, string> updateStatus)
        {
            if (!exiting)
            {
                log("Processing FTP Queue...");
                // The callback is captured when the thread is created. While a worker is alive,
                // later calls only log, and their callback is not used.
                if (ftpUploadThread == null) ftpUploadThread = new Thread(()=>UploadFtpQueue(updateStatus));
                if (!(ftpUploadThread.IsAlive)) ftpUploadThread.Start();
                else log("FTP Queue already started.");
            }
        }
        #endregion

        /// <summary>
        /// Writes an empty test.txt in the working directory, creates the configured folder,
        /// uploads the file into it, then deletes the remote copy; only the upload result is
        /// returned.
        /// </summary>
        public bool testFtp()
        {
            string testfile = "test.txt";
            File.WriteAllText(testfile, "");
            string folder = this.ftp.folder;
            bool created;
            // createFtpDir prefixes ftp.folder to its argument, so the folder is blanked to create
            // the configured folder itself from the server root. It is restored in finally even if
            // creation throws.
            this.ftp.folder = "";
            try { created = this.createFtpDir(folder); }
            finally { this.ftp.folder = folder; }
            this.log("Creating dir..." + folder + "...." + created);
            bool result = uploadFileToFtp(testfile, testfile);
            this.log("Testing upload..." + result);
            this.log("Deleting..." + this.deleteFtpFile(testfile));
            return result;
        }
        public bool deleteFtpFile(string ftpPath)
        {
            // A server string shorter than two characters is treated as not configured.
            if (ftp.server.Trim().Length < 2) return false;
            string targetpath = ftp.server + IO.NormalizeDir(ftp.folder, '/') + ftpPath;
            targetpath = new UriBuilder(targetpath).ToString();
            FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(targetpath);

            ftpWebRequest.Method = WebRequestMethods.Ftp.DeleteFile;
            ftpWebRequest.Credentials = new NetworkCredential(ftp.user, ftp.password);
            try
            {
                var response = (FtpWebResponse)ftpWebRequest.GetResponse();
                // Success needs the FileActionOK reply; any exception, including one for a missing
                // file, gives false.
                bool result = response.StatusCode == FtpStatusCode.FileActionOK;
                response.Close();
                return result;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        /// <summary>
        /// Issues one MakeDirectory per cumulative segment under the settings folder: "a/b"
        /// requests a/ and then a/b/. Empty segments from leading, doubled or trailing slashes are
        /// skipped. A WebException on an earlier element is taken as that folder already existing,
        /// and only one on the last array element returns false. So "a/b/" (last element empty)
        /// returns true even if b fails, while "a/b" returns false when b already exists.
        /// </summary>
        public bool createFtpDir(string dir)
        {
            log("Creating dir " + dir, false);

            string[] folders = dir.Split('/');
            string currentPath = "";

            for (int i = 0; i < folders.Length; i++)
            {
                if (folders[i].Trim().Length > 0)
                {
                    try
                    {
                        currentPath = currentPath + folders[i] + "/";
                        string path = new UriBuilder(ftp.server + IO.NormalizeDirSeparators(IO.NormalizeDir(ftp.folder, '/') + currentPath)).ToString();
                        log("     Creating Folder " + path, false);

                        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(path);
                        request.Method = WebRequestMethods.Ftp.MakeDirectory;
                        request.Credentials = new NetworkCredential(ftp.user, ftp.password);
                        FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                        response.Close();
                    }
                    catch (WebException webEx)
                    {
                        if (i == folders.Length - 1)
                        {
                            log("Error creating ftp dir " + ftp.server + currentPath + "   " + webEx.Message, false);
                            return false;
                        }
                        // Folder already exists
                    }
                }
            }
            return true;
        }
        public bool uploadFileToFtp(string filePath, string ftpPath)
        {
            return uploadFileToFtp(filePath, ftpPath, false);
        }
        public bool uploadFileToFtp(string filePath, string ftpPath, bool alternateAddress)
        {
            bool fileExists = File.Exists(filePath);
            log(string.Format("Uploading to {0} - Source Exists: {1}", ftpPath, fileExists));

            if (!fileExists) return false;
            if (ftp.server.Trim().Length < 2) return false;

            // Ensures a separator between the settings folder and the remote path.
            if (!ftpPath.StartsWith("/")) ftpPath = "/" + ftpPath;

            string targetpath = ftp.server + IO.NormalizeDirSeparators(IO.NormalizeDir(ftp.folder, '/') + ftpPath);
            if (alternateAddress)
            {
                string ftpStart = "ftp://";
                string ftpStart2 = "ftp://ftp.";
                if (!targetpath.ToLower().StartsWith(ftpStart2)) targetpath = targetpath.Replace(ftpStart, ftpStart2);
            }
            log("Original URI:" + targetpath, false);

            // UriBuilder parses the target and serializes it back into a URI string before the
            // request.
            targetpath = new UriBuilder(targetpath).ToString();

            log("Uploading to:" + targetpath, false);

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Credentials = new NetworkCredential(ftp.user, ftp.password);
                    client.UploadFile(targetpath, filePath);
                    return true;
                }
            }
            catch (WebException e)
            {
                // Written through Log directly. Only WebException is caught here; other errors
                // propagate to the caller, where UploadFtpQueue's catch handles them.
                Log?.Invoke("Error uploading " + filePath + " to " + ftpPath + ": " + e.Message);
                return false;
            }
        }
    }
    /// <summary>
    /// A local path and its remote path. The queue removes items by reference, so two items with
    /// equal paths stay distinct.
    /// </summary>
    public class FtpQueueItem
    {
        public string localFile;
        public string remoteFile;

        public FtpQueueItem(string file, string ftpFile)
        {
            this.localFile = file;
            this.remoteFile = ftpFile;
        }
    }
    public class FtpServerSettings
    {
        public string server = "", user = "", password = "", folder = "";

        public FtpServerSettings(string server, string user, string password, string folder)
        {
            // Drops one leading slash, so "/renders" is stored as "renders" and joins after the
            // server prefix.
            if (folder.StartsWith("/") && folder.Length > 0) folder = folder.Substring(1);
            this.server = server;
            this.user = user;
            this.password = password;
            this.folder = folder;
        }
    }
}
