/*
 * This is the program's entry point. It logs the command-line arguments and handles a cleanup-only
 * mode that exits at once. Otherwise it keeps a single running instance by holding an exclusive
 * lock on a file in the app folder for the whole life of the main window. When another process
 * already holds that lock, it writes an action file into the shared work folder's actions
 * subfolder, asking the running instance to show its window. Logging goes to debug output and an
 * appended log file, and any failure while logging is ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.CSharp;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using JWT;
using JWT.Builder;
using JWT.Serializers;
using DeviceId;
using System.Runtime.Remoting.Channels;
using System.CodeDom.Compiler;
using NvAPIWrapper.GPU;
using NvAPIWrapper;
using NvAPIWrapper.Display;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using Microsoft.VisualBasic;
using QuaviBex;








namespace RenderBoss
{
    public partial class RenderBossUI : System.Windows.Forms.Form
    {

        ////////////    ---     STRUCTS     ---      ///////////////

        private struct Chart
        {
            /// <summary>
            /// This is a value type, so a copy taken from a collection or property is separate, and
            /// setting its fields does not change the stored instance.
            /// </summary>
            public string name;
            public bool legend;
            public bool autoSize;
            public int x, y;
            public int width, height;
        }
    }

    static class Program
    {
        ////////////    ---     MAIN     ---      ///////////////
        static void log(string line) => log(new string[] { DateTime.Now.ToString() + "   " + line });
        /// <summary>
        /// Lines are written as given. Only the single-line overload adds a timestamp and three
        /// spaces. Any exception, including one from resolving the log file path, is swallowed so
        /// that logging can never stop startup.
        /// </summary>
        static void log(string[] lines)
        {
            try
            {
                foreach (string line in lines)
                    Debug.WriteLine(line);
                File.AppendAllLines(Logger.GetLogFile(), lines);
            }
            catch (Exception)
            {
                //Log Failed.
                return;
            }
        }


        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                bool removeOldAEScripts = false, onTrayArg = false;
                Logger.UpdateFileLen();
                {
                    // Channel loading runs on its own thread and is never joined, so it runs at
                    // the same time as argument parsing and window creation.
                    Thread channelLoadThread = new Thread(() => { Logger.LoadChannels(); });
                    channelLoadThread.Start();
                }

                for (int i = 0; i < args.Length; i++)
                {
                    log("arg " + i + ": " + args[i]);
                    // Matching ignores case, so "ONTRAY" also sets the flag. Unknown arguments are
                    // only logged.
                    if (args[i].Equals("removeProgFilesScripts", StringComparison.OrdinalIgnoreCase)) removeOldAEScripts = true;
                    if (args[i].Equals("onTray", StringComparison.OrdinalIgnoreCase))
                    {
                        onTrayArg = true;
                    }
                }

                // Cleanup mode returns before visual styles are set or the lock is taken, so no
                // window opens. Removal happens only with admin rights; otherwise the user is
                // shown how to remove it by hand.
                if (removeOldAEScripts)
                {
                    if (RenderBoss.isRunAsAdmin())
                    {
                        AdobeTools.UninstallAEScriptsFromProgramFiles();
                    }
                    else
                    {
                        RenderBossUI.MsgBox("The older version of the AE Extension was not removed. You can uninstall the AE Extension manually by deleting 'AE Render Boss' file from the '\\Support Files\\Scripts\\ScriptUI Panels\\' location inside the After Effects installation folder.", RenderBoss.Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    Application.Exit();
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                var lockFilePath = IO.GetFilepathInAppFolder("lock.lock.lock");
                var appFolderPath = IO.GetFilepathInAppFolder();
                bool actionSentAlready = false;
                // There are up to three attempts, 2000 ms apart, so a second launch waits about
                // six seconds for the first instance to release the lock.
                for (int x = 0; x < 3; x++)
                {
                    if (!IO.IsFileLocked(lockFilePath))
                    { //Only Instance.
                        // An unlocked leftover lock file from an earlier run is deleted before it
                        // is recreated.
                        if (System.IO.File.Exists(lockFilePath)) System.IO.File.Delete(lockFilePath);
                        if (!Directory.Exists(appFolderPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(appFolderPath);
                            }
                            catch (Exception) { }
                        }
                        // If the folder can't be created, no lock is held and the app still
                        // starts, so later launches won't see this instance.
                        FileStream ldFileStream = null;
                        if (Directory.Exists(appFolderPath))
                            ldFileStream = new FileStream(lockFilePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.None);
                        else
                        log("User Folder could not be created.");
                        // Locking the first byte as well as opening with FileShare.None keeps the
                        // file held until the stream is closed.
                        ldFileStream?.Lock(0, 1); // seen by IO.IsFileLocked in another process

                        RenderBoss boss = null;
                        try
                        {
                            boss = new RenderBoss(onTrayArg);
                            // This blocks until the main form closes. RenderBoss.UI is read after
                            // the constructor, which is expected to have set it.
                            Application.Run(RenderBoss.UI);
                        }
                        catch (ExitException exit)
                        {
                            // An ExitException without the restart flag just ends the run quietly.
                            if (exit.restart) Application.Restart();
                        }
                        catch (Exception e)
                        {
                            // If the constructor itself threw, boss is null and only the logger
                            // records the error.
                            boss?.ManageUnhandledException(e.Source,new UnhandledExceptionEventArgs(e,true));
                            Logger.LogError(e, "Unhandled Exception\n" + e.StackTrace, true);
                        }

                        // Closing the stream releases the lock so that a later launch can become
                        // the instance. The return ends Main without retrying.
                        if (ldFileStream != null)
                            ldFileStream.Close();
                        return;
                    }
                    else if (!actionSentAlready)
                    {
                        // Another process holds the lock. The work folder comes from the saved
                        // settings. If none is saved, no action file is written, and the loop only
                        // waits and retries.
                        var folderPath = new Settings(new Logger()).load()?.workfolder;

                        if (folderPath != null)
                        {
                            var actionFolderPath = IO.NormalizeDir(IO.NormalizeDir(folderPath) + RenderBoss.SubfolderName_Actions);
                            var actionLines = new string[] { "target;" + System.Environment.MachineName, "action;show window" };
                            // The action file is addressed to this machine's name. Once a write
                            // succeeds, it is not repeated on later attempts, though the lock is
                            // still retried.
                            actionSentAlready = RenderBoss.writeActionFile(actionFolderPath, actionLines);
                        }
                    }

                    Thread.Sleep(2000);
                }
                // The "already running" message appears only if all three attempts failed to
                // deliver the show-window action.
                if (!actionSentAlready)
                    RenderBossUI.MsgBox(RenderBoss.Info.Name + " is already running.", RenderBoss.Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception e)
            {
                RenderBossUI.MsgBox("It looks like you discovered a new error. Sorry about that.\n\nIf the problem persists, please email support@vendor.example with the text below (you may take a screenshot). We'll try to fix it as soon as possible.\n\nIf you include more info like what you were doing when the crash occured, etc, it would be extra helpful. Thanks.\n\n\n" + e.GetType() + "\n" + e.Message + "\n" + e.StackTrace, RenderBoss.Info.Name, MessageBoxButtons.OK, MessageBoxIcon.None);
                List<string> lines;
                // Only this header line carries a timestamp, because the array overload writes
                // lines unchanged.
                lines = new List<string>() { DateTime.Now.ToString() + "   ---------------- Error Launching " + RenderBoss.Info.Name + " " + RenderBoss.Info.Version };
                lines.Add("Exception:   " + e.GetType());
                lines.Add("E.Message:   " + e.Message);
                lines.Add("Stack Trace: " + e.StackTrace);
                lines.Add("----------------------");
                log(lines.ToArray());
            }
        }
    }
}
