/*
 * Finds After Effects and Media Encoder installs by year or version, copies or removes the bundled
 * script in AE program and per-user folders, runs ExtendScript through headless AfterFX, and reads
 * AE and AME output files. Version strings become years through AEYearPerVersionInt in
 * FindAeYearByVersion; that year drives FindAEInstallFolder, which gives the AfterFX.exe path that
 * RunAeScript starts with "-m -noui -r" and polls until it exits. AutoInstallAEScriptsInUserFolder
 * first clears and refills the Startup folders through CopyScriptsToAeStartup, then walks every
 * year, release and version folder and lets InstallScriptToAE copy only when the file hash
 * differs. The static UpdatingEffects flag stops UpdateEffectsListAE from overlapping itself, and
 * the two version maps are shared by every lookup.
 */
using QuaviBex;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RenderBoss
{
    /// <summary>
    /// All members are static; the only mutable state is UpdatingEffects and the public, settable
    /// AEYearPerVersionInt map.
    /// </summary>
    public static class AdobeTools
    {
        /// <summary>
        /// Maps an AE major version number to its release year, used by FindAeYearByVersion; for
        /// example 17 gives 2020. Majors with no entry, such as 22, make that lookup return -1.
        /// </summary>
        public static Dictionary<int, int> AEYearPerVersionInt { get; set; } = new Dictionary<int, int>()
        {
            {13, 2014 },
            {14, 2017 },
            {15, 2018 },
            {16, 2019 },
            {17, 2020 },
            {18, 2021 },
            {19, 2022 },
        };
        /// <summary>
        /// Maps an AE major version (as text) to the Media Encoder version folder;
        /// GetAmeVersionForAE only uses it for majors below 22, since 22 and above are returned as
        /// "major.0".
        /// </summary>
        public static readonly Dictionary<string, string> AmeVersionPerAe = new Dictionary<string, string>(){
            { "14", "11.0"},
            { "15", "12.0"},
            { "16", "13.0"},
            { "17", "14.0"},
            { "18", "15.0"},
            { "19", "16.0"},
        };

        #region AFTER EFFECTS

        /// <summary>
        /// File name used in both the Program Files ScriptUI Panels folders and the per-user
        /// Scripts folders, and the name looked up under the JSX folder for the source copy.
        /// </summary>
        public const string ScriptFilename = "AE Render Boss.jsxbin";
        /// <summary>
        /// The "YYYY" token is replaced by a four-digit year before use, for example 2019 gives
        /// "...Adobe After Effects CC 2019\Support Files\Scripts\ScriptUI Panels\".
        /// </summary>
        private const string DefaultAEInstallFolder = "C:\\Program Files\\Adobe\\Adobe After Effects CC YYYY\\Support Files\\Scripts\\ScriptUI Panels\\";

        #region Copy/Uninstall AEScript

        /// <summary>
        /// Removes the script from every year folder from 2014 up to two years past the current
        /// year; returns false as soon as any year reported an error string.
        /// </summary>
        public static bool UninstallAEScriptsFromProgramFiles()
        {
            // Find ALL AE INSTALATIONS, from CC 2014 to CC YEAR+2 and delete the script there.
            int thisYear = DateTime.Now.Year;
            // Collects "CC year (reason)" lines for years where removal threw; only whether it is
            // empty matters for the return value.
            string failures = "";

            // Built as a comma-separated list of handled years but not returned.
            string installed_versions = "";

            // Years with no install folder give "" from InstallAEScript and are skipped without
            // counting as failures.
            for (int i = 2014; i <= thisYear + 2; i++)
            {
                // Passing false means delete only, with no copy afterwards.
                string result = InstallAEScript(i, false);

                // Both "installed" and "uninstalled" end with "installed", so either result lands
                // in the handled list; the error texts from SetAEScriptInProgramFiles go to
                // failures.
                if (result.EndsWith("installed"))
                {
                    // Get the versions where the script was handled.
                    if (installed_versions == "")
                        installed_versions += i.ToString();
                    else
                        installed_versions += ", " + i.ToString();
                }
                else if (result.Length > 0)
                {
                    failures += "CC " + i.ToString() + " (" + result + ")\n";
                }
            }

            // A single failing year makes the whole call return false even if other years were
            // handled.
            if (failures != "") return false;
            else return true;
        }

        /// <summary>
        /// Returns "" when no ScriptUI Panels folder exists for the year, otherwise the status text
        /// from SetAEScriptInProgramFiles.
        /// </summary>
        public static string InstallAEScript(int year, bool setInstalled)
        {
            // Find location of AE
            string strYear = year.ToString();
            // Tries the hard-coded C: Program Files path first.
            string aeInstallFilepath = DefaultAEInstallFolder.Replace("YYYY", strYear);

            // Falls back to the folder reported by IO.GetProgramFilesFolder, built for the same
            // year.
            if (!Directory.Exists(aeInstallFilepath))
            {
                // Try to find for x86 Program Files too
                aeInstallFilepath = IO.NormalizeDir(IO.GetProgramFilesFolder() + "Adobe\\Adobe After Effects CC " + year.ToString() + "\\Support Files\\Scripts\\ScriptUI Panels\\");
            }

            // Checked again because the fallback path may not exist either.
            if (Directory.Exists(aeInstallFilepath))
            {
                string result = SetAEScriptInProgramFiles(aeInstallFilepath, setInstalled);
                return result;
            }

            return "";
        }

        /// <summary>
        /// Deletes the script from the folder, then copies it back when setInstalled is true;
        /// returns "installed", "uninstalled", or a short error text.
        /// </summary>
        public static string SetAEScriptInProgramFiles(string folder, bool setInstalled)
        {
            // Normalizes the folder text before the file name is appended directly to it.
            folder = IO.NormalizeDir(folder, '|');

            try
            {
                // Deleting first means File.Copy never meets an existing destination, which it
                // would reject without an overwrite flag.
                File.Delete(folder + ScriptFilename);
                // The source path is relative, so it resolves against the process working
                // directory rather than the application folder.
                if (setInstalled)
                    File.Copy("JSX\\" + ScriptFilename, folder + ScriptFilename);
            }
            catch (UnauthorizedAccessException)
            {
                // Error Message for Trying to Uninstall
                return "No administrator privileges";
            }
            catch (Exception)
            {
                // Any failure other than missing permissions is reported with this fixed text; the
                // exception detail is dropped.
                return "Unknown Error";
            }
            if (setInstalled) return "installed";
            else return "uninstalled";
        }

        /// <summary>
        /// Returns true when at least one year folder from 2014 to two years ahead still holds the
        /// script in its Program Files ScriptUI Panels folder.
        /// </summary>
        public static bool ScriptsInAEProgramFilesExist()
        {
            // Filled with years whose folder exists but holds no script; it does not affect the
            // result.
            string installed = "";
            // Becomes true on the first year where the script file is found and then stays true.
            bool filesFoundWithoutAnyVersion = false;
            int thisYear = DateTime.Now.Year;

            // Loop THROUGH ALL YEARS SINCE 2014
            for (int year = 2014; year <= thisYear + 2; year++)
            {
                string strYear = year.ToString();
                // Same two-step lookup as InstallAEScript: hard-coded path, then the Program Files
                // fallback.
                string aeInstallFolder = DefaultAEInstallFolder.Replace("YYYY", strYear);

                // Find Folder
                if (!Directory.Exists(aeInstallFolder))
                {
                    aeInstallFolder = IO.NormalizeDir(IO.GetProgramFilesFolder() + "Adobe\\Adobe After Effects CC " + year.ToString() + "\\Support Files\\Scripts\\ScriptUI Panels\\");
                }

                if (Directory.Exists(aeInstallFolder))
                {
                    // Check if the boss script is there
                    if (File.Exists(aeInstallFolder + ScriptFilename))
                    {
                        // Every year with the file is logged, so the loop keeps going after the
                        // first match.
                        filesFoundWithoutAnyVersion = true;
                        Logger.Add("  Old script detected in AE " + strYear);
                        // Skips the year-list append for a year that has the script.
                        continue;
                    }

                    if (installed == "")
                        installed += year.ToString();
                    else
                        installed += ", " + year.ToString();
                }
            }

            return filesFoundWithoutAnyVersion;
        }

        #endregion Copy/Uninstall AEScript

        #region AE FILES/METHODS

        /// <summary>
        /// Guard so only one effects-list update runs at a time; it is not synchronized, so two
        /// threads entering together can both pass the check.
        /// </summary>
        private static bool UpdatingEffects = false;

        /// <summary>
        /// Starts one headless AfterFX per registry-found install, all at once, to run
        /// AEUpdateEffects.jsx, then polls until every started process exits.
        /// </summary>
        public static string UpdateEffectsListAE()
        {
            // A call made while another update is running returns null at once.
            if (UpdatingEffects) return null;
            UpdatingEffects = true;
            Logger.Add("Updating Effects Lists", Logger.print_Adobe_EffectsUpdater);

            // Registry lookup of all installs; each tuple holds the install folder and its year.
            Tuple<string, int>[] aeInstallations = GetAllAEInstallPathFromOS();

            // A null array means the registry scan threw; an empty array is not null and yields
            // zero processes.
            if (aeInstallations == null)
            {
                // This return leaves UpdatingEffects set to true, so later calls also return null.
                Logger.Add("Wasn't able to update Effects list (aeInstallations array is null)");
                return null;
            }

            // Create array of processes with same size as aeInstallations
            Process[] scriptProcesses = new Process[aeInstallations.Length];
            // Script path resolved in the installed application folder, shared by every process.
            string scriptFilepath = IO.GetFilepathInInstalledFolder("JSX\\AEUpdateEffects.jsx");
            try
            {
                var stopwatch = Stopwatch.StartNew();
                // Array slots line up with aeInstallations, so an index skipped below stays null.
                for (int i = 0; i < scriptProcesses.Length; i++)
                {
                    string pathAe = IO.FileInFolder(aeInstallations[i].Item1, "AfterFX");
                    // Installs whose folder lacks AfterFX.exe are skipped and leave a null slot.
                    if (!File.Exists(pathAe + ".exe"))
                    {
                        continue;
                    }

                    scriptProcesses[i] = new Process();
                    scriptProcesses[i].StartInfo.FileName = pathAe + ".exe";
                    // "-m -noui -r" runs the script without UI; the script path is quoted so
                    // spaces survive.
                    scriptProcesses[i].StartInfo.Arguments = "-m -noui -r \"" + scriptFilepath + "\"";
                    scriptProcesses[i].StartInfo.CreateNoWindow = true;
                    // UseShellExecute must be false for CreateNoWindow to take effect.
                    scriptProcesses[i].StartInfo.UseShellExecute = false;

                    scriptProcesses[i].Start();
                    Logger.Add("Started process for " + pathAe, Logger.print_Adobe_EffectsUpdater);
                }

                // Wait until all processes are finished

                Logger.Add("Waiting for all AE Processes to finish.", Logger.print_Adobe_EffectsUpdater);
                // Polling flag: stays true while any started process has not exited.
                bool someoneWaiting = true;
                // Remembers which processes were already logged so each finish is logged once
                // across poll rounds.
                List<Process> finished = new List<Process>();
                while (someoneWaiting)
                {
                    someoneWaiting = false;

                    foreach (Process script in scriptProcesses)
                    {
                        // Null slots are installs that were not started.
                        if (script == null) continue;
                        if (!script.HasExited)
                        {
                            someoneWaiting = true;
                        }
                        else
                        {
                            if (!finished.Contains(script))
                            {
                                finished.Add(script);
                                // The elapsed time comes from one stopwatch started before any
                                // launch, so it measures from the first launch, not from each
                                // process's own start.
                                Logger.Add($"{script.StartInfo.FileName} finished in {stopwatch.ElapsedMilliseconds} milllis", Logger.print_Adobe_EffectsUpdater);
                            }
                        }
                    }
                    // 10 ms pause between poll rounds to avoid a tight spin.
                    System.Threading.Thread.Sleep(10);
                }

                Logger.Add($"Finished AE Update Effects List in {stopwatch.ElapsedMilliseconds} millis", Logger.print_Adobe_EffectsUpdater);
            }
            catch (Exception e)
            {
                // A launch or poll failure is logged; processes already started keep running and
                // are no longer watched.
                Logger.Add(e, "Updating AE Effects list");
            }
            // Cleared on both the success and the exception paths so a later call can run.
            UpdatingEffects = false;

            // Counts every registry-found install, including ones skipped for a missing
            // executable.
            return $"{scriptProcesses.Length} installations of AE";
        }

        /// <summary>
        /// Accepts either HHH.M (ex: 19.7) or HHH version (ex: 19.7.2) and returns the installation folder of the AE version.
        /// Returns installation folder of 'After Effects' only.
        /// </summary>
        /// <param name="aeVersionNumber"></param>
        /// <returns>null if any exception occur.</returns>
        public static string GetAEInstallPath(string aeVersionNumber)
        {
            // 1 - Try to get the install path from the registry
            return GetAEInstallPathFromOS(aeVersionNumber);
        }

        /// <summary>
        /// Its sister method directly gets the install path on the Windows Registry.
        /// </summary>
        public static string GetAEInstallPathFromOS(string aeVersionNumber)
        {
            // Any failure, including a missing InstallPath value, ends up as a logged error and a
            // null return.
            try
            {
                // The version string becomes a key segment under HKLM, for example "17.0" gives
                // SOFTWARE\Adobe\After Effects\17.0\.
                string registryPath = @"SOFTWARE\Adobe\After Effects\" + aeVersionNumber + @"\";
                // Opens the 64-bit registry view explicitly so the key is found even when this
                // process runs as 32-bit.
                RegistryKey localMachinePlat64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey key = localMachinePlat64.OpenSubKey(registryPath);

                // If we did not find it move over to the 32 bit registry
                if (key == null)
                {
                    // Falls back to the 32-bit view when the 64-bit view has no such key.
                    localMachinePlat64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    key = localMachinePlat64.OpenSubKey(registryPath);
                }

                // if found return the value
                if (key != null)
                {
                    string aePath = null;

                    // GetValue returns null when InstallPath is absent, so ToString throws and the
                    // catch returns null.
                    aePath = key.GetValue("InstallPath").ToString();

                    return aePath;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Getting AE install path from Windows registry - GetAEInstallPathFromOS(...)");
            }

            return null;
        }

        /// <summary>
        /// Get the Ame version for the AE version param.
        /// </summary>
        /// <param name="aeVersion"></param>
        /// <returns></returns>
        public static string GetAmeVersionForAE(string aeVersion)
        {
            // Null in gives null out; any other text gets a version.
            if (aeVersion == null) return null;
            // Only the part before the first dot is used, for example "17.1.2" gives "17".
            string[] sp = aeVersion.Split('.');

            string hh = sp[0].Trim();
            if (int.TryParse(hh, out int year))
            {
                // Majors of 22 and above map straight to "major.0", for example "22.3" gives
                // "22.0".
                if (year >= 22)
                {
                    return year + ".0";
                }
            }

            // Majors 14 to 19 come from AmeVersionPerAe, for example "17" gives "14.0".
            if (AmeVersionPerAe.TryGetValue(hh, out string aev))
                return aev;

            // Any major not covered above, including non-numeric text, falls back to "15.0".
            return "15.0";
        }

        /// <summary>
        /// Since version 160.828, we can't get the versions from registry as they're the same as:
        /// Aerender 16.1.x (Current)
        ///... and that's true for probably all newer versions to come.
        ///
        /// This method returns an array of all possible version numbers for the year param.
        /// </summary>
        /// <param name="year"></param>
        public static string[] AeVersionsPerYear(int year)
        {
            // Years up to 2019 return fixed lists; 2016 has no entry and goes through the computed
            // path below.
            if (year == 2014) return new string[] { "13.0", "13.1", "13.2" };
            if (year == 2015) return new string[] { "13.5.0.347", "13.6", "13.7", "13.8" };
            if (year == 2017) return new string[] { "14.0", "14.1", "14.2", "14.2.1" };
            if (year == 2018) return new string[] { "15.0", "15.0.1", "15.1", "15.1.1", "15.1.2", "15.1.3", "15.1.4", "15.2.1", "15.2.2" };
            if (year == 2019) return new string[] { "16.0", "16.1", "16.0.0", "16.0.1", "16.0.2",
                "16.1.0", "16.1.1", "16.1.2", "16.1.3", "16.1.4", "16.1.5", "16.2", "16.2.0", "16.2.1", "16.2.2" };

            // For 2020 this gives 17 and for 2021 gives 18; earlier years also use this formula,
            // for example 2016 gives 13.
            int yearOffset = year - 2020 + 17; // 2020 == 17, 2021 == 18
            // Any year past 2021
            int maxMinor = 10;
            int maxPatch = 10;
            // From 2022 the major is the two-digit year, for example 2023 gives 23.
            if (year >= 2022) yearOffset = year - 2000;

            List<string> versions = new List<string>();

            for (int minorVer = 0; minorVer <= maxMinor; minorVer++)
            {
                // Each minor is listed both alone ("17.3") and with every patch ("17.3.0" to
                // "17.3.10").
                versions.Add(yearOffset + "." + minorVer);
                for (int patchVer = 0; patchVer <= maxPatch; patchVer++)
                {
                    versions.Add(yearOffset + "." + minorVer + "." + patchVer);
                }
            }

            return versions.ToArray();
        }

        /// <summary>
        /// Returns array of years that for that we found a directory for.
        /// </summary>
        /// <returns></returns>
        public static int[] InstalledAEVersionYears()
        {
            // Checks years 2014 to two years ahead and keeps those where FindAEInstallFolder finds
            // the root folder.
            List<int> years = new List<int>();

            int currentYear = DateTime.Now.Year + 2;
            for (int year = 2014; year <= currentYear; year++)
            {
                // Only an exact string.Empty excludes a year; the method returns null instead of
                // empty when it throws.
                if (FindAEInstallFolder(year, true) != string.Empty)
                    years.Add(year);
            }

            return years.ToArray();
        }

        /// <summary>
        /// Creates or deletes the render-node flag file in both flag locations; returns the paths
        /// tried.
        /// </summary>
        public static string[] PlaceAERenderNodeFile(bool create = true)
        {
            string filename = "ae_render_only_node.txt";
            return PlaceAEFlagFile(filename, "AE Render Node", create);
        }

        /// <summary>
        /// Same as the render-node flag but for the English-language flag file.
        /// </summary>
        public static string[] PlaceAEEnglishFile(bool create = true)
        {
            string filename = "ae_force_english.txt";
            return PlaceAEFlagFile(filename, "AE Force English", create);
        }

        /// <summary>
        /// True if the render-node flag file exists in either flag location.
        /// </summary>
        public static bool DoesAERenderNodeFileExist()
        {
            string filename = "ae_render_only_node.txt";
            return CheckIfAEFlagFileExists(filename);
        }

        /// <summary>
        /// Returns true on the first existing candidate path.
        /// </summary>
        public static bool CheckIfAEFlagFileExists(string filename)
        {
            List<string> filepaths = GetPathsForAEFlagFiles(filename);

            foreach (var file in filepaths)
            {
                if (File.Exists(file))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Flag files live in two places: the user's Documents folder and the shared Adobe
        /// documents folder of the OS.
        /// </summary>
        private static List<string> GetPathsForAEFlagFiles(string filename)
        {
            List<string> filepaths = new List<string>();

            // 1 - Get the MyDocuments folder
            filepaths.Add(IO.GetFileInMyDocuments(filename));

            // 2 - Get the shared Adobe documents folder
            if (QuaviBex.Tools.IsOSWindows())
                filepaths.Add(IO.FileInFolder(@"C:\Users\Public\Documents\Adobe", filename));
            else
                filepaths.Add(IO.FileInFolder("/Users/Shared/Adobe", filename));

            // The list always has exactly two entries, Documents first.
            return filepaths;
        }

        /// <summary>
        /// Writes an empty file (create) or deletes it at each candidate path; a failure at one
        /// path is logged and the next is still tried.
        /// </summary>
        public static string[] PlaceAEFlagFile(string filename, string name = null, bool create = true)
        {
            var filepaths = GetPathsForAEFlagFiles(filename);

            // Create the files.
            foreach (var file in filepaths)
            {
                try
                {
                    if (create)
                        IO.WriteTextToFile(file, "", true, false);
                    else
                        File.Delete(file);
                }
                catch (Exception e)
                {
                    string verb = create ? "create" : "delete";
                    // The optional name only adds detail to the error message.
                    Logger.LogError(e, "Trying to " + verb + (name == null ? "" : " " + name) + " file '" + file + "'");
                }
            }

            // Returned whether or not each file operation succeeded.
            return filepaths.ToArray();
        }

        /// <summary>
        /// Returns 0 for null or unparsable input and -1 when the major has no entry in
        /// AEYearPerVersionInt; callers treat anything at or below 1 as not found.
        /// </summary>
        public static int FindAeYearByVersion(string version)
        {
            if (version == null) return 0;

            // Split always yields at least one element, so the else branch below is not reached.
            string[] sp = version.Split('.');
            if (sp.Length > 0)
            {
                // A non-numeric major leaves majorVersion at 0, which is not a key, so the result
                // is -1.
                int.TryParse(sp[0], out int majorVersion);
                try
                {
                    // For example "16.1" gives major 16 and year 2019.
                    return AEYearPerVersionInt[majorVersion];
                }
                catch (Exception)
                {
                    // The indexer throws KeyNotFoundException for a missing major; that is turned
                    // into -1.
                    return -1;
                }
            }
            else
                return 0;
        }

        /// <summary>
        /// Self-check: the five-hash pattern with frame 55 must produce "render00055.jpg".
        /// </summary>
        public static bool GetFilenameForAEFrame_test()
        {
            string pattern = "c:\\folder\\render[#####].jpg";
            int frame = 55;
            string expected = "c:\\folder\\render00055.jpg";
            string result = GetFilenameForAEFrameOutput(pattern, frame);
            return expected.Equals(result);
        }

        /// <summary>
        /// Self-check: reading "render00055.jpg" against the same pattern must give 55.
        /// </summary>
        public static bool GetFrameNumberFromAEOutput_test()
        {
            string pattern = "c:\\folder\\render[#####].jpg";
            string filename = "c:\\folder\\render00055.jpg";
            int? result = GetFrameNumberFromAEOutput(filename, pattern);
            return result == 55;
        }

        /// <summary>
        /// Gets the frame number of a filename that AE created with the specified pattern.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="pattern"></param>
        /// <returns>null if the frame number can't be read.</returns>
        public static int? GetFrameNumberFromAEOutput(string filename, string pattern)
        {
            // Matches the first run of hashes in square brackets, which marks the zero-padded
            // frame number.
            Regex regex = new Regex(@"\[#{1,}\]");
            Match match = regex.Match(pattern);

            if (match.Success)
            {
                try
                {
                    // The frame digits are read from the file name at the bracket's position in
                    // the pattern, which only lines up when the prefix is the same length in both;
                    // the brackets add two characters, so length minus 2 digits are read. For
                    // "c:\folder\render[#####].jpg" the match is at index 16, length 7, and five
                    // characters "00055" are read.
                    string frameText = filename.Substring(match.Index, match.Length - 2);
                    // A too-short or non-numeric slice throws here and the method returns null.
                    return int.Parse(frameText);
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Gets a filename that AE would have created for a specific frame of the specified pattern.
        /// </summary>
        /// <param name="pattern"></param>
        /// <param name="frame"></param>
        public static string GetFilenameForAEFrameOutput(string pattern, int frame)
        {
            // With no bracket in the pattern, the pattern is returned unchanged.
            string filename = pattern;
            Regex regex = new Regex(@"\[#{1,}\]");
            Match match = regex.Match(pattern);

            if (match.Success)
            {
                // Number of digits equals the number of hashes: "[#####]" has length 7, so 5
                // digits.
                int qtdZeros = match.Length - 2;
                // Frame 55 becomes "00055"; a frame with more digits than hashes is not cut.
                string framePad = frame.ToString().PadLeft(qtdZeros, '0');
                // Replace swaps every occurrence of the exact bracket text, not just the first
                // match.
                filename = pattern.Replace(match.Value, framePad);
            }

            return filename;
        }

        /// <summary>
        /// Installs or removes one script file in every per-user AE Startup folder from 2014 to two
        /// years ahead; returns false only when installing and the source is missing.
        /// </summary>
        public static bool CopyScriptsToAeStartup(System.IO.FileInfo file, bool install = true)
        {
            // When uninstalling only the file name is used, so a missing source is accepted.
            if (!file.Exists && install)
            {
                Logger.Add("Couldn't find script at (" + file.FullName + ")");
                return false;
            }

            // Candidate folders are built whether or not they exist; the copy helper is left to
            // handle missing ones.
            List<string> destinationFolders = new List<string>();

            // Loop through all years and all versions to prepare destination folders.
            int thisYear = DateTime.Now.Year;
            for (int year = 2014; year <= thisYear + 2; year++)
            {
                string[] relevantVersions = AdobeTools.AeVersionsPerYear(year);
                foreach (var version in relevantVersions)
                {
                    // Each version string becomes its own path under the user AppData folder, for
                    // example "Adobe\After Effects\17.3\Scripts\Startup\".
                    destinationFolders.Add(IO.GetFilepathInUserAppDataFolder(@"Adobe\After Effects\" + version + @"\Scripts\Startup\"));
                }
            }

            if (install)
            {
                // Item1 holds the folders actually copied to, Item2 the error messages for the
                // others.
                var r = IO.CopyFileToMultipleFolders(file.FullName, destinationFolders.ToArray());
                string[] copiedTo = r.Item1;
                string[] errorMessages = r.Item2;
                if (copiedTo.Length == 0)
                    Logger.Add("No scripts copied to AE Startup.", nameof(AdobeTools));
                else
                {
                    foreach (var filepath in copiedTo)
                        Logger.Add(file.Name + " script was copied to " + filepath, nameof(AdobeTools));
                }

                // Errors are logged without changing the return value.
                foreach (var error in errorMessages)
                    Logger.Add(error);
            }
            else // UNINSTALL
            {
                foreach (var folderpath in destinationFolders)
                {
                    // Deletes by file name only, so whatever file of that name sits in each
                    // Startup folder is removed.
                    FileInfo fileAtPath = new FileInfo(IO.FileInFolder(folderpath, file.Name));
                    try
                    {
                        if (fileAtPath.Exists)
                            fileAtPath.Delete();
                    }
                    catch (Exception e)
                    {
                        // A file that cannot be deleted is logged and the loop continues to the
                        // next folder.
                        Logger.LogError(e, "Couldn't delete " + fileAtPath.FullName);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Puts the script into one AE Scripts folder: on install it copies only when the existing
        /// copy's checksum differs; on uninstall it always deletes. Returns false only when the
        /// delete or copy throws.
        /// </summary>
        private static bool InstallScriptToAE(DirectoryInfo scriptsDir, string releaseName, string version, bool install, string bossSourceFile, string sourceFileHash)
        {
            // Remove any script previously installed.
            string scriptInAeDir = IO.FileInFolder(scriptsDir.FullName, ScriptFilename);
            bool scriptInAeDirexists = System.IO.File.Exists(scriptInAeDir);

            // Starts true so a folder without the script is treated as needing a copy.
            bool newVersionFound = true;

            if (scriptInAeDirexists)
            {
                // Check if the version for the script already in extension folder
                // is the same as the one we will install.
                string destinationHash = IO.GetFileChecksum(scriptInAeDir);

                // Compares checksums without regard to letter case; equal hashes mean the
                // installed copy is already current.
                newVersionFound = !destinationHash.Equals(sourceFileHash, StringComparison.OrdinalIgnoreCase);
                if (newVersionFound)
                    Logger.Add("New version found for Extension in " + releaseName + " " + version + ".");
            }

            // On install with an unchanged copy nothing is touched; uninstall always proceeds.
            if (newVersionFound || !install)
            {
                try
                {
                    // Delete the script.
                    if (System.IO.File.Exists(scriptInAeDir))
                    {
                        Logger.Add("    Deleting - " + scriptInAeDir);
                        // Deleting before File.Copy is needed because the copy is done without
                        // overwrite.
                        File.Delete(scriptInAeDir);
                    }

                    // Copy the last version found.
                    if (install)
                    {
                        Logger.Add("    Copying - " + scriptInAeDir);
                        System.IO.File.Copy(bossSourceFile, scriptInAeDir);
                        Logger.Add("    Finished - " + scriptInAeDir);
                    }
                }
                catch (Exception e)
                {
                    Logger.Add("    Error: " + e.Message + " - " + scriptInAeDir);
                    // The caller marks the year as failed when this returns false.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Installs or removes the bundled script in the Startup folders, using the copy under the
        /// application base folder.
        /// </summary>
        public static void InstallBossScriptToAEStartup(bool install)
        {
            string bossSourceFile = IO.FileInFolder(AppDomain.CurrentDomain.BaseDirectory, "JSX\\" + ScriptFilename);
            AdobeTools.CopyScriptsToAeStartup(new System.IO.FileInfo(bossSourceFile), install);
        }

        /// <summary>
        /// Refreshes the script in every per-user AE install: clears Startup copies, reinstalls to
        /// Startup if asked, then installs or removes in each version's ScriptUI Panels folder.
        /// Returns the message text it built and shows it when showMsg is set.
        /// </summary>
        public static string AutoInstallAEScriptsInUserFolder(bool install = true, bool showMsg = true)
        {
            string json2SourceFile = IO.FileInFolder(AppDomain.CurrentDomain.BaseDirectory, "JSX\\json2.jsx");
            string bossSourceFile = IO.FileInFolder(AppDomain.CurrentDomain.BaseDirectory, "JSX\\" + ScriptFilename);

            // Both json2 and the main script are removed from Startup first, so json2 stays
            // removed even when installing.
            AdobeTools.CopyScriptsToAeStartup(new FileInfo(json2SourceFile), false);
            AdobeTools.CopyScriptsToAeStartup(new FileInfo(bossSourceFile), false);

            // Only the main script is put back into Startup.
            if (install)
                AdobeTools.CopyScriptsToAeStartup(new FileInfo(bossSourceFile), true);

            List<string> installed = new List<string>();
            List<string> errors = new List<string>();

            // Hashed once here and reused for every folder comparison.
            string bossFileHash = IO.GetFileChecksum(bossSourceFile);
            Logger.Add("Checking AE Extension installations...");

            int currentYear = DateTime.Now.Year;
            // The Beta release folder is searched the same way as the regular one.
            string[] releases = new string[] { "After Effects", "After Effects (Beta)" };
            // Years run from 2014 to two years past the current year, matching the other scans.
            for (int year = 2014; year <= currentYear + 2; year++)
            {
                // Every candidate version string of the year is probed as a separate folder.
                string[] aeVersions = AeVersionsPerYear(year);
                bool installationDetected = false;
                // Overwritten by each InstallScriptToAE call, so a year's status follows the last
                // version folder processed in it.
                bool isError = false;
                foreach (string release in releases)
                {
                    foreach (var version in aeVersions)
                    {
                        // Per-user path such as AppData\Adobe\After Effects (Beta)\17.3\Scripts\;
                        // only folders that already exist count as an install.
                        DirectoryInfo scriptsDir = new DirectoryInfo(IO.GetFilepathInUserAppDataFolder(@"Adobe\" + release + @"\" + version + @"\Scripts\"));

                        if (!scriptsDir.Exists)
                        {
                            continue;
                        }

                        // We know that a version exists.
                        installationDetected = true;
                        // CreateSubdirectory returns the existing folder when it is already there,
                        // so this also works on repeat runs.
                        scriptsDir = scriptsDir.CreateSubdirectory("ScriptUI Panels");


                        // Checked only once an install is found, so with no AE installs a missing
                        // source is not reported.
                        if (!File.Exists(bossSourceFile))
                        {
                            Logger.Add("AE Script Not Found - " + bossSourceFile);
                            // Returns at once without showing any message box.
                            return "Script file not available";
                        }

                        // Install version.
                        isError = !InstallScriptToAE(scriptsDir, release, version, install, bossSourceFile, bossFileHash);
                    }
                }

                // On uninstall, removed years are also listed in installed, and the message
                // wording switches on install.
                if (installationDetected && !isError)
                    installed.Add(year.ToString());
                else if (isError)
                    errors.Add(year.ToString());
            }
            Logger.Add("Finished Checking AE Extension installations.");

            // Stays empty when nothing was installed and no errors occurred, until the no-AE
            // branch below sets it.
            string ending = "";
            // Any success shows the success message; errors from other years are then not
            // reported.
            if (installed.Count > 0)
            {
                if (install)
                    ending = "The latest version of the " + RenderBoss.Info.Name + " Extension was installed successfully on After Effects CC " + string.Join(", ", installed) + ".\n\nIt should be available at the bottom of the 'Window' menu the next time you start After Effects.";
                else
                    ending = "The " + RenderBoss.Info.Name + " Extension was removed successfully from After Effects CC " + string.Join(", ", installed) + ".";

                // A message box is shown only when showMsg is true; the text is returned either
                // way.
                if (showMsg)
                    RenderBossUI.MsgBox(ending, "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                if (errors.Count > 0)
                {
                    // Error text starts with a newline because it is appended to the empty ending.
                    if (install)
                        ending += "\nErrors detected installing on " + string.Join(", ", errors);
                    else
                        ending += "\nErrors uninstalling on " + string.Join(", ", errors);

                    if (showMsg)
                        RenderBossUI.MsgBox(ending, "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    // Reached when no version folder existed and there were no errors.
                    ending = "No versions of AE were detected.";
                    if (showMsg)
                        if (RenderBossUI.MsgBox(ending + " Would you like to see the instructions to install it manually?", "Render Boss", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            try
                            {
                                // Opens the manual-install page through WebTools using a link key,
                                // not a literal address.
                                WebTools.OpenLink("ManualExtensionInstallation");
                            }
                            catch (Exception e)
                            {
                                // Failure to open the page is logged and the message text is still
                                // returned.
                                Logger.Add(e, "Trying to visit url for manual extension installation.");
                            }
                        }
                }
            }

            return ending;
        }

        /// <summary>
        /// Returns the first existing Media Encoder exe path for the AE version's year, otherwise
        /// the first candidate path even if absent, or just the bare exe name when the year is
        /// unknown.
        /// </summary>
        public static string FindMediaEncoderExe(string version)
        {
            string amefile = "Adobe Media Encoder.exe";
            // 0 (null or unparsable) and -1 (unknown major) both fall to the else branch.
            int year = AdobeTools.FindAeYearByVersion(version);

            string[] possibilities = new string[0];

            if (year > 1)
            {
                string adobeFolder = "Adobe Media Encoder CC YYYY";
                // Folders from 2020 onward have no "CC" in their name.
                if (year >= 2020) // 2021, 2022...
                    adobeFolder = "Adobe Media Encoder YYYY";

                // Two candidates: the hard-coded C: Program Files path and the same path under
                // IO.GetProgramFilesFolder.
                possibilities = new string[] {
                    ("C:\\Program Files\\Adobe\\"+adobeFolder+"\\").Replace("YYYY", year.ToString())+amefile,
                    QuaviBex.IO.GetProgramFilesFolder() + ("Adobe\\"+ adobeFolder + "\\").Replace("YYYY", year.ToString())+amefile
                };

                for (int i = 0; i < possibilities.Length; i++)
                {
                    string normalizedDir = IO.NormalizeDir(possibilities[i], '|');
                    if (File.Exists(normalizedDir))
                        return normalizedDir;
                }

                // The first candidate is returned unverified when neither exists.
                return possibilities[0];
            }
            else
            {
                Logger.Add(string.Format("Couldn't find the right year for version {0} ({1})", version, year));
                // Returning only the file name leaves resolution to the caller.
                return amefile;
            }
        }

        /// <summary>
        /// Finds the installation folder of AE. It doesn't include 'Support Files' folder.
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string FindAEInstallFolder(string version, bool rootFolderOnly)
        {
            // 1 - Find year from version
            int year = FindAeYearByVersion(version);
            // Unknown versions give year 0 or -1, which builds folder names that will normally not
            // exist, so the result is usually string.Empty.
            return FindAEInstallFolder(year, rootFolderOnly);
        }

        /// <summary>
        /// Finds the installation folder of AE. It doesn't include 'Support Files' folder.
        /// </summary>
        /// <param name="year"></param>
        /// <returns></returns>
        public static string FindAEInstallFolder(int year, bool rootFolderOnly)
        {
            // Returns the existing folder path, string.Empty when neither candidate exists, or
            // null when building or checking a path throws.
            try
            {
                string supportFiles = @"Support Files\";
                // With rootFolderOnly the AE root folder is returned; otherwise its Support Files
                // subfolder, where AfterFX.exe lives.
                if (rootFolderOnly) supportFiles = "";

                string aeInstallPaths = "Adobe After Effects CC YYYY";
                // 2020 and later folders are named without "CC", for example "Adobe After Effects
                // 2021".
                if (year >= 2020) // 2021, 2022...
                    aeInstallPaths = "Adobe After Effects YYYY";

                // C:\Program Files\Adobe\Adobe After Effects CC YYYY\
                string[] possibilities = new[] {
                    ("C:\\Program Files\\Adobe\\"+aeInstallPaths+"\\").Replace("YYYY", year.ToString())+supportFiles,
                    QuaviBex.IO.GetProgramFilesFolder() + ("Adobe\\" + aeInstallPaths + "\\").Replace("YYYY", year.ToString())+supportFiles
                };

                for (int i = 0; i < possibilities.Length; i++)
                {
                    // GetFullPath canonicalizes the candidate before the existence check, so the
                    // returned path is absolute.
                    string normalizedDir = Path.GetFullPath(IO.NormalizeDir(possibilities[i]));
                    if (Directory.Exists(normalizedDir))
                        return normalizedDir;
                }

                return string.Empty;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the AME encoding log path for the AE version: the version folder log if it
        /// exists, else the unversioned log path without checking it.
        /// </summary>
        public static string GetAMELogFile(string aeVersion)
        {
            try
            {
                // Cuts the text at the first "x", for example "16.1.x" becomes "16.1.", which
                // still parses to major 16.
                int dotInd = aeVersion.IndexOf("x");
                if (dotInd != -1)
                    aeVersion = aeVersion.Substring(0, dotInd);

                // The VVVV token becomes the AME version, for example "16.1." gives "13.0" and a
                // path under Adobe Media Encoder\13.0.
                string path = IO.GetFileInMyDocuments(@"Adobe\Adobe Media Encoder\VVVV\AMEEncodingLog.txt").Replace("VVVV", GetAmeVersionForAE(aeVersion));
                if (File.Exists(path))
                    return path;

                // Fallback path is returned whether or not the file exists.
                path = IO.GetFileInMyDocuments(@"Adobe\Adobe Media Encoder\AMEEncodingLog.txt");
                return path;
            }
            catch (Exception e)
            {
                // A null aeVersion throws at IndexOf and ends here.
                Logger.Add("ERROR with AME LOG FILE (" + aeVersion + "): " + e.Message);
                // On error a fixed 12.0 log path is returned.
                return IO.GetFileInMyDocuments(@"\Adobe\Adobe Media Encoder\12.0\AMEEncodingLog.txt");
            }
        }

        /// <summary>
        /// Substrings that mark After Effects read-error lines in output text; the numbers are
        /// matched as literal text only.
        /// </summary>
        public static string[] AEReadErrorFlags = new string[] { "(3  ::  6)", "(39  ::  0)", "(51  ::  19)", "is missing frame" };

        /// <summary>
        /// The quoted file of an After Effects read error line; Item2 is true when it is a bare file name (relative to the temp frames folder). Null if none.
        /// </summary>
        public static Tuple<string, bool> ExtractFilepathFromReadError(string line)
        {
            // Takes the first text wrapped in straight or curly double quotes; null input is
            // treated as empty and returns null.
            Match m = Regex.Match(line ?? "", "[\"“]([^\"”]+)[\"”]");
            if (!m.Success) return null;
            string path = m.Groups[1].Value.Trim();
            // A path with no slash or backslash is flagged as a bare name, for example
            // “frame_0001.png” gives ("frame_0001.png", true).
            return new Tuple<string, bool>(path, path.IndexOfAny(new[] { '/', '\\' }) == -1);
        }

        /// <summary>
        /// Reads the effects list saved for the version, else the first effects_*.aefx file found
        /// in the app folder; null when none exists.
        /// </summary>
        public static string[] GetAEEffectsList(string version)
        {
            // For example version "17.0" looks for "effects_17.0.aefx".
            string filename = "effects_" + version + ".aefx";
            string path = IO.GetFilepathInAppFolder(filename);

            if (!File.Exists(path))
            {
                // Find any file starting with the effects_ substring and ending with .aefx
                DirectoryInfo dir = new DirectoryInfo(IO.GetFilepathInAppFolder(""));
                if (dir.Exists)
                {
                    FileInfo[] files = dir.GetFiles("effects_*.aefx");
                    // Takes whichever matching file GetFiles lists first, which may belong to
                    // another version.
                    if (files.Length > 0)
                        path = files[0].FullName;
                }
            }

            if (!File.Exists(path)) return null;

            // Lines are returned as read; failures are left to TryReadFileLines.
            return IO.TryReadFileLines(path);
        }

        /// <summary>
        /// Logs folder sits beside the project: "x.aep" gives "x.aep Logs".
        /// </summary>
        public static string GetLogsFolderPath(string aepFilepath)
        {
            // HELPER METHOD
            return aepFilepath + " Logs";
        }

        /// <summary>
        /// Returns the .aep Logs folder.
        /// </summary>
        /// <param name="render"></param>
        /// <returns></returns>
        public static string GetLogsFolderPath(RenderJob render)
        {
            // HELPER METHOD
            if (render?.bossInfoLocal?.aepFilepath == null) return null;
            // Null-conditional checks above return null when the job, its info or its aep path is
            // missing.
            return GetLogsFolderPath(render.bossInfoLocal.aepFilepath);
        }

        #endregion FILES/METHODS

        #endregion AFTER EFFECTS

        /// <summary>
        /// Runs an ExtendScript file through headless AfterFX for the year of aeVersion and blocks
        /// until AE exits. Returns null when the exe is missing, otherwise a timing message, which
        /// is also returned after a caught error.
        /// </summary>
        public static string RunAeScript(FileInfo scriptFile, string aeVersion = "16.1", bool deleteAfterRunning = false, Func<string, string, string> log = null)
        {
            // Class name passed as the second argument of each log callback.
            string typeName = typeof(AdobeTools).Name;

            // Run the script in AE (AfterFX -m -noui -r script) and wait for it to finish.

            Process process = new Process();
            // Year as text, later parsed back; an unknown version gives "-1" or "0", which leads
            // to a missing exe and a null return.
            string aeYear = AdobeTools.FindAeYearByVersion(aeVersion).ToString();

            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Find AE (2020+ folders are named without "CC").
                string pathAe = FindAEInstallFolder(int.Parse(aeYear), false) + "AfterFX";

                // The ".exe" suffix is added only for the check and the launch.
                if (!File.Exists(pathAe + ".exe"))
                {
                    if (log != null)
                        log("Couldn't find AE Executable: " + pathAe, typeName);
                    return null;
                }

                process = new Process();
                process.StartInfo.FileName = pathAe + ".exe";
                // Same headless arguments as the effects updater; the script path is quoted.
                process.StartInfo.Arguments = "-m -noui -r \"" + scriptFile.FullName + "\"";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;

                process.Start();

                if (log != null)
                    log("Started process for " + scriptFile.FullName, typeName);

                // Wait until the process is finished
                while (!process.HasExited)
                {
                    // Polls every 10 ms; there is no timeout, so a hung AE blocks the caller.
                    System.Threading.Thread.Sleep(10);
                }

                if (deleteAfterRunning)
                    QuaviBex.IO.TryDeleteFile(scriptFile.FullName, 3, 100);
            }
            catch (Exception e)
            {
                if (log != null)
                    log("Error running script " + scriptFile.FullName + ": " + e.Message, typeName);
            }

            return $"Finished running script '{scriptFile.FullName}' in {stopwatch.ElapsedMilliseconds} millis";
        }

        /// <summary>
        /// Fills the SendToRB.jsx template with a reference to the background-render JSON file,
        /// writes it to TempJSX, runs it in AE, then deletes or archives the JSON file. Always
        /// returns null.
        /// </summary>
        public static string CreateBossFileFromBGRender(FileInfo bgFile, bool deleteBgFile = false, Func<string, string, string> log = null)
        {
            // Template is read from the application base folder, not the working directory.
            FileInfo scriptFile = new FileInfo(IO.FileInFolder(AppDomain.CurrentDomain.BaseDirectory, "ScriptBuilder\\SendToRB.jsx"));
            if (!scriptFile.Exists)
            {
                if (log != null)
                    log("Template not found: " + scriptFile.FullName, typeof(AdobeTools).Name);
                return null;
            }

            // Default used when the JSON has no AeVersion or cannot be read; 16.1 maps to year
            // 2019.
            string aeVersion = "16.1";
            try
            {
                string contents = File.ReadAllText(bgFile.FullName);
                // Parsed dynamically, so missing properties read as null and only AeVersion and
                // aepFile are used.
                dynamic dynObj = JsonConvert.DeserializeObject(contents);

                if (dynObj.AeVersion != null)
                {
                    aeVersion = dynObj.AeVersion;
                }

                if (dynObj.aepFile != null)
                {
                    if (log != null)
                        log($"Creating Boss file in background (AE Version: {aeVersion}). AE Project: {dynObj.aepFile}", typeof(AdobeTools).Name);
                }
            }
            catch (Exception e)
            {
                // A bad JSON file is logged and processing continues with the default version.
                if (log != null)
                    log("Error " + e.Message + " reading BGBoss file " + bgFile.FullName, typeof(AdobeTools).Name);
            }

            var scriptFilecontents = File.ReadAllText(scriptFile.FullName);
            scriptFilecontents = scriptFilecontents.Replace("/*FILE*/", "RenderBossLoader.bgBossFile = new File(\"" + bgFile.FullName.Replace("\\", "\\\\") + "\");");

            // Create tmp script.
            FileInfo tmpScript = new FileInfo(IO.GetFilepathInAppFolder(@"TempJSX\" + bgFile.Name.Replace(bgFile.Extension, ".jsx")));
            // Creates TempJSX if needed; the temp name swaps the JSON file's extension for .jsx,
            // for example job.json gives job.jsx.
            tmpScript.Directory.Create();

            // Overwrites any earlier temp script with the same name.
            File.WriteAllText(tmpScript.FullName, scriptFilecontents);

            // Run the script in AE
            RunAeScript(tmpScript, aeVersion, false, log);

            // TryDeleteBgFile
            if (deleteBgFile)
                bgFile.Delete();
            else
                bgFile.MoveTo(bgFile.FullName + ".archive");

            // The bg file is moved or deleted after RunAeScript returns, even if the run failed.
            return null;
        }

        /// <summary>
        /// Writes a cmd file that runs AfterFX headless with t_SendToRB.jsx, starts it and polls
        /// until it exits; always returns the message naming the aep, unless the exe is missing.
        /// </summary>
        public static string SendAepToRenderBoss_ALT(FileInfo aep, string aeVersion, object settings)
        {
            // Run the send script in AE for the year of the aeVersion parameter.
            Process process = new Process();
            // Year text from the version, inserted into a folder name that always uses the "CC"
            // form.
            string aeYear = AdobeTools.FindAeYearByVersion(aeVersion).ToString();
            // Relative script path, resolved against the working directory when FullName is read.
            FileInfo scriptFile = new FileInfo("JSX\\t_SendToRB.jsx");

            try
            {
                var stopwatch = Stopwatch.StartNew();

                // Create the atual process.
                string pathAe = IO.GetProgramFilesFolder() + @"Adobe\Adobe After Effects CC YYYY\Support Files\AfterFX".Replace("YYYY", aeYear);
                if (!File.Exists(pathAe + ".exe"))
                {
                    Logger.Add("Couldn't find AE Executable " + pathAe + " to process aep file " + aep.FullName);
                    return null;
                }

                // The cmd file is reused and overwritten on each call.
                string batFile = IO.GetFilepathInAppFolder("sendToRB.cmd");
                // Exe and script paths are both quoted so spaces survive in the command line.
                string textToCmd = "\"" + pathAe + "\" -m -noui -r \"" + scriptFile.FullName + "\"";
                File.WriteAllText(batFile, textToCmd);

                process = new Process();
                // Starting a .cmd file with UseShellExecute false relies on Windows running it
                // through the command processor.
                process.StartInfo.FileName = batFile;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;

                process.Start();
                Console.WriteLine("Started process for " + batFile);

                // Wait until all processes are finished

                bool someoneIsWaitingToFinish = true;
                // Tracks a finished process so its finish is printed once.
                List<Process> finished = new List<Process>();
                while (someoneIsWaitingToFinish)
                {
                    someoneIsWaitingToFinish = false;

                    if (process != null)
                    {
                        if (!process.HasExited)
                        {
                            someoneIsWaitingToFinish = true;
                            // While AE is still running this continue skips the 10 ms sleep.
                            continue;
                        }
                        else
                        {
                            if (!finished.Contains(process))
                            {
                                finished.Add(process);
                                // Output goes to the console, not the Logger used elsewhere in
                                // this class.
                                Console.WriteLine($"{process.StartInfo.FileName} finished in {stopwatch.ElapsedMilliseconds} millis");
                            }
                        }
                    }
                    System.Threading.Thread.Sleep(10);
                }
            }
            catch (Exception e)
            {
                // Errors are printed and the method still returns the success-style message.
                Console.WriteLine("Error " + e.Message);
            }

            return "Boss File generated from '" + aep.FullName + "'";
        }

        /// <summary>
        /// Gets the details (install filepaths and versions) of all AE version that can be found in the user machine.
        /// </summary>
        /// <returns></returns>
        public static Tuple<string, int>[] GetAllAEInstallPathFromOS()
        {
            // Returns (install path, year) for every year whose "major.0" registry key exists;
            // null when the scan throws.
            try
            {
                // With the strict less-than below, years run from 2014 to one past the current
                // year.
                int thisYear = DateTime.Now.Year + 2;
                List<Tuple<string, int>> results = new List<Tuple<string, int>>();

                // Loop through all possible years.
                for (int year = 2014; year < thisYear; year++)
                {
                    // Registry major for years before 2022, for example 2020 gives 17 and 2021
                    // gives 18.
                    int version1 = year - 2003;
                    // From 2022 the major is the two-digit year, for example 2023 gives 23.
                    if (year >= 2022) version1 = year - 2000;

                    // Only the ".0" key is probed, so an install registered only under another
                    // minor is not found.
                    string installPath = AdobeTools.GetAEInstallPathFromOS(version1 + ".0");
                    if (installPath != null)
                        results.Add(new Tuple<string, int>(installPath, year));
                }
                return results.ToArray();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Trying to get installed paths of AE");
            }

            return null;
        }

        #region ONLY IN USE

        /// <summary>
        /// Decides whether AME encoded the job's "&lt;name&gt;_AME" source, using the AME log for
        /// the job's AE version written at or after the job's finish time.
        /// </summary>
        public static bool WasRenderFileRenderedInAME(RenderJob rf)
        {
            // Local switch for extra logging; set to true only while debugging.
            bool debug = false;

            // Log file path, get by the version
            string logFile = GetAMELogFile(rf.bossInfoLocal.aeVersion);

            if (debug)
                Logger.Add(string.Format("Checking {0} for traces of {1}. But first, log file exists:{2}", logFile, rf.getName(), File.Exists(logFile)));

            if (File.Exists(logFile))
            {
                // Only trust the log if it was written after the render was finished.
                if (File.GetLastWriteTime(logFile).CompareTo(rf.getTimeFinished()) >= 0)
                {
                    // Reads the whole log into memory at once.
                    string[] lines = File.ReadAllLines(logFile);

                    // Iterate from the bottom: a "Source File:" line counts only if a "Successfully Encoded" line was found after it,
                    // before the next file's "Source File:" line.
                    bool wasAmeSuccessfullyRenderedPreviously = false;
                    // Walking upward means a "Successfully Encoded" line is seen before the
                    // "Source File:" line of its own entry. Example: lines [Source: A_AME,
                    // Encoded, Source: B] read from the bottom give B (flag false, no match), then
                    // Encoded (flag true), then A_AME (match, true).
                    for (int i = (lines.Length - 1); i >= 0; i--)
                    {
                        string line = lines[i];

                        // Sets the flag for the nearest "Source File:" line above this point.
                        if (line.Contains(": File Successfully Encoded"))
                            wasAmeSuccessfullyRenderedPreviously = true;

                        if (line.Contains("Source File:") && wasAmeSuccessfullyRenderedPreviously)
                        {
                            if (debug)
                                Logger.Add(string.Format("  {0} - Success: {1}", line, wasAmeSuccessfullyRenderedPreviously));

                            // Matches by substring, so a job whose name plus "_AME" appears inside
                            // a longer name also matches.
                            if (line.Contains(rf.getName() + "_AME"))
                                return true;
                        }
                        // Each "Source File:" line closes an entry, so a success is never credited
                        // to an earlier file.
                        if (line.Contains("Source File:"))
                            wasAmeSuccessfullyRenderedPreviously = false;
                    }
                }
            }

            // Also returned when the log is missing or older than the job's finish time.
            return false;
        }

        #endregion ONLY IN USE
    }
}
