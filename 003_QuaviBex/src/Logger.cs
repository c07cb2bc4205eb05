using System.Collections.Generic;
using System.Threading;
using System;

namespace QuaviBex
{
    public class Logger
    {
        static List<string> Buffer = new List<string>();
        public Dictionary<string, bool> channelDictionary { get; private set; } = new Dictionary<string, bool>();
        private string logFile;
        private static int padLength = -1;

        private static Thread logWriterTh;

        public Logger(string filepath)
        {
            logFile = filepath;
        }

        internal bool setPrintChannel(string key, bool newVal)
        {
            try
            {
                channelDictionary[key] = newVal;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string GetLogFile()
        {
            return logFile;
        }

        public string PadChannel(string channel)
        {
            // pad channel to length of longest channel if not set
            if (padLength == -1)
            {
                foreach (var kvp in channelDictionary)
                {
                    if (kvp.Key.Length > padLength)
                        padLength = kvp.Key.Length;
                }
            }

            // if we didn't find any channels, skip padding
            if (padLength == -1)
                return channel;

            return channel.PadRight(padLength);
        }

        internal bool IsChannelOn(string channel = null)
        {
            if (String.IsNullOrEmpty(channel))
            {
                // if channel is null, use stackFrame to find channel/classname
                var frame = new System.Diagnostics.StackFrame(1);
                channel = frame.GetMethod().DeclaringType.Name;
            }
            try
            {
                return channelDictionary[channel];
            }
            catch (Exception)
            {
                Add($"Log Channel '{channel}' not found.");
                // default to printing.
                return true;
            }
        }

        public void LogInlineWithTime(dynamic txt)
        {
            addInline(DateTime.Now.ToString() + "   " + txt, true);
        }

        public void LogInlineWithTime(dynamic txt, string channel)
        {
            addInline(DateTime.Now.ToString() + "   " + txt, channel);
        }

        public void addInline(dynamic txt)
        {
            addInline(txt, true);
        }

        public void addInline(dynamic txt, bool alwaysLog)
        {
            AddAndWrite(txt, alwaysLog, false);
        }

        public void addInline(dynamic txt, string channel)
        {
            if (IsChannelOn(channel))
            {
                AddAndWrite(txt, true, false);
            }
        }

        public void Add(string txt)
        {
            AddAndWrite(txt, true, true);
        }

        public void add(Exception E, string message)
        {
            Add(E, message, true, false);
        }

        public void Add(Exception E, string message, string channel, bool printTrace)
        {
            Add($"EXCEPTION: {message} | Type: {E.GetType()} | Location: {E.Source} {E.TargetSite} | Message: {E.Message}");
            if (printTrace)
                Add(E.StackTrace);
        }
        public void Add(Exception E, string message, bool alwaysLog, bool printTrace)
        {
            Add($"EXCEPTION: {message} | Type: {E.GetType()} | Location: {E.TargetSite} | Message: {E.Message}");
            if (printTrace)
                Add(E.StackTrace);

        }

        public void Add(dynamic txt, object obj)
        {
            string classname = obj.GetType().Name;
            Add((string)txt, classname);
        }

        public void Add(dynamic txt, string channel)
        {
            if (IsChannelOn(channel))
            {
                txt = $"{PadChannel(channel)} {txt}";
                Add(txt);
            }
        }

        public void Add(dynamic txt, bool lineBreak)
        {
            AddAndWrite(txt, true, lineBreak);
        }

        public void AddAndWrite(dynamic txt, bool alwaysLog, bool lineBreak)
        {
            try
            {
                if (alwaysLog)
                {
                    // convert object to string
                    string str = (string)txt;
                    if (lineBreak)
                        str = DateTime.Now.ToString() + "   " + str + Environment.NewLine;

                    // append string to buffer
                    Buffer.Add(str);

                    // if the thread is still running
                    // exit. That thread will have already grabbed the latest version of the log list.
                    if (logWriterTh != null && logWriterTh.ThreadState == ThreadState.Running)
                    {
                        return;
                    }

                    logWriterTh = new Thread(writePending);
                    logWriterTh.Start();
                }
            }
            catch (Exception E)
            {
                Console.WriteLine("EXCEPTION LOGGING! - " + txt + "\n" + E.Message + "\n" +E.StackTrace);
            }
        }

        internal string clear()
        {
            if (false == System.IO.File.Exists(GetLogFile()))
                return "Logs were already cleared.";
            try
            {
                System.IO.File.Delete(GetLogFile());
                return "Logs Cleared Successfully";
            }
            catch (Exception E)
            {
                return ("Couldn't clear logs - " + E.Message);
            }
        }

        /// <summary>
        /// call in a thread to write log messages to disk
        /// </summary>
        public void writePending()
        {
            if (Buffer.Count > 0)
            {
                try
                {
                    // try to write to file if we can
                    System.IO.File.AppendAllText(GetLogFile(), Buffer[0]);
                    Buffer.RemoveAt(0);
                }
                catch (Exception)
                {
                    // wait for other thread to release file
                    Thread.Sleep(3000);
                }
                // try again
                try
                {
                    writePending();
                }
                catch (Exception E)
                {
                    Add(E, "writePendingLogs()", true, false);
                }
            } else
            {
                logWriterTh = null;
            }
        }
        

    }
}
