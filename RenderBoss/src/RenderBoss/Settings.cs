/*
 * Keeps the application's persistent options and reads and writes them to disk in two formats. The
 * current format is the JSON of this object's public members, run through Base64, encryption and
 * JWT encoding by `Encode` and written to info.jat. The legacy format is config.dat, holding
 * ';'-separated "KEY>value" lines that `load_legacy` parses and `getSettingsList` produces. `load`
 * tries info.jat first and returns a new deserialized instance; only on failure does it fill this
 * instance from config.dat, so callers must keep the returned object. It also keeps the "run on
 * startup" state, using the current user's Run registry key in place of a Startup-folder shortcut.
 */
using System;
using Microsoft.Win32;
using IWshRuntimeLibrary;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using File = System.IO.File;

namespace RenderBoss {
    internal partial class Settings : SelfLogging {

        // Settings Loading
        internal bool allLoaded = false;

        //Saving
        internal bool encryptOnSave = true;

        // Settings Variables 

        internal bool wasActiveBeforeModifyingWorkFolder  = false;

        /// <summary>
        /// Internal fields like this one are not written by `JsonConvert.SerializeObject`, which
        /// picks up public members only, so they reset to their initializers on every JSON load.
        /// </summary>
        internal bool saveLoadJson = false;

        /// <summary>
        /// Public properties and fields from here down are what `getSettingsString` serializes and
        /// what `PrintAll` lists.
        /// </summary>
        public BossAIProfile bossAIProfile { get; set; } = new BossAIProfile(100);

        /// <summary>
        /// The work folder itself is persisted through the public string property `workfolder`, not
        /// through the internal `workfolderInfo` field.
        /// </summary>
        public bool workFolderIsSyncedFolder { get; set; } = false;
        public double averageAeBootTime    = 30.0;
        public string forceCompAudio = null;
        public int lastGeneralNotification = 1;
        public int lastLicNotification     = 1;
        public int startingThreads         = 1;
        public int threadManagementPolicy  = 3;
        /// <summary>
        /// Both times start at construction time; `load_legacy` replaces them from RENDERTIME and
        /// ACTIONTIME, which `getSettingsList` writes with `ZuluTime`.
        /// </summary>
        public DateTime lastRenderTime    = DateTime.Now;
        public DateTime lastActionTime    = DateTime.Now;
        public DateTime lastUpdatedAEEffects = DateTime.MinValue;
        public DateTime lastUpdatedTelemetry = DateTime.MinValue;

        /// <summary>
        /// `load_legacy` adds entries without duplicates, and `getSettingsList` writes one
        /// "RecentWorkFolder&gt;" line per entry.
        /// </summary>
        public List<string> recentWorkFolders = new List<string>();

        public int videoRenderPolicy       = 0;
        public int preferredMachineWriteMethod = 0;

        public int pushbulletOption   = 0;
        public bool autoUpdate             = true;        
        public bool acceptUpdates          = true;
        public bool devOptionsVisible      = false;

        public bool playSounds             = true;
        public bool archiveAllRenderInfo   = true;
        public bool swapThreadOnMissingFrames = true;

        public bool useIOCommOnly          = false;
        public bool shareTelemetry         = true;
        public bool shareCrashReports      = true;
        public bool anonymousCrashReports  = false;
        public bool includeThisPc          = true;
        public bool showBottomPanel        = true;
        public bool scrollToBottom         = true;
        public bool generateReports        = true;
        public bool acceptRemoteActions    = true;
        public bool acceptRemoteNotifications = true;
        public bool acceptSystemCommands   = true;
        public bool acceptSettings         = true;
        public bool checkForMissingFrames  = true;
        public bool renderAsRenderOnlyNode = false;
        public bool renderOnlyNodeFlagExistedOnStart = false;
        public bool removeSuccessfulJobs   = false;
        /// <summary>
        /// Evaluated per instance, so each new Settings starts at the default work folder until
        /// `workfolder` is assigned.
        /// </summary>
        internal DirectoryInfo workfolderInfo = DefaultWorkFolder;

        public string aeInstallationPath     = "";
        public string customReportsFolder    = "";
        public string releaseTrack           = "stable";
        public string executeAfterRender     = string.Empty;
        public string executeAfterRenderArgs = string.Empty;
        public string pushbulletToken        = string.Empty;
        public string version                = string.Empty;
        /// <summary>
        /// Keyed by machine name with the default case-sensitive comparer, so names that differ
        /// only in case get separate entries.
        /// </summary>
        public Dictionary<string, double> pings { get; set; } = new Dictionary<string, double>();
        /// <summary>
        /// Holds only machines forced to local; `saveForceConnectionSetting` removes any entry set
        /// to false.
        /// </summary>
        public Dictionary<string, bool> forceMachinesToLocal { get; set; } = new Dictionary<string, bool>();

        // Outside of Settings Class Fields
        public License license_legacy;
        /// <summary>
        /// Set from CLEANUPCHECK in legacy files and reset to 0 by `setDefaults`.
        /// </summary>
        public int cleanupPolicy;

        /// <summary>
        /// Private and not serialized, so `load` has to copy it onto the deserialized instance.
        /// </summary>
        private Logger log;
        private RenderBoss boss;

