/*
 * Scans a folder on a background thread for top-level .bgboss files and hands each new one to
 * AdobeTools for rendering. FilesSent remembers full paths already handed off, so repeated Recheck
 * calls queue each file only once per process run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace RenderBoss
{
    internal static class BGFileChecker
    {
        /// <summary>
        /// Full paths already handed off; it lives for the process, so a file is not resent until
        /// restart.
        /// </summary>
        static List<string> FilesSent = new List<string>();

        internal static DirectoryInfo Dir = new DirectoryInfo(QuaviBex.IO.GetFilepathInAppFolder(@"BG Files\"));

        static Thread MainThread = null;

        internal static void CreateFromAEP(FileInfo aepFile)
        {
        }

        internal static void Recheck(Func<string, string, string> log = null, Func<string, string> onStart = null, Func<string> onFinish = null)
        {
            // A scan still running makes this call a no-op, so two scans never run at once.
            if (MainThread != null && MainThread.IsAlive)
            {
                return;
            }

            MainThread = new Thread(new ThreadStart(() =>
            {
                if (Dir == null)
                {
                    return;
                }

                // DirectoryInfo caches Exists, so Refresh lets a later Recheck see a newly created
                // folder; onFinish is not called on this path.
                if (!Dir.Exists)
                {
                    Dir.Refresh();
                    return;
                }
                
                FileInfo[] Contents = Dir.GetFiles("*.bgboss", SearchOption.TopDirectoryOnly);
                foreach (var file in Contents)
                {
                    if (FilesSent.Contains(file.FullName))
                    {
                        continue;
                    }

                    // Strips the extension for display, e.g. "Intro.bgboss" becomes "Intro".
                    onStart?.Invoke($"Adding {file.Name.Replace(file.Extension, string.Empty)}...");
                    log?.Invoke($"Sending BG file to render... {file.Name}", typeof(BGFileChecker).Name);
                    AdobeTools.CreateBossFileFromBGRender(file,false,log);
                    // Recorded only after the render call returns, so a call that throws leaves
                    // the file unrecorded.
                    FilesSent.Add(file.FullName);
                }
                
                onFinish?.Invoke();
                MainThread = null;
            }));

            MainThread.Start();
        }
    }
}
