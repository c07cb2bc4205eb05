// Stand-in for the COM library IWshRuntimeLibrary (Windows Script Host shortcuts), which does not exist off Windows.
// Only the members the code calls; a "shortcut" is written as a small text file naming its target.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string FullName { get; }
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink) => new Shortcut { FullName = Path.GetFullPath(pathLink) };

        class Shortcut : IWshShortcut
        {
            public string FullName { get; set; }
            public string TargetPath { get; set; }
            public string WorkingDirectory { get; set; }
            public void Save() => File.WriteAllLines(FullName, new[] { "[Shortcut]", "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory });
        }
    }

    public class IWshShell_Class : WshShell { }
}