        /// <summary>
        /// These fields start at false unless `setDefaults` or a loader sets them.
        /// </summary>
        public bool watchWorkFolder;
        public bool runOnStartup;
        public bool minimizeToTray;
        public bool closeToTray;
        public bool startOnTray;
        public bool forceAeVersionPath;
        public bool ftpActive;
        public bool useCustomReportsFolder;
        public bool isFirstRun;
        public bool allowToCloneLicense;
        public string ftpServer;
        public string ftpPath;
        public string ftpUser;
        public string ftpPassword;
        public string ftpPort;
        public string supportCode;

        // Constructor
        public Settings(RenderBoss dad) {
            // `dad` may be null; `log` then stays null, and every use of `boss`, including
            // `thisMachine`, would throw.
            boss = dad;
            log = dad?.log;
            // Runs after the field initializers, so its values win; for example `releaseTrack`
            // becomes "Stable" rather than "stable".
            setDefaults();
        }

        /// <summary>
        /// Compares the running version with the one stored in the settings; set by `load` and by
        /// the legacy parser.
        /// </summary>
        public bool versionChanged { get; set; }

        /// <summary>
        /// Always points to the Render Boss folder in the Documents folder
        /// </summary>
        public static DirectoryInfo DefaultWorkFolder => QuaviBex.IO.GetSubDirInUserFolder("Work Folder");

        /// <summary>
        /// The getter returns null only if `workfolderInfo` is null; the setter maps null back to
        /// `DefaultWorkFolder`.
        /// </summary>
        public string workfolder {
            get {
                return workfolderInfo?.FullName;
            }
            // An empty string is not mapped to the default and goes straight to `DirectoryInfo`,
            // which rejects it with an exception.
            set {
                if (value == null) {
                    workfolderInfo = DefaultWorkFolder;
                    return;
                }
                
                workfolderInfo = new DirectoryInfo(value);                
            }
        }

        /// <summary>
        /// Upserts the flag and then removes it if it is false, so only true entries are kept; for
        /// example ("Node2", false) leaves no "Node2" key at all.
        /// </summary>
        internal void saveForceConnectionSetting(string machineName, bool forceLocal) {
            // Blank or null names are ignored without logging.
            if (string.IsNullOrWhiteSpace(machineName)) 
                return;
            try {
                if (forceMachinesToLocal.ContainsKey(machineName))
                    forceMachinesToLocal[machineName] = forceLocal;
                else
                    forceMachinesToLocal.Add(machineName, forceLocal);

                // One last try...
                try {
                    // Reads back the value just stored, so this runs exactly when `forceLocal` was
                    // false.
                    if (!forceMachinesToLocal[machineName])
                        forceMachinesToLocal.Remove(machineName);
                } catch (Exception e2) {
                    LogError(e2, "Trying to remove forceLocal (false) from machine '" + machineName + "'");
                }
            } catch (Exception e) {
                LogError(e, $"Trying set forceLocal to '{forceLocal}' for machine '{machineName}'");
            }
        }

        /// <summary>
        /// Upserts the last ping for a machine; a later call for the same name overwrites it, and
        /// blank names are skipped.
        /// </summary>
        internal void savePing(string machineName, double ping) {
            if (string.IsNullOrWhiteSpace(machineName)) 
                return;
            try {
                if (pings.ContainsKey(machineName))
                    pings[machineName] = ping;
                else
                    pings.Add(machineName, ping);                
            } catch (Exception e) {
                LogError(e, $"Trying to save ping '{ping}' for machine '{machineName}'");
            }
        }
       


        /// <summary>
        /// Unlike the public constructor, this one skips `setDefaults` and sets no `boss`, so flags
        /// such as `closeToTray` keep their field values (false here).
        /// </summary>
        internal Settings(Logger log) {
            this.log = log;
        }


        /// <summary>
        /// Looks up one value in a ';'-separated "NAME&gt;value" file, matching the name
        /// case-insensitively. For example, the line "FOLDER&gt;C:\Work" with setting "folder"
        /// returns "C:\Work". Text after a second '&gt;' is dropped, and the result is null when
        /// the file, the decoded text or the name is missing.
        /// </summary>
        internal static string GetSettingFromFile(string file, string setting) {
            //get option that returns value

            if (!File.Exists(file))
                return null;

            // `AutoDecodeText` returns an empty string when decoding throws; that yields one empty
            // line, which matches nothing, so the method returns null.
            var lines = GetAutoDecodedLines(File.ReadAllText(file));

            if (lines == null) return null;

            foreach (string sraw in lines) {
                string[] splits = new string[0];
                try {
                    splits = sraw.Split('>');

                    if (splits.Length > 1)
                        if (splits[0].Equals(setting, StringComparison.OrdinalIgnoreCase))
                            return splits[1];
                }
                catch (Exception) { return null; }
            }
            return null;
        }

        /// <summary>
        /// The ';' separator mirrors `Encode(List&lt;string&gt;)`, so a value that contains ';'
        /// would be cut into two lines on reading.
        /// </summary>
        internal static string[] GetAutoDecodedLines(string raw) {
            string text = AutoDecodeText(raw);
            if (text == null) return null;
            return text.Split(';');
        }

