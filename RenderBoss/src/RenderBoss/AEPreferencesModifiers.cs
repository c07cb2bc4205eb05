/*
 * Reads and sets single settings in AE's text preference files, which GetAEDataFile finds for each
 * version. ChangePreference scans the file for a tag and does one of three things: records its
 * current value, rewrites that line, or inserts a new line under the main section header. Every
 * line it writes is a tab, the quoted tag, " = " and the quoted number. GetPreference and the
 * allow-scripts helpers wrap it. previousStates is shared static state: AllowScripts stores the
 * value it finds before forcing it on, and RestoreAllowScriptsOption writes that value back, so
 * restoring relies on a prior AllowScripts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuaviBex;

namespace RenderBoss
{
    internal class AEPreferencesModifiers
    {

        static Logger Log = new Logger("AE Prefs");

        public enum PreferenceFiles { Main, General }
        /// <summary>
        /// Off and On are written as 0 and 1. Saved is replaced by the stored value before any
        /// write, and NoChange returns as soon as the tag line is found.
        /// </summary>
        public enum PreferenceState { Off, On, Saved, NoChange };


        public const string TAG_RENDER_END_SOUND = "Play sound when render finishes";
        public const string TAG_ALLOW_SCRIPTS_READWRITE = "Pref_SCRIPTING_FILE_NETWORK_SECURITY";
        public const string TAG_MAIN_PREF_SECTION = "[\"Main Pref Section v2\"]";

        /// <summary>
        /// Last known value per tag, seeded with defaults that reads fall back to when no tag line
        /// is found. Using Saved with a tag that was never stored or seeded throws from the
        /// indexer.
        /// </summary>
        static Dictionary<string, int> previousStates = new Dictionary<string, int>
        {
                {TAG_RENDER_END_SOUND, 1},
                {TAG_ALLOW_SCRIPTS_READWRITE, 0}
        };

        /// <summary>
        /// Runs ChangePreference read-only, with saving on and creation off, then returns
        /// previousStates. The file is therefore never altered, and a missing file or tag yields
        /// the seed or the last saved value.
        /// </summary>
        public static int GetPreference(string aeVersion, PreferenceFiles PrefFile, string tag, PreferenceState newState = PreferenceState.Saved, bool savePreviousState = false)
        {
            ChangePreference(aeVersion, PrefFile, tag, PreferenceState.NoChange, true, false);
            return previousStates[tag];
        }

        public static Result ChangePreference(string aeVersion, PreferenceFiles PrefFile, string tag, PreferenceState newState = PreferenceState.Saved, bool savePreviousState = false, bool createIfNonExisting = true)
        {
            if (newState == PreferenceState.Saved)
            {
                newState = (PreferenceState)previousStates[tag];
                Log.add(String.Format("Restoring '{0}' to previous state: {1}", tag, newState));
            }
            else
                Log.add("Setting '" + tag + "' to: " + newState.ToString() + ". Save: " + savePreviousState);


            string prefs = GetPreferencesFile(aeVersion, PrefFile);
            Log.add(" AE Pref File: " + prefs,Logger.print_aeNotification,false);

            if (File.Exists(prefs))
            {
                string[] lines = File.ReadAllLines(prefs);
                // 0 doubles as "no header found", so a header on the very first line does not
                // allow insertion.
                int MainPrefSection_Index = 0;
                string spaces = "\t";
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];

                    if (line.Contains(TAG_MAIN_PREF_SECTION))
                    {
                        MainPrefSection_Index = i;
                    }
                    else if (line.Contains(tag))
                    {
                        if (savePreviousState)
                        {
                            try
                            {
                                // A quoted 1 anywhere on the line counts as on; anything else
                                // counts as off.
                                if (line.Contains("\"1\""))
                                    previousStates[tag] = 1;
                                else
                                    previousStates[tag] = 0;
                            }catch(Exception e)
                            {
                                Logger.LogError(e, "Trying to save Previous State of '" + tag + "'. Line: " + line);
                            }
                        }
                        if (newState == PreferenceState.NoChange)
                        {
                            return new Result(true);
                        }
                        string pre = "";
                        try
                        {
                            pre = line.Substring(0, line.IndexOf(tag) - 1);
                        }
                        catch (Exception e) { };
                        // The old line is rebuilt rather than edited: tag X set On becomes a tab
                        // followed by "X" = "1".
                        line = String.Format(
                            "{0}\"{1}\" = \"{2}\"", spaces, tag, (int)newState);
                        lines[i] = line;
                        try
                        {
                            // Both branches give CRLF separators: WriteAllLines uses the Windows
                            // newline, while the explicit join leaves no newline after the last
                            // line.
                            if (Tools.IsOSWindows())
                                File.WriteAllLines(prefs, lines);
                            else
                            {
                                string w = String.Join("\r\n", lines);
                                File.WriteAllText(prefs, w);
                            }
                            Log.add("Wrote File Correctly - " + prefs);
                            return new Result(true);
                        }
                        catch (Exception e)
                        {
                            Log.add(e, "Writing File " + prefs);
                            return new Result(false, "Could not write file", new string[] { e.Message, e.StackTrace });
                        }
                    }
                }
                // Reached only when no line held the tag. The new line goes right after the
                // header, and the header must have at least one line after it.
                if (createIfNonExisting
                  && MainPrefSection_Index > 0
                  && lines.Length > MainPrefSection_Index + 1)
                {
                    //Add it below Main Section
                    try
                    {
                        List<string> lines_list = new List<string>();
                        lines_list.AddRange(lines);
                        string new_pref = String.Format(
                            "{0}\"{1}\" = \"{2}\"", spaces, tag, (int)newState);

                        lines_list.Insert(MainPrefSection_Index + 1, new_pref);
                        
                        if (Tools.IsOSWindows())
                            File.WriteAllLines(prefs, lines_list);
                        else
                        {
                            string w = String.Join("\r\n", lines_list);
                            File.WriteAllText(prefs, w);
                        }
                        Log.add("Wrote File Correctly (Created Preference, because tag didn't exist) - " + prefs);
                        return new Result(true, "Created Tag");
                    }
                    catch (Exception e)
                    {
                        // Creation failures are logged and rethrown, whereas a failed rewrite
                        // returns a failed Result.
                        Logger.LogError(e, "Trying to create ");
                        throw;
                    }
                }
                else
                {
                    Log.add("AE Preference file does not contain tag '" + tag + "'");
                    return new Result(false, "File does not contain tag");
                }
            }
            else
            {
                Log.add("AE Pref File does not exist: " + prefs);
                return new Result(false, "File does not exist");

            }


        }


        /// <summary>
        /// True only when the value read is 1. With no file or tag it falls back to previousStates,
        /// which is seeded with 0 for this tag.
        /// </summary>
        public static bool GetAllowScriptsStatus(string aeVersion)
        {
            
            int out_val = GetPreference(aeVersion, PreferenceFiles.Main, TAG_ALLOW_SCRIPTS_READWRITE, PreferenceState.Saved);
            return (out_val == 1);
        }

        /// <summary>
        /// If the tag is absent it is added, and the stored previous value keeps its seed or last
        /// saved value.
        /// </summary>
        public static Result AllowScripts(string aeVersion)
        {
            return ChangePreference(aeVersion, PreferenceFiles.Main, TAG_ALLOW_SCRIPTS_READWRITE,PreferenceState.On,true,true);
        }
        public static Result RestoreAllowScriptsOption(string aeVersion)
        {
            return ChangePreference(aeVersion, PreferenceFiles.Main, TAG_ALLOW_SCRIPTS_READWRITE,PreferenceState.Saved);
        }
        /// <summary>
        /// Cuts the version at an "x" found past its first character, so "17.0x2" becomes "17.0".
        /// If the file is absent and the version has three or more dot parts, the last part is
        /// dropped and the lookup repeats, e.g. "17.0.1" then "17.0". Otherwise the missing path is
        /// returned anyway.
        /// </summary>
        public static string GetAEDataFile(string aeVersion, string file)
        {
            int dotIndex = aeVersion.IndexOf("x");
            if(dotIndex > 0)
            {
                aeVersion = aeVersion.Substring(0, dotIndex);
            }

            string path = IO.NormalizeDir(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), '|')
                + "Adobe\\After Effects\\" + aeVersion + "\\Adobe After Effects "
                + aeVersion + " " + file;
            if (!Tools.IsOSWindows())
                path = IO.GetFilepathInUserAppDataFolder("/Library/Preferences/Adobe/After Effects/" + aeVersion + "/Adobe After Effects "
                + aeVersion + " " + file);

            if (File.Exists(path))
                return path;
            else
            {
                string[] aev = aeVersion.Split('.');
                if (aev.Length > 2)
                {
                    string new_ver = String.Join(".", aev, 0, aev.Length - 1);

                    return GetAEDataFile(new_ver, file);

                }
                else
                    return path;
            }
        }

        public static string GetPreferencesFile(string aeVersion)
        {
            return GetPreferencesFile(aeVersion, PreferenceFiles.General);
        }

        public static string GetPreferencesFile(string aeVersion, PreferenceFiles pref)
        {
            if (pref == PreferenceFiles.Main)
                return GetAEDataFile(aeVersion, "Prefs.txt");
            else
                return GetAEDataFile(aeVersion, "Prefs-indep-general.txt");
        }

    }
}
