using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using QuaviBex;
using RenderBoss;

namespace Tests
{
    /// <summary>
    /// The program as rb_gui's Main joins it: a RenderBoss (its window created, not shown) with the program's default
    /// settings and its work folder saved in info.jat beforehand, as a new user's Options leave them. One at a time:
    /// RenderBoss.UI is static.
    /// </summary>
    sealed class Boss : IDisposable
    {
        public readonly RenderBoss.RenderBoss boss;
        public readonly string workFolder;

        public Boss(Action<Settings> configure = null, bool onTray = false)
        {
            workFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wf" + Guid.NewGuid())).FullName;
            var settings = new Settings((RenderBoss.RenderBoss)null) { workfolder = workFolder };
            configure?.Invoke(settings);
            settings.save();
            RenderBoss.RenderBoss.Exiting = false;
            boss = new RenderBoss.RenderBoss(onTray);
            var handle = RenderBoss.RenderBoss.UI.Handle; // the window's handle, as Application.Run(UI) creates it
        }

        /// <summary>Waits up to :seconds for :done, letting the window's messages run.</summary>
        public static bool WaitFor(Func<bool> done, int seconds = 20)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                Application.DoEvents();
                if (done()) return true;
            }
            return done();
        }

        /// <summary>
        /// The render loop's step after the licence check (RenderBoss.JobStatusAndLoops.cs renderLoop → checkWorkFolderForNextRender), on a
        /// thread of its own as the master loop runs it: the licence check refuses auto-start here.
        /// </summary>
        public void StartNextRender()
        {
            var method = typeof(RenderBoss.RenderBoss).GetMethod("checkWorkFolderForNextRender", BindingFlags.NonPublic | BindingFlags.Instance);
            new Thread(() => method.Invoke(boss, new object[] { true })).Start();
        }

        /// <summary>The stand-ins' folder (stubs/), built beside the tests.</summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        /// <summary>A render queue item of :frames frames from 0, with one output.</summary>
        public static AERenderQueueItem Item(int index, string comp, string output, long frames)
        {
            return new AERenderQueueItem
            {
                rqIndex = index, name = comp, startFrame = 0, endFrame = frames - 1, fps = 25, frameWidth = 64, frameHeight = 36,
                outputs = new[] { new AERenderOutput { filepath = output, name = comp, index = 1 } }
            };
        }

        /// <summary>A job as the AE extension describes it (BossFileInfo), its project written in &lt;workfolder&gt;/Projects.</summary>
        public static BossFileInfo JobInfo(string workFolder, string name, params AERenderQueueItem[] items)
        {
            string aep = Path.Combine(Directory.CreateDirectory(Path.Combine(workFolder, "Projects")).FullName, name + ".aep");
            File.WriteAllText(aep, "project");
            return new BossFileInfo
            {
                name = name, aeVersion = "99.0", sourceMachine = Environment.MachineName, sourceOs = "win", aepFilepath = aep,
                scriptVersion = RenderBoss.RenderBoss.AeScriptVersionRequired, renderQueueItems = items.ToList(),
                totalFrames = items.Sum(i => i.durationFrames), outputCount = items.Sum(i => i.outputs.Length)
            };
        }

        /// <summary>The job where the AE extension writes it: &lt;workfolder&gt;/Render Items/&lt;name&gt;.jboss; returns the file.</summary>
        public static string WriteJob(string workFolder, BossFileInfo info)
        {
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(workFolder, "Render Items")).FullName, info.name + ".jboss");
            File.WriteAllText(file, JsonConvert.SerializeObject(info));
            return file;
        }

        public void Dispose()
        {
            boss.exit(false, false, false);
            RenderBoss.RenderBoss.Exiting = true;
            Thread.Sleep(500);
        }
    }
}