        /// <summary>
        /// Try to detect if ant encryption was applied and if it so, try to decode.
        /// </summary>
        /// <param name="raw"></param>
        /// <returns></returns>
        internal static string AutoDecodeText(string raw) {

            string thisClass = typeof(Settings).Name;
            try {
                string decoded = QuaviBex.Encryption.JwtDecode(raw);

                //Kind of a oof that I had to create 3 different ways to comeback....
                //do to the fact that several different ways was used to encode along the way....
                //Lets at least are we dont see this in the near future.
                if (decoded.StartsWith(":::")) {
                    try {
                        decoded = QuaviBex.Encryption.DecodeBase64(raw, false);
                        Logger.Add("Encoding: Legacy", thisClass, false);
                    } catch (FormatException) {
                        decoded = raw;
                        Logger.Add("Encoding: None", thisClass, false);
                    }
                } else {
                    try {
                        bool decoded1011Old = false;

                        var unencrypted = QuaviBex.Encryption.Decrypt(decoded);
                        // A '>' in the decrypted text marks legacy "KEY>value" lines that were
                        // encrypted without the Base64 layer.
                        if (unencrypted != null) if (unencrypted.Contains(">")) {
                            decoded = unencrypted;
                            Logger.Add("Encoding: Version 1.0.3.81 and below", thisClass, false);
                            decoded1011Old = true;
                        }
                        if (!decoded1011Old) {
                            Logger.Add("Encoding: Current", thisClass, false);

                            string v = QuaviBex.Encryption.DecodeBase64(unencrypted, false);
                            string nv = QuaviBex.Encryption.DecodeBase64(decoded, false);

                            // This is the inverse of `Encode`, which applies Base64, then
                            // encryption, then JWT.
                            if (nv == null)
                                decoded = v;
                            else decoded = nv;
                        }
                    } catch (Exception) {
                        // If decryption or Base64 throws, `decoded` keeps the JWT-decoded text and
                        // is returned as is.
                        Logger.Add($"Encoding: Version 1.0.3.66 and below", thisClass, false);
                    }
                }

                return decoded;
            }
            catch (Exception e) {
                Logger.LogError(e, "Settings Auto-Decoding - Trace: \n" + e.StackTrace);
                // Returning an empty string rather than null lets `GetAutoDecodedLines` and `load`
                // continue; `JsonConvert` then yields null for the empty text and `load` falls
                // back to the legacy file.
                return string.Empty;
            }
        }

        /// <summary>
        /// Joins the lines with ';' so that `GetAutoDecodedLines` can split them back after
        /// decoding.
        /// </summary>
        internal static string Encode(List<string> lines) {
            return Encode(string.Join(";", lines));
        }

        /// <summary>
        /// The three layers are applied in the reverse of the order in which `AutoDecodeText`
        /// undoes them.
        /// </summary>
        internal static string Encode(string content) {
            string settingsEncoded = QuaviBex.Encryption.EncodeBase64(content);
            settingsEncoded = QuaviBex.Encryption.Encrypt(settingsEncoded);
            settingsEncoded = QuaviBex.Encryption.JwtEncode(settingsEncoded);
            return settingsEncoded;
        }

        /// <summary>
        /// Keeps only a short tail of a secret for logs. An 8-character key "ABCDEFGH" becomes
        /// fourteen asterisks plus "DEFGH", and a 4-character key "abcd" becomes seven asterisks
        /// plus "cd". Null passes through as null.
        /// </summary>
        private static string HideKey(string key) {
            if (key == null) return null;
            if (key.Length > 5) key = "**************" + key.Substring(key.Length - 5);
            else key = "*******" + key.Substring(key.Length / 2);
            return key;
        }

        internal Logger getLogger() {
            return log;
        }

        private void Log(string txt) {
            // Does nothing when no logger was supplied.
            log?.add(txt, GetType().Name);
        }

        /// <summary>
        /// Re-entry guard for `save`; a call that arrives while this is true returns at once and
        /// writes nothing.
        /// </summary>
        public bool busySaving { get; private set; } = false;


        /// <summary>
        /// 3600 seconds is one hour between automatic cleanup attempts.
        /// </summary>
        public int secsBetweenAutoCleanups => 3600; // seconds between auto cleanup attempts, just to be safe

        /// <summary>
        /// 1440 minutes is 24 hours.
        /// </summary>
        public int minBeforeCleaningRenders => 1440; // minutes needed to call it a "long render"

        /// <summary>
        /// Dereferences `boss`, so this throws when the instance was built without one.
        /// </summary>
        private RenderMachine thisMachine => boss.thisMachine;

        /// <summary>
        /// Stamps the running version, serializes the public members to JSON, makes sure the
        /// settings folder exists, optionally encodes the text and overwrites info.jat.
        /// </summary>
        internal void save() {

            if (busySaving)
                return;

            busySaving = true;

            try {
                Log("Saving (1.1 format)");

                // Must come before serialization so that the next `load` can compare the stored
                // version with the running one.
                version = RenderBoss.Info.Version;

                var raw = getSettingsString(); 

                Directory.CreateDirectory(GetSettingsFolder());

                // With `encryptOnSave` off the plain JSON is written; `AutoDecodeText` still has
                // to accept that text on load.
                if (encryptOnSave)
                    raw = Encode(raw);

                File.WriteAllText(GetSettingsFile(), raw);
            } catch (Exception e) {
                log?.add(e, "settings.save()");
            }
            // Placed after the catch, so a failed write still clears the guard and later saves can
            // run.
            busySaving = false;
        }

