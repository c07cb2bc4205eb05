/*
 * Builds a configured process that runs an update through a runner program copied into the app
 * folder, without starting it. The caller gets that Process, or null on any problem, and must
 * start it.
 */
using QuaviBex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace RenderBoss
{
    class UpdateManager : SelfLogging
    {

        public static Process PrepareUpdateProcess(FileInfo updateExe, bool runAfterUpdate = true, string version = null)
        {
            // A missing updater returns null before anything is copied.
            if (!updateExe.Exists)
                return null;

            try
            {
                // Copy Updater Exe to AppData
                updateExe.CopyTo(QuaviBex.IO.GetFilepathInAppFolder(updateExe.Name), true);
                // The FileInfo now points at the copy, so the arguments below name the file in the
                // app folder.
                updateExe = new FileInfo(QuaviBex.IO.GetFilepathInAppFolder(updateExe.Name));

                string runnerExecName = "AutoUpdateRunner.exe";
                DirectoryInfo currentDir = new FileInfo(Assembly.GetEntryAssembly().Location).Directory;

                FileInfo src_updater = new FileInfo(QuaviBex.IO.FileInFolder(currentDir.FullName, runnerExecName));
                FileInfo currentRunner = new FileInfo(QuaviBex.IO.GetFilepathInAppFolder(src_updater.Name));

                // The runner is copied from the entry assembly's folder when it is there,
                // overwriting any older copy; otherwise an earlier copy in the app folder is used,
                // and with neither the method returns null.
                if (src_updater.Exists)
                    src_updater.CopyTo(currentRunner.FullName, true);

                // Refresh is needed because FileInfo caches its Exists state from before the copy.
                currentRunner.Refresh();

                if (!currentRunner.Exists)
                    return null;

                string restartArgs = string.Empty;
                if (runAfterUpdate)
                    restartArgs = "rundelay:2 run:\"bin\\AE Render Boss.exe\"";

                if (!string.IsNullOrEmpty(version))
                    restartArgs += " version:" + version;



                Process p = new Process();
                p.StartInfo.FileName = currentRunner.FullName;
                // The arguments are the copied updater's name, a fixed delay and kill flag, then
                // the optional restart and version parts.
                p.StartInfo.Arguments = "exe:" + updateExe.Name
                    + " delay:8 kill "
                    + restartArgs;
                return p;
            }
            catch (Exception E)
            {
                // Any failure while copying or building the process is logged and gives a null
                // result.
                LogError(E, "Preparing Update Process");
                return null;
            }
        }

    }

}
