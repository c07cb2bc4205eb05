/*
 * Runs the installer from the current folder: an optional 3 s wait, then it loads and installs the
 * newest package, saves the HTML log, and starts the new executable when asked.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace Render_Boss_Installer
{
    static class Program
    {
        /// <summary>
        /// Started as "Render Boss Installer.exe delay update [run]" from the package folder it installs.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Contains("delay"))
                Thread.Sleep(3000);

            var installer = new Installer((percent, text) =>
            {
                // A negative percent prints the text alone, without a percentage.
                Console.WriteLine(percent < 0 ? text : percent + "% " + text);
                return null;
            }, Environment.CurrentDirectory);

            installer.Load();
            installer.InstallNewest();
            InstallationPackage.SaveLog(Installer.HtmlLog);

            // "run" starts the executable only if a newest package was found.
            if (args.Contains("run") && installer.newestPack != null)
                Process.Start(installer.newestPack.getExecutable());
        }
    }
}