        /// <summary>
        /// Returns null on first run (neither file exists), otherwise the object to use from then
        /// on. On JSON success that is a new instance, and `onSuccessfulLoad` sees it first; after
        /// any JSON failure this instance is filled from the legacy file and returned. Its return
        /// value is ignored.
        /// </summary>
        internal Settings load(Func<Settings, string> onSuccessfulLoad = null) {
            string settingsFile = GetSettingsFile();
            string legacyFile = GetSettingsFile_Legacy();

            if (!File.Exists(legacyFile) && !File.Exists(settingsFile)) {
                isFirstRun = true;
                return null;
            }

            if (File.Exists(settingsFile)) {
                try {
                    Log("Loading settings from " + settingsFile);
                    string raw = File.ReadAllText(settingsFile);
                    raw = AutoDecodeText(raw);

                    // Only public members are restored; the private and internal state is rebuilt
                    // on the next lines.
                    Settings loaded = JsonConvert.DeserializeObject<Settings>(raw);

                    if (loaded != null) {
                        loaded.versionChanged = !RenderBoss.Info.Version.Equals(loaded.version);
                        // The logger and `boss` are not part of the JSON, so the loaded instance
                        // inherits them from this one.
                        loaded.log = log;
                        loaded.boss = boss;
                        loaded.license_legacy = null;
                        // Reconciles `runOnStartup` with the real registry and shortcut state
                        // rather than the saved value.
                        loaded.refreshStartupRegistry();
                        loaded.allLoaded = true;
                        // `PrintAll` masks FTP details and keys before the dump reaches the log.
                        Logger.Add("Loaded Settings:\n\n" + string.Join("\n", loaded.PrintAll()));
                        onSuccessfulLoad?.Invoke(loaded);
                        return loaded;
                    }
                } catch (Exception e) {
                    Logger.Add(e, "Loading (1.1)", true, true);
                }
            }

            // Also reached when the JSON file exists but deserializes to null.
            Log("Couldn't load settings using 1.1 format. Trying legacy...");
            refreshStartupRegistry();
            Log($"Loading (legacy) settings from {legacyFile}. Exists: {File.Exists(legacyFile)}");
            // A missing legacy file is only logged there, so `allLoaded` is still set and `this`
            // is returned with its defaults.
            load_legacy(legacyFile);
            allLoaded = true;
            // Overwrites whatever `versionChanged` the legacy parser set from its "RENDER BOSS
            // VERSION" line.
            versionChanged = !RenderBoss.Info.Version.Equals(version);
            return this;
        }


        /// <summary>
        /// Reads whether the app runs on startup (Run key or Startup shortcut) and, if it does,
        /// rewrites the Run key with the current executable path.
        /// </summary>
        internal void refreshStartupRegistry() {
            try {
                bool onStartup = isAppOnStartup_Registry() || File.Exists(GetStartupFileName());
                if (onStartup) SetAppOnRegistry(true); // also removes the Startup shortcut
                // Assigned last because `SetAppOnRegistry(true)` ends in
                // `SetAppOnStartupFile(false)`, which sets `runOnStartup` to false.
                runOnStartup = onStartup;

            } catch (Exception e) {
                log?.add(e, "Refreshing startup registry");
            }
        }

        /// <summary>
        /// All settings as saved, one "name: value" line each; FTP details and keys are hidden.
        /// </summary>
        internal List<string> PrintAll() {
            List<string> lines = new List<string>();
            // `JObject.FromObject` uses the same public members as the JSON save, so the lines
            // mirror what is stored.
            foreach (var p in Newtonsoft.Json.Linq.JObject.FromObject(this).Properties()) {
                // `Formatting.None` keeps JSON quoting. A token "abcdefgh" therefore arrives at
                // `HideKey` as "\"abcdefgh\"", and the shown tail is efgh followed by the closing
                // quote.
                string value = p.Value.ToString(Formatting.None);
                // This hides `ftpServer`, `ftpPath`, `ftpUser`, `ftpPassword` and `ftpPort`, but
                // not the `ftpActive` flag.
                if (p.Name.StartsWith("ftp") && p.Name != "ftpActive") value = " (hidden)";
                else if (p.Name == "pushbulletToken") value = HideKey(value);
                else if (p.Name == "license_legacy") value = HideKey(license_legacy?.key);
                lines.Add(p.Name + ": " + value);
            }
            return lines;
        }

        /// <summary>
        /// The shortcut is the application name plus ".lnk" inside the current user's Startup
        /// folder.
        /// </summary>
        private static string GetStartupFileName() {

            return System.Environment.GetFolderPath(
            Environment.SpecialFolder.Startup) + @"\" + RenderBoss.Info.Name + ".lnk";
        }

        private void RemoveAppFromStartupFile() {
            // Passes 3 and 100 to `TryDeleteFile` as its further arguments.
            QuaviBex.IO.TryDeleteFile(GetStartupFileName(), 3, 100);
        }

