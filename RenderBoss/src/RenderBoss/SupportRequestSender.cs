/*
 * Zips this machine's logs, and optionally the files of the queued render jobs, on a background
 * thread that the constructor starts, then posts them with a support request. Send polls the
 * filesReady flag until that thread finishes. It then builds one JSON object, with the zip as
 * base64 when asked, posts it off the calling thread, deletes the zip and reports whether the
 * reply counts as accepted. filesReady is the only state shared between the thread and Send, and
 * it is set in a finally block, so a failed compression still lets Send go on.
 */
using Newtonsoft.Json;
using QuaviBex;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace RenderBoss
{
    /// <summary>
    /// Zips the logs of this machine (and, with includeBossFiles, the files of the jobs in the queue) in the background,
    /// then Send posts them with the support request to the support address.
    /// </summary>
    class SupportRequestSender : SelfLogging
    {
        /// <summary>
        /// Written only by the background thread, so Send never waits on a flag that is never set.
        /// </summary>
        internal bool filesReady { get; private set; } = false;
        private readonly string ticket;
        /// <summary>
        /// The tick count makes each instance's zip name distinct in the temp folder; Send deletes
        /// the file after posting.
        /// </summary>
        private readonly string zipFile = Path.Combine(Path.GetTempPath(), "Render Boss Support " + DateTime.Now.Ticks + ".zip");

        public SupportRequestSender(string ticket, RenderBoss boss, bool includeBossFiles = false)
        {
            this.ticket = ticket;
            new Thread(() =>
            {
                try
                {
                    // Keys are entry names inside the zip, so a later file with the same key
                    // replaces an earlier one, for example two job files with the same name in
                    // different folders.
                    Dictionary<string, FileInfo> files = new Dictionary<string, FileInfo>
                    {
                        { "log.txt", new FileInfo(Logger.GetLogFile()) },
                        { RenderBoss.FileAeLog.Name, RenderBoss.FileAeLog }
                    };
                    DirectoryInfo logsDir = new DirectoryInfo(IO.GetFilepathInAppFolder("Logs"));
                    // Without a Logs folder, only the two files above are candidates.
                    if (logsDir.Exists)
                        foreach (FileInfo fi in logsDir.GetFiles())
                            files["Logs/" + fi.Name] = fi;
                    // Null job files, such as a job without a status file, are skipped.
                    if (includeBossFiles)
                        foreach (RenderJob job in boss.renderJobQueue.renderJobs.ToArray())
                            foreach (FileInfo fi in new[] { job.file, job.statusFile, job.statusFileAllMachines })
                                if (fi != null) files["Render Items/" + fi.Name] = fi;

                    using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
                        foreach (var f in files)
                        {
                            // Refresh re-reads the file's state, since it may have been deleted or
                            // changed since its FileInfo was made; missing files are left out of
                            // the zip.
                            f.Value.Refresh();
                            if (!f.Value.Exists) continue;
                            // FileShare.ReadWrite | Delete lets the copy open log files that are
                            // still open for writing elsewhere.
                            using (FileStream source = new FileStream(f.Value.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (Stream entry = zip.CreateEntry(f.Key).Open())
                                source.CopyTo(entry);
                        }
                }
                catch (Exception e)
                {
                    // Any exception ends compression, so the zip may be partial or absent; Send
                    // attaches whatever file exists.
                    LogError(e, "Compressing support files");
                }
                finally
                {
                    filesReady = true;
                }
            }).Start();
        }

        /// <summary>
        /// Posts the request; with attachFiles the zip goes along (base64). True when the support address accepted it.
        /// </summary>
        internal async Task<bool> Send(string name, string email, string subject, string licenseKey, string dateBasedKey, bool attachFiles, string message, bool automatic)
        {
            // Polls every 500 ms with no timeout, relying on the finally block above.
            while (!filesReady)
                await Task.Delay(500);

            // With attachFiles false or no zip on disk, both file and fileName are serialized as
            // null.
            string file = attachFiles && File.Exists(zipFile) ? Convert.ToBase64String(File.ReadAllBytes(zipFile)) : null;
            string json = JsonConvert.SerializeObject(new
            {
                ticket,
                name,
                email,
                subject = string.IsNullOrWhiteSpace(subject) && automatic ? "Support files from " + Environment.MachineName : subject,
                licenseKey,
                dateBasedKey,
                message,
                automatic,
                machine = Environment.MachineName,
                version = RenderBoss.Info?.Version,
                fileName = file == null ? null : Path.GetFileName(zipFile),
                file
            });

            string result = await Task.Run(() => WebTools.Post(WebTools.WebAddress("https://support-api.example/api/SupportRequest?code=FUNCTION_KEY"), json, 120000));
            // The zip is removed whether or not the post was accepted, and errors while deleting
            // it are ignored.
            try { File.Delete(zipFile); } catch (Exception) { }

            Log("Support request " + ticket + " sent. Response: " + result);
            // Any reply starting with ":::" counts as a rejection; every other reply counts as
            // sent.
            return !result.StartsWith(":::");
        }
    }
}
