using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RenderBoss
{
    /// <summary>
    /// One After Effects render thread: the process started for it and the AfterFX processes it spawned.
    /// </summary>
    public class RenderProcess : Process
    {
        public int threadNumber = 1;
        public int swapNumber = 0;
        public bool closedCorrectly = false;
        public bool started = false;
        public bool toBeKilledSoon = false;
        public int secsToExecute = 0; // seconds from start until After Effects reported its first packet
        public long adobeRamUsage = 0;
        public List<Process> afterFXProcesses = new List<Process>();
        public Func<RenderProcess, string> onStart;

        private bool _aeExecuted = false;
        public bool aeExecuted
        {
            get => _aeExecuted;
            set
            {
                if (value && !_aeExecuted && started) secsToExecute = (int)(DateTime.Now - StartTime).TotalSeconds;
                _aeExecuted = value;
            }
        }

        public RenderProcess()
        {
            EnableRaisingEvents = true; // callers handle Exited
        }

        public new bool Start()
        {
            started = base.Start();
            if (!started) return false;
            if (StartInfo.RedirectStandardOutput) BeginOutputReadLine();
            if (StartInfo.RedirectStandardError) BeginErrorReadLine();
            onStart?.Invoke(this);
            return true;
        }
    }
}