        /// <summary>
        /// Also updates the `runOnStartup` field, so the callers of this method change that flag as
        /// a side effect.
        /// </summary>
        private void SetAppOnStartupFile(
            bool runOnStartup) {

            this.runOnStartup = runOnStartup;

            if (!runOnStartup) {
                RemoveAppFromStartupFile();

            } else {
                // The COM class for this CLSID is created at runtime and cast to the Windows
                // Script Host shell wrapper so that it can write a .lnk file.
                Type t = Marshal.GetTypeFromCLSID(new Guid("F935DC22-1CF0-11D0-ADB9-00C04FD58A0B"));
                IWshShell_Class shell = (IWshShell_Class)Activator.CreateInstance(t);

                IWshShortcut shortcut = shell.CreateShortcut(
                    GetStartupFileName()) as IWshShortcut;
                // The shortcut starts the current executable from its own folder.
                shortcut.WorkingDirectory = System.Windows.Forms.Application.StartupPath;
                shortcut.TargetPath = System.Windows.Forms.Application.ExecutablePath;
                shortcut.Save();
            }
        }

        /// <summary>
        /// `CreateSubKey` opens the Run key for writing and creates it if it is absent; the caller
        /// owns the returned handle.
        /// </summary>
        internal static RegistryKey GetStartupKey() {
            return (Registry.CurrentUser.CreateSubKey(
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"));
        }

        /// <summary>
        /// Only checks whether a value named after the application exists, whatever path it holds.
        /// </summary>
        internal bool isAppOnStartup_Registry() {
            return GetStartupKey().GetValue(RenderBoss.Info.Name) != null;
        }


        /// <summary>
        /// Applies the current `runOnStartup` value to the registry.
        /// </summary>
        internal void SetAppOnRegistry() {
            SetAppOnRegistry(runOnStartup);

        }
        /// <summary>
        /// Writes or deletes the Run value for this application, then always removes the Startup
        /// shortcut so that only one startup mechanism remains.
        /// </summary>
        internal void SetAppOnRegistry(bool newSetting) {
            // The path comes from the entry assembly's CodeBase URI, turned back into a local file
            // path.
            string installPath = QuaviBex.IO.UriToLocalPath(
                new Uri(Assembly.GetEntryAssembly().CodeBase).AbsolutePath, false);

            // ClickOnce installs start through the application reference in the Programs menu
            // instead of the executable path.
            if (RenderBoss.Info.isClickOnce)
                installPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs) + @"\Sample Publisher\Render Boss.appref-ms ";

            using (RegistryKey startupKey = GetStartupKey()) {
                // `DeleteValue` with `false` does not throw when the value is already absent.
                if (newSetting)
                    startupKey.SetValue(RenderBoss.Info.Name, installPath);
                else
                    startupKey.DeleteValue(RenderBoss.Info.Name, false);
            }

            try {
                // Errors from removing the shortcut are swallowed, so a locked or missing file
                // cannot undo the registry change above.
                SetAppOnStartupFile(false);
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Decodes the legacy file into lines and hands them to the array overload. Decoding to
        /// null stops with a log entry; an empty array moves the file aside to ".old", replacing
        /// any earlier backup.
        /// </summary>
        internal void load_legacy(string settingsFile) {

            log.addInline("Reading settings from " + settingsFile, GetType().Name);
            if (File.Exists(settingsFile)) {
                string fileTxt = File.ReadAllText(settingsFile);

                var settings = GetAutoDecodedLines(fileTxt);

                if (settings == null) {
                    log.add("Couldn't decode raw settings file (null)");
                    return;
                }

                if (settings.Length == 0) {
                    try {
                        string np = settingsFile + ".old";
                        // `File.Move` fails if the target exists, so an earlier backup is deleted
                        // first.
                        File.Delete(np);
                        File.Move(settingsFile, np);
                        log.add("Error loading settings file. Deleted.");
                    }
                    catch (Exception) {
                        log.add("Error loading settings file. Couldn't create a backup.");
                    }
                    return;
                }

                load_legacy(settings);

            } else {
                log.add("No Settings File");
            }
        }


        /// <summary>
        /// These are Legacy; at best, we'll be using this method on upgrading to version 1.2.1.x
        /// </summary>
        /// <param name="settings"></param>
        internal void load_legacy(string[] settings) {

            string legacyLicenseName = "";
            string legacyLicenseEmail = "";
            string legacyLicenseKey = "";
            DateTime lastCheckedOnline = DateTime.Now;

            foreach (string sraw in settings) {

                // Logging masks secrets before the line is parsed. "FTPPASS>secret" logs as
                // "FTPPASS> (hidden)", a LICKEY value goes through `HideKey`, and FTPACTIVE is
                // logged in full.
                if ((sraw.StartsWith("FTP") || sraw.StartsWith("LICKEY")) && !sraw.StartsWith("FTPACTIVE")) {

                    // Don't log any FTP or Lickey details
                    var spl = sraw.Split('>');

                    for (int i = 1; i < spl.Length; i++)
                        if (spl[0].StartsWith("LICKEY")) spl[i] = HideKey(spl[i]);
                        else spl[i] = " (hidden)";

                    Log(string.Join(">", spl));

                } else {
                    Log(sraw);
                }

                string[] splits = new string[0];
                try {
                    splits = sraw.Split('>');
                }
                catch (Exception e) {
                    if (RenderBoss.Info.Version.Contains("BETA")) {
                        log.add(e, "Splitting Settings Line " + sraw);
                    } else {
                        if (sraw.Length > 5)
                        log.add(e, "Splitting Settings Line " + sraw.Substring(0, 5) + "...");
                    }
                }

                try {
                    // A missing value makes `splits[1]` throw, and the catch below handles that
                    // for every key.
                    if (splits[0].Equals("RENDER BOSS VERSION", StringComparison.OrdinalIgnoreCase))
                        versionChanged = splits[1].Equals(RenderBoss.Info.Version) ? false : true;

                    if (splits[0].Equals("WATCHFOLDERACTIVE")) watchWorkFolder = bool.Parse(splits[1]);
                    // Goes through the `workfolder` setter, so the string becomes
                    // `workfolderInfo`.
                    if (splits[0].Equals("FOLDER")) workfolder = splits[1];

                    if (splits[0].Equals("FTPSERVER")) ftpServer = splits[1];
                    if (splits[0].Equals("FTPUSER")) ftpUser = splits[1];
                    if (splits[0].Equals("FTPPASS")) ftpPassword = splits[1];
                    if (splits[0].Equals("FTPPORT")) ftpPort = splits[1];
                    if (splits[0].Equals("FTPPATH")) ftpPath = splits[1];

                    if (splits[0].Equals("RENDERTIME")) lastRenderTime = DateTime.Parse(splits[1]);
                    if (splits[0].Equals("ACTIONTIME")) lastActionTime = DateTime.Parse(splits[1]);

                    if (splits[0].Equals("LASTCHECKEDONLINE")) lastCheckedOnline = DateTime.Parse(splits[1]);

                    //Previous Settings
                    if (splits[0].Equals("SCROLLTOBOTTOM")) scrollToBottom = bool.Parse(splits[1]);
                    if (splits[0].Equals("shareTelemetry")) shareTelemetry = bool.Parse(splits[1]);
                    if (splits[0].Equals("shareCrashReports")) shareCrashReports = bool.Parse(splits[1]);
                    if (splits[0].Equals("anonymousCrashReports")) anonymousCrashReports = bool.Parse(splits[1]);
                    if (splits[0].Equals("FTPACTIVE")) ftpActive = bool.Parse(splits[1]);
                    // Written to `thisMachine`, not to the `videoRenderPolicy` field, so this
                    // needs `boss`; without it the line fails and is logged like a bad value.
                    if (splits[0].Equals("videoRenderPolicy")) thisMachine.VideoRenderPolicy = int.Parse(splits[1]);

                    if (splits[0].Equals("MINIMIZETOTRAY")) minimizeToTray = bool.Parse(splits[1]);
                    if (splits[0].Equals("CLOSETOTRAY")) closeToTray = bool.Parse(splits[1]);

                    if (splits[0].Equals("USECUSTOMREPORTSFOLDER")) useCustomReportsFolder = bool.Parse(splits[1]);
                    if (splits[0].Equals("CUSTOMREPORTSFOLDER")) customReportsFolder = splits[1];

                    if (splits[0].Equals("RUNACTIONFILES")) acceptRemoteActions = bool.Parse(splits[1]);
                    if (splits[0].Equals("SHOWACTIONNOTIFICATIONS")) acceptRemoteNotifications = bool.Parse(splits[1]);

                    if (splits[0].Equals("AUTOUPDATECHECK")) autoUpdate = bool.Parse(splits[1]);
                    if (splits[0].Equals("STARTONTRAY")) startOnTray = bool.Parse(splits[1]);
                    if (splits[0].Equals("ALLOWLICENSECOPY")) allowToCloneLicense = bool.Parse(splits[1]);

                    // Duplicate folders in the file are added once.
                    if (splits[0].Equals("RecentWorkFolder")) if (!recentWorkFolders.Contains(splits[1]))recentWorkFolders.Add(splits[1]);

                    if (splits[0].Equals("THREADMANAGEMENTSTYLE")) threadManagementPolicy = int.Parse(splits[1]);
                    if (splits[0].Equals("INCLUDETHISPCCHECK")) includeThisPc = bool.Parse(splits[1]);

                    // ANDed with the current value, so a stored "True" cannot turn on a permission
                    // that is already off; a stored "False" still turns it off.
                    if (splits[0].Equals("acceptShutdownRestart")) acceptSystemCommands = bool.Parse(splits[1]) && acceptSystemCommands;
                    if (splits[0].Equals("acceptSettings")) acceptSettings = bool.Parse(splits[1]) && acceptSettings;
                    if (splits[0].Equals("averageTimeToStartAe")) averageAeBootTime = double.Parse(splits[1]);

                    if (splits[0].Equals("STARTINGRENDERCOUNT")) startingThreads = int.Parse(splits[1]);

                    if (splits[0].Equals("aeInstallationText")) aeInstallationPath = splits[1];
                    if (splits[0].Equals("forceAeVersionCheck")) forceAeVersionPath = bool.Parse(splits[1]);

                    if (splits[0].Equals("ReceiveRemoteUpdates", StringComparison.OrdinalIgnoreCase)) acceptUpdates = bool.Parse(splits[1]);

                    if (splits[0].Equals("CLEANUPCHECK")) cleanupPolicy = int.Parse(splits[1]);

                    if (splits[0].Equals("LASTGENERALNOTIFICATION")) lastGeneralNotification = int.Parse(splits[1]);
                    if (splits[0].Equals("LASTLICNOTIFICATION")) lastLicNotification = int.Parse(splits[1]);
                    if (splits[0].Equals("SUPPORTCODE")) supportCode = splits[1];
                    if (splits[0].Equals("GENERATEREPORTS")) generateReports = bool.Parse(splits[1]);

                    if (splits[0].Equals("LICNAME")) legacyLicenseName = splits[1];
                    if (splits[0].Equals("LICEMAIL")) legacyLicenseEmail = splits[1];
                    if (splits[0].Equals("LICKEY")) legacyLicenseKey = splits[1];

                    if (splits[0].Equals("SHOWRENDERLOG")) showBottomPanel = bool.Parse(splits[1]);

                }
                catch (Exception e) {
                    if (RenderBoss.Info.Version.Contains("BETA")) {
                        // In BETA builds the whole raw line is logged, which can include values
                        // that the masking above would hide.
                        log.add(e, "Settings Line: " + sraw, true, true);
                    } else {
                        if (splits.Length > 0)
                            log.add(e, "Loading Setting " + splits[0]);
                        else
                            log.add(e, "Loading");
                    }
                }
            }


            // All three license parts must be non-blank. `lastCheckedOnline` defaults to the time
            // of this call when the file has no LASTCHECKEDONLINE line.
            if (
                !string.IsNullOrWhiteSpace(legacyLicenseName) &&
                !string.IsNullOrWhiteSpace(legacyLicenseEmail) &&
                !string.IsNullOrWhiteSpace(legacyLicenseKey)) {

                Log("Loading Legacy License from settings " + legacyLicenseName + " "+
                    legacyLicenseEmail + "  " + HideKey(legacyLicenseKey) + "  ");

                license_legacy = new License(legacyLicenseName, legacyLicenseEmail, legacyLicenseKey, allowToCloneLicense) {
                    lastCheckedOnline = lastCheckedOnline,
                };
            }
        }

        public static string GetSettingsFile_Legacy() {
            // The file name is appended directly to the settings folder path.
            string file = GetSettingsFolder() + "config.dat";
            return file;
        }

        internal string getSettingsString() {
            string content = JsonConvert.SerializeObject(this);
            return content;
        }

        /// <summary>
        /// Reads only from the legacy config.dat, never from the JSON file.
        /// </summary>
        internal static string GetSetting(string setting) {
            return GetSettingFromFile(Settings.GetSettingsFile_Legacy(), setting);
        }

        /// <summary>
        /// Builds legacy "KEY&gt;value" lines for the selected groups, using the same keys
        /// `load_legacy` reads, so `Encode(List&lt;string&gt;)` can store a subset. For example,
        /// with only `includeCleanupSettings` true and no license the result is "CLEANUPCHECK&gt;0"
        /// after defaults.
        /// </summary>
        internal List<string> getSettingsList(string newWf,
                    bool includeLicense,
                    bool includeWorkFolder, bool includeReports, bool includeFtpInfo, bool includeOptions,
                    bool privateSettings, bool includeThreadOptions, bool includeUiSettings, bool includeCleanupSettings, bool includeAutoReports = true) {

            List<string> settings = new List<string> {

            };

            if (includeWorkFolder) {
                settings.Add("RENDER BOSS VERSION>" + RenderBoss.Info.Version);

                // A non-null `newWf` replaces the current work folder in the output without
                // changing the field.
                if (newWf == null)
                    settings.Add("FOLDER>" + workfolder);
                else
                    settings.Add("FOLDER>" + newWf);

                // Writes true if watching is on now or was on before the work folder was changed.
                settings.Add("WATCHFOLDERACTIVE>" + (watchWorkFolder || wasActiveBeforeModifyingWorkFolder).ToString());

                if (recentWorkFolders != null) {
                    foreach (string fld in recentWorkFolders)
                        settings.Add("RecentWorkFolder>" + fld);
                }
            }

            if (includeOptions) {
                settings.Add("RUNONSTARTUP>" + runOnStartup.ToString());
                settings.Add("MINIMIZETOTRAY>" + minimizeToTray.ToString());
                settings.Add("CLOSETOTRAY>" + closeToTray.ToString());
                settings.Add("AUTOUPDATECHECK>" + autoUpdate.ToString());
                settings.Add("STARTONTRAY>" + startOnTray.ToString());

                settings.Add("aeInstallationText>" + aeInstallationPath);
                settings.Add("forceAeVersionCheck>" + forceAeVersionPath.ToString());

                settings.Add("ReceiveRemoteUpdates>" + acceptUpdates.ToString());
                // The `thisMachine` check itself dereferences `boss`, so this group needs `boss`
                // even when the machine is null.
                if (thisMachine != null) settings.Add("videoRenderPolicy>" + thisMachine.VideoRenderPolicy.ToString());
            }

            if (includeAutoReports) {
                settings.Add("shareTelemetry>" + shareTelemetry.ToString());
                settings.Add("shareCrashReports>" + shareCrashReports.ToString());
                settings.Add("anonymousCrashReports>" + anonymousCrashReports.ToString());
            }

            if (includeUiSettings) {
                settings.Add("INCLUDETHISPCCHECK>" + includeThisPc.ToString());
                settings.Add("SHOWRENDERLOG>" + showBottomPanel.ToString());
                settings.Add("SCROLLTOBOTTOM>" + scrollToBottom.ToString());
            }

            if (includeReports) {
                settings.Add("GENERATEREPORTS>" + generateReports.ToString());
                settings.Add("CUSTOMREPORTSFOLDER>" + customReportsFolder);
                settings.Add("USECUSTOMREPORTSFOLDER>" + useCustomReportsFolder.ToString());
            }

            if (includeFtpInfo) {
                settings.Add("FTPSERVER>" + ftpServer);
                settings.Add("FTPUSER>" + ftpUser);
                settings.Add("FTPPATH>" + ftpPath);
                settings.Add("FTPPASS>" + ftpPassword);
                settings.Add("FTPPORT>" + ftpPort);

                settings.Add("FTPACTIVE>" + ftpActive.ToString());
            }

            if (privateSettings) {
                settings.Add("RUNACTIONFILES>" + acceptRemoteActions.ToString());
                settings.Add("SHOWACTIONNOTIFICATIONS>" + acceptRemoteNotifications.ToString());
                settings.Add("acceptShutdownRestart>" + acceptSystemCommands.ToString());
                settings.Add("acceptSettings>" + acceptSettings.ToString());

                // Times are written with `ZuluTime`, and `load_legacy` reads them back with
                // `DateTime.Parse`.
                settings.Add("RENDERTIME>" + QuaviBex.DateTimeTools.ZuluTime(lastRenderTime));
                settings.Add("ACTIONTIME>" + QuaviBex.DateTimeTools.ZuluTime(lastActionTime));

                settings.Add("LASTGENERALNOTIFICATION>" + lastGeneralNotification.ToString());

                settings.Add("LASTLICNOTIFICATION>" + lastLicNotification.ToString());
                settings.Add("SUPPORTCODE>" + supportCode);
                settings.Add("averageTimeToStartAe>" + averageAeBootTime.ToString());

                settings.Add("lastUpdatedAEEffects>" + QuaviBex.DateTimeTools.ZuluTime(lastUpdatedAEEffects));
            }


            if (includeCleanupSettings)
                settings.Add("CLEANUPCHECK>" + cleanupPolicy.ToString());

            if (includeThreadOptions) {
                settings.Add("STARTINGRENDERCOUNT>" + startingThreads.ToString());
                settings.Add("THREADMANAGEMENTSTYLE>" + threadManagementPolicy.ToString());
            }

            //legacy
            if (includeLicense && license_legacy != null) {
                settings.Add("LICNAME>" + license_legacy.name);
                settings.Add("LICEMAIL>" + license_legacy.email);
                settings.Add("LICKEY>" + license_legacy.key);
                settings.Add("LASTCHECKEDONLINE>" + license_legacy.lastCheckedOnline.ToString());
                settings.Add("ALLOWLICENSECOPY>" + allowToCloneLicense.ToString());
            } else if (license_legacy == null) {
                // Logged whenever no legacy license exists, even when `includeLicense` was false.
                log.add("Saved License was null when tried to save.");
            }

            return settings;
        }

        internal bool usePixelsToCalculateETA = false;
        internal bool useMedianToCalculateETA = false;

        /// <summary>
        /// Static, so it is shared by every Settings instance and not serialized.
        /// </summary>
        internal static bool ClearCacheBeforeEachRender;
        internal bool useMedianForEta;

        /// <summary>
        /// Stores the flag and applies it through `SetAppOnRegistry`, which also removes the
        /// Startup shortcut.
        /// </summary>
        internal void SetAppOnStartup(bool runOnStartup) {
            this.runOnStartup = runOnStartup;
            SetAppOnRegistry();
        }

        public static string GetSettingsFolder() {
            return (QuaviBex.IO.GetFilepathInAppFolder(""));
        }

        public static string GetSettingsFile() {
            string file = GetSettingsFolder() + "info.jat";
            return file;
        }


        /// <summary>
        /// Checks in order: reports off gives null, a custom folder is returned as is without
        /// checking that it exists, and otherwise the work folder must exist. Its reports subfolder
        /// is then normalized with '|' as the argument.
        /// </summary>
        internal string getActiveReportFolder() {
            if (!generateReports) return null;
            else if (useCustomReportsFolder) return customReportsFolder;
            else if (workfolderInfo == null) return null;
            else if (!workfolderInfo.Exists) return null;
            else {
                string s = QuaviBex.IO.NormalizeDir(QuaviBex.IO.GetSubdir(workfolderInfo, RenderBoss.SubfolderName_Reports)?.FullName, '|');
                return s;
            }
        }

        /// <summary>
        /// Resets only these options; the other fields keep their initializers or loaded values. It
        /// runs from the public constructor before any load.
        /// </summary>
        internal void setDefaults() {
            minimizeToTray = false;
            startOnTray = false;
            closeToTray = true;
            autoUpdate = true;
            releaseTrack = "Stable";
            shareTelemetry = true;
            shareCrashReports = true;
            anonymousCrashReports = false;
            generateReports = true;
            useCustomReportsFolder = false;
            cleanupPolicy = 0;
            aeInstallationPath = "";
            forceAeVersionPath = false;
            acceptUpdates = true;
            acceptSystemCommands = true;
            acceptSettings = true;
            acceptRemoteNotifications = true;
            acceptRemoteActions = true;
            removeSuccessfulJobs = false;
            renderAsRenderOnlyNode = false;
        }
    }
}
