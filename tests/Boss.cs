using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using QuaviBex;
using RenderBoss;

namespace Tests
{
    /// <summary>
    /// The program as rb_gui's Main joins it: a RenderBoss (its window created, not shown) with its work folder
    /// saved in info.jat beforehand. One at a time: RenderBoss.UI is static.
    /// </summary>
    sealed class Boss : IDisposable
    {
        public readonly RenderBoss.RenderBoss boss;
        public readonly string workFolder;
        readonly DateTime started = DateTime.Now;

        public Boss(Action<Settings> configure = null, bool onTray = false)
        {
            workFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wf" + Guid.NewGuid())).FullName;
            var settings = new Settings(new Logger()) { workfolder = workFolder };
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

        public void Dispose()
        {
            // initialize()'s own thread opens the licence window on the window's thread 3 s after start, then broadcasts
            WaitFor(() => DateTime.Now - started > TimeSpan.FromSeconds(7), 8);
            boss.exit(false, false, false);
            RenderBoss.RenderBoss.Exiting = true;
            Thread.Sleep(500);
        }
    }
}
