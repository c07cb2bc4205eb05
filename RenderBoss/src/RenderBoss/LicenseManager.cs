/*
 * Tracks the program's license state and decides whether this machine may render. The license
 * owned here (savedLicense) is merged with licenses that other machines publish as "<machine>.lic"
 * files in the shared machines folder, giving unifiedLicense, whose machine allowance is summed
 * across contributors. revalidateAll drives the sequence: it checks the key, builds the combined
 * license, republishes this machine's own shared file, checks expiry, then compares the allowance
 * with the number of active machines and may start an online check. onlineAction posts the license
 * and machine list to a licensing server and falls back to an offline grace period when the web
 * request fails. While isValidating or processingOnlineAction is set, a further call to that
 * routine returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuaviBex;
using Newtonsoft.Json;

namespace RenderBoss {
    class LicenseManager {
        /// <summary>
        /// Extension used by the local save file and the per-machine shared files, which
        /// getLocalNetLicenses finds with "*." + this; the network file name appends "1" to it.
        /// </summary>
        internal static readonly string LICENSE_FILETYPE = "lic";
        /// <summary>
        /// Combined license built by updatedCombinedLicense, or savedLicense itself when that
        /// allows unlimited machines; it stays null until a revalidation produces one.
        /// </summary>
        public License unifiedLicense = null;
        public License netLicense = null;
        /// <summary>
        /// License belonging to this machine: loaded from disk, entered by the user, or adopted
        /// from a copyable network license. It is the one written locally and published to the
        /// machines folder.
        /// </summary>
        public License savedLicense = null;
        Thread licTh;
        internal bool isValidating = false;
        internal bool loaded = false;
        /// <summary>
        /// Full path of this machine's local license file in the app folder.
        /// </summary>
        string saveFile = QuaviBex.IO.GetFilepathInAppFolder("local." + LICENSE_FILETYPE);
        private readonly Logger log;
        private readonly RenderBoss boss;
        private int maxAllowedMachines = 0;
        private FileStream netLicenseFS = null; 
        internal bool testedOnline { get; set; } = false;
        private readonly Settings settings;
        public ValidationResult lastValidationResult = null;
        private string workFolder { get; set; } = "";
        internal bool useLocalHost = false;
        /// <summary>
        /// Set for the duration of onlineAction; a second call made while it is set returns null
        /// instead of posting again.
        /// </summary>
        bool processingOnlineAction = false;

        internal LicenseManager(RenderBoss boss) {
            this.boss = boss;
            this.log = boss.log;
            this.settings = this.boss.settings;
            this.workFolder = this.settings.workfolder;
        }

        /// <summary>
        /// With no combined license this reports "not expired", so callers still need
        /// hasValidLicense to know whether any license exists.
        /// </summary>
        internal bool expired() {
            if (unifiedLicense == null) return false;
            return unifiedLicense.isExpired();
        }

        /// <summary>
        /// -1 means unlimited and wins at once. Otherwise valid extra licenses with a key different
        /// from the combined one are added: combined 2, netLicense 3 and legacy 1 with other keys
        /// give 6. The total is also cached in maxAllowedMachines.
        /// </summary>
        internal int getMaxMachines() {
            if (unifiedLicense == null) return 0;
            if (unifiedLicense.machinesAllowed == -1) return -1;
            if (netLicense != null) if (netLicense.machinesAllowed == -1) return -1;
            int m = unifiedLicense.machinesAllowed;
            if (netLicense != null && netLicense != unifiedLicense) if (netLicense.valid && !netLicense.key.Equals(unifiedLicense.key, StringComparison.OrdinalIgnoreCase)) m += netLicense.machinesAllowed;
            if (settings.license_legacy != null && settings.license_legacy != unifiedLicense) if (settings.license_legacy.valid && !settings.license_legacy.key.Equals(unifiedLicense.key, StringComparison.OrdinalIgnoreCase)) m += settings.license_legacy.machinesAllowed;
            maxAllowedMachines = m;
            return m;
        }

        /// <summary>
        /// Name is "shared." + LICENSE_FILETYPE + "1", joined to the normalized machines subfolder
        /// of the work folder.
        /// </summary>
        internal string getNetworkLicenseFile() {
            string ms = RenderBoss.GetMachinesSubfolder(workFolder);
            string file = QuaviBex.IO.NormalizeDir(ms) + "shared." + LicenseManager.LICENSE_FILETYPE + "1";
            return file;
        }

        /// <summary>
        /// Reference comparison, so it is true only when both fields point at the same object,
        /// which includes both being null.
        /// </summary>
        internal bool isNetLicense() {
            return unifiedLicense == netLicense;
        }

        internal bool hasValidLicense() {
            return isLicenseValid(unifiedLicense);
        }

        /// <summary>
        /// Null and not-valid licenses both count as invalid.
        /// </summary>
        private bool isLicenseValid(License lic) {
            bool isValid = false;
            if (lic != null) if (lic.valid) isValid = true;
            return isValid;
        }

        /// <summary>
        /// Fills the legacy license with the current public IP and machine list before validate(),
        /// which sets its valid flag; the return value mirrors that flag.
        /// </summary>
        private async Task<bool> TestSavedLicense() {
            if (settings.license_legacy == null) {
                log.add("No Saved License.", this);
                return false;
            }

            Log("Opening Saved License...");
            settings.license_legacy.publicIP = boss.publicIP;
            settings.license_legacy.machines = boss.machineList.machines;

            settings.license_legacy.validate(boss);
            Log("Internet: " + settings.license_legacy.internetConnection.ToString() + "   Last Connected:" + settings.license_legacy.lastCheckedOnline + " Days: " + (DateTime.Now - settings.license_legacy.lastCheckedOnline).TotalDays);
            if (settings.license_legacy.valid) {
                log.add("Saved license Valid  - " + settings.license_legacy.name + " " + settings.license_legacy.email, Logger.print_debug_license);
                return true;
            }
            log.add("Saved License not valid", Logger.print_debug_license);
            return false;
        }

        /// <summary>
        /// Prefers the combined license and falls back to this machine's own.
        /// </summary>
        internal License getActiveLicense() {
            if (unifiedLicense != null) return unifiedLicense;
            return savedLicense;
        }

        /// <summary>
        /// Runs on a background thread: tells the server with action -1, writes the local file,
        /// then deletes this machine's shared file (set = false) so other machines stop counting
        /// its license.
        /// </summary>
        internal void saveAndExit() {
            new Thread(() => {
                onlineAction(-1);
                SaveLocalLicense();
                saveSharedLicense(false);
            }).Start();
        }

        /// <summary>
        /// With no arguments it saves savedLicense to saveFile and refuses a missing or blank key;
        /// an explicitly passed license skips the key check. owner and lastSaved are stamped on the
        /// passed object before it is serialized and encoded. Any exception is logged and gives
        /// false.
        /// </summary>
        internal bool SaveLocalLicense(string destinationFile = null, License licenseToSave = null) {
            if (destinationFile == null) destinationFile = saveFile;
            if (licenseToSave == null) {
                if (savedLicense == null) {
                    Log("No license to save.");
                    return false;
                } else {
                    licenseToSave = savedLicense;
                }
                if (string.IsNullOrWhiteSpace(licenseToSave?.key)) {
                    Log("Can't save a local license with no key.");
                    return false;
                }
            }

            if (licenseToSave == null) {
                Log($"Couldn't save local license because object was null (destination: {destinationFile} | licenseToSave == savedLicense: {licenseToSave == savedLicense})");
                licenseToSave = getActiveLicense();
            }
            try {
                licenseToSave.owner = Environment.MachineName;
                licenseToSave.lastSaved = DateTime.Now;
                string lic_json = JsonConvert.SerializeObject(licenseToSave);
                string encodedJson = Settings.Encode(lic_json);


                // File.Delete does not throw for a missing file, so the first save works.
                File.Delete(destinationFile);
                File.WriteAllText(destinationFile, encodedJson, Encoding.UTF8);
                return true;
            } catch (Exception er) {
                Logger.LogError(er, "Saving License to " + destinationFile);
                return false;
            }

        }

        /// <summary>
        /// Without an argument it reads saveFile and clears isNetworkLicense on the result, because
        /// copies published by saveSharedLicense carry true. A missing file or a read or parse
        /// error returns null.
        /// </summary>
        internal License loadFromFile(FileInfo file = null) {
            bool isLocalSaveFile = false;
            if (file == null) {
                if (saveFile == null) {
                    Log("Couldn't load local license because save filepath was null");
                    return null;
                }
                try {
                    file = new FileInfo(saveFile);
                    isLocalSaveFile = true;
                } catch (Exception er) {
                    Logger.Add(er, "Couldn't load local license because save filepath was null");
                    return null;
                }
            }
            if (!file.Exists) {
                Log("Couldn't load local license because save file does not exist.");
                return null;
            }
            try {
                string encoded_file = File.ReadAllText(file.FullName, Encoding.UTF8);
                string decoded_file = Settings.AutoDecodeText(encoded_file);
                License loaded_lic = JsonConvert.DeserializeObject<License>(decoded_file);
                if (loaded_lic != null && isLocalSaveFile) loaded_lic.isNetworkLicense = false;
                return loaded_lic;
            } catch (Exception er) {
                Logger.LogError(er, "Loading Local License from " + file.Name);
                return null;
            }
        }

        internal void setSavedLicense(License lic) {
            savedLicense = lic;
        }
        
        /// <summary>
        /// Loads every license file in the machines folder, keyed by license key. On a duplicate
        /// key the ArgumentException branch overwrites, so the last file read wins. A missing
        /// folder yields an empty dictionary.
        /// </summary>
        internal Dictionary<string, License> getLocalNetLicenses() {
            DirectoryInfo machinesDir = boss.getMachinesDir();
            Dictionary<string, License> emptyNets = new Dictionary<string, License>();
            if (machinesDir == null || !machinesDir.Exists) return emptyNets;
            FileInfo[] machineFiles = machinesDir.GetFiles("*." + LICENSE_FILETYPE);
            Dictionary<string, License> localNets = new Dictionary<string, License>();
            foreach (FileInfo machineFile in machineFiles) {
                License loaded = loadFromFile(machineFile);
                if (loaded != null) {
                    try { localNets.Add(loaded.key, loaded); } catch (ArgumentException) { try { localNets[loaded.key] = loaded; } catch (Exception) {} } catch (Exception er) {
                        Logger.Add(er, "Getting Local Nets");
                    }
                }
            }
            return localNets;
        }

        /// <summary>
        /// action is sent to the server as is; saveAndExit and removeLicense pass -1. The caller's
        /// name and line are only logged. The result is null when there is no license, when a call
        /// is already running, or when the response can't be read.
        /// </summary>
        internal LicenseServer.ConnectionResult onlineAction(int action = 0, [CallerMemberName] string caller = "", [CallerLineNumber] int callerLine = 0) {
             
            // Nothing to report without a license; this check comes before the flag is set, so it
            // needs no reset.
            if (unifiedLicense == null && savedLicense == null) return null;
            if (processingOnlineAction) return null;
            processingOnlineAction = true;
            Log($"Validating Online: {action} | {caller}():{callerLine}{(useLocalHost ? " | (Local)" : "")}");
            List<RenderMachine> machines = boss.machineList.getActiveMachinesOnly(true, false);
            string url = WebTools.WebAddress("https://licensing.example/api/LicenseAction?code=YOUR_FUNCTION_KEY");

            // useLocalHost replaces the server address with a local function host.
            if (useLocalHost) url = "http://localhost:7071/api/LicenseAction";

            LicenseServer.ConnectionResult rvalue = null; 
            LicenseServer.ConnectionInput input = new LicenseServer.ConnectionInput();

            input.license = new LicenseServer.LicenseInfo();
            // The request carries the combined license's properties when present, otherwise the
            // saved license's.
            if (unifiedLicense != null) Tools.CopyPropertiesT(unifiedLicense, input.license, log.add);
            else if (savedLicense != null) Tools.CopyPropertiesT(savedLicense, input.license, log.add);
            input.action = action;
            input.machine = new LicenseServer.ConnectionMachine(Environment.MachineName, boss.publicIP);
            input.allMachines = new LicenseServer.ConnectionMachine[machines.Count];
            input.workFolder = boss?.settings?.workfolder;
            for (int i = 0; i < input.allMachines.Length; i++) {
                try {
                    // An entry whose construction throws stays null in the array and is still
                    // serialized.
                    input.allMachines[i] = new LicenseServer.ConnectionMachine(machines[i].Name, machines[i].IP);
                } catch(Exception) { }
            }
            string inputJson = JsonConvert.SerializeObject(input);
            string jsonResponse = null;
            try {
                jsonResponse = QuaviBex.WebTools.Post(url, inputJson, 10000, true);

                try {
                    rvalue = JsonConvert.DeserializeObject<LicenseServer.ConnectionResult>(jsonResponse);
                    Log($"Response: {(rvalue.allowed ? "Allowed" : "Not allowed (" + rvalue.reason +")")} | Machines Connected: {rvalue.machinesConnected}");
                    // Server answers are stored on savedLicense: a refusal also clears valid, and
                    // the online timestamp and server-time offset feed the offline grace check
                    // below.
                    if (savedLicense != null) {
                        savedLicense.deactivated = rvalue.deactivated;
                        savedLicense.allowed = rvalue.allowed;
                        if (!rvalue.allowed) savedLicense.valid = false;
                        savedLicense.updateLastCheckedOnline();
                        savedLicense.updateTimeOffset(rvalue.timestamp.ToUniversalTime());
                    }
                } catch (Exception er) {
                    Logger.Add(er, $"Parsing response from License Action server -- {rvalue} --");
                }

            } catch (System.Net.WebException) {
                // Internet is down:
                if (savedLicense == null) {
                    processingOnlineAction = false;
                    return null;
                };
                // Offline grace. Elapsed time uses the license's own Now() against
                // lastCheckedOnline: 12 days, not deactivated and allowed true gives allowed with
                // a warning; 21 days, deactivated, or allowed anything but true gives refused.
                int maxOfflineDays = 20;

                rvalue = new LicenseServer.ConnectionResult();
                var timeElapsed = savedLicense.Now() - savedLicense.lastCheckedOnline;
                var daysElapsed = timeElapsed.TotalDays;
                if (daysElapsed > maxOfflineDays || savedLicense.deactivated || savedLicense.allowed != true) {
                    rvalue.allowed = false;
                    // The refusal text blames the server only when allowed is exactly false;
                    // otherwise it asks for internet access.
                    rvalue.reason = savedLicense.allowed == false ? "The license server refused this license." : $"Render Boss needs to have access to the internet at least once every {maxOfflineDays} days.";
                } else {
                    rvalue.allowed = true;
                    Log("No internet connection detected for " + QuaviBex.DateTimeTools.SecondsToHumanReadable((long)(DateTime.Now - savedLicense.lastCheckedOnline).TotalSeconds) +" (since "+ savedLicense.lastCheckedOnline.ToString()+")");
                    rvalue.reason = $"Warning, no internet connection for {daysElapsed} days.";
                }
                processingOnlineAction = false;
                return rvalue;
            } catch (Exception er) {
                // Other failures keep rvalue as it stands, which is null if the post itself
                // failed.
                Logger.LogError(er, "Checking license online (connecting)");
            }
            // Every return after the flag was set clears it first, including the two offline
            // returns above.
            processingOnlineAction = false;
            return rvalue;
        }

        /// <summary>
        /// Counts machines whose status is paused, ready, rendering or unlicensed; if that lookup
        /// throws, no names are known and every network license fails the owner check. Starts from
        /// a copy of savedLicense and adds network licenses from other counted machines: saved 2
        /// plus others publishing 1 and 3 gives 6. A -1 anywhere makes the total unlimited. Returns
        /// null, leaving unifiedLicense unchanged, when there is neither a saved nor a usable
        /// network license.
        /// </summary>
        internal License updatedCombinedLicense(List<RenderMachine> validMachines = null, bool update = true) {
            List<string> validMachineNames = new List<string>();
            if (validMachines == null) {
                try {
                    validMachines = boss.machineList.filterMachinesByStatus(
                        new string[] {
                            RenderMachine.STATUS_PAUSED,
                            RenderMachine.STATUS_READY,
                            RenderMachine.STATUS_RENDERING,
                            RenderMachine.STATUS_UNLICENSED
                        }, update);
                } catch (Exception) {
                }
            }
            if (validMachines != null) {
                foreach (RenderMachine machine in validMachines) validMachineNames.Add(machine.Name);
            }
            bool savedLicenseInLocalNets = false;
            

            Dictionary<string, License> localNets = getLocalNetLicenses();
            License combinedLicense = new License(savedLicense);

            // combine with saved license:
            int combinedMachinesAllowed = 0;
            License toSaveAs = null;
            License subsituteActiveLicense = null;

            foreach (KeyValuePair<string, License> netkvp in localNets) {
                License net = netkvp.Value;
                if (net == null) continue;

                // A license with the saved key, or one owned by this machine (its own published
                // copy), is not counted again.
                if (savedLicense != null) if (net.key.Equals(savedLicense.key, StringComparison.OrdinalIgnoreCase) || net.owner.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) {
                        savedLicenseInLocalNets = true;
                        continue;
                    }

               
                if (net.isExpired()) continue;
                if (net.deactivated || net.allowed == false) continue;
                if (!validMachineNames.Contains(net.owner)) continue;

                if (subsituteActiveLicense == null) subsituteActiveLicense = net;
           
                // Once the total is -1 it stays unlimited; adding first and then checking -1 keeps
                // it unlimited.
                if (combinedLicense.machinesAllowed != -1) {
                        combinedLicense.machinesAllowed += net.machinesAllowed;
                        if (net.machinesAllowed == -1) combinedLicense.machinesAllowed = -1;
                    }
                if (combinedLicense.networksAllowed != -1) {
                    // Networks allowed are not summed: the largest value is kept, with -1 again
                    // meaning unlimited.
                    combinedLicense.networksAllowed = Math.Max(combinedLicense.networksAllowed, net.networksAllowed);
                    if (net.networksAllowed == -1) combinedLicense.networksAllowed = -1;
                }
                // Without a saved license, a copyable network license becomes the candidate to
                // adopt, and its owner is rewritten to this machine on the shared object. The
                // substitute identity moves to whichever license allows the most machines in
                // total.
                if (savedLicense == null) {
                        if (net.allowCopies) if ((toSaveAs == null) || !toSaveAs.allowCopies) {
                                toSaveAs = net;
                                toSaveAs.isNetworkLicense = false;
                                toSaveAs.owner = Environment.MachineName;
                            }
                        if (subsituteActiveLicense.totalMachinesAllowed < net.totalMachinesAllowed) {
                            subsituteActiveLicense = net;
                            if (net.allowCopies) toSaveAs = net;
                        }
                    }
                }
            // Adopting it makes it this machine's own, so later calls save and publish it.
            if (toSaveAs != null && savedLicense == null) savedLicense = toSaveAs;
            if (savedLicense != null) {
                combinedLicense.name = savedLicense.name;
                combinedLicense.email = savedLicense.email;
                combinedLicense.key = savedLicense.key;
                combinedLicense.isNetworkLicense = false;
            } else if (subsituteActiveLicense != null) {
                combinedLicense.name = subsituteActiveLicense.name;
                combinedLicense.email = subsituteActiveLicense.email;
                combinedLicense.owner = subsituteActiveLicense.owner;
                combinedLicense.key = "";
                combinedLicense.isNetworkLicense = true;
            } else {
                return null;
            }
            unifiedLicense = combinedLicense;
            return combinedLicense;
        }
        /// <summary>
        /// This machine's published copy, "&lt;MachineName&gt;.lic" in the machines folder.
        /// </summary>
        internal FileInfo LocalNetFile => QuaviBex.IO.GetFileInDir(boss.getMachinesDir(), Environment.MachineName + "." + LicenseManager.LICENSE_FILETYPE);

        /// <summary>
        /// Always deletes the existing published copy first; with set = false that deletion is the
        /// whole job. The copy is flagged as a network license. Any exception is swallowed.
        /// </summary>
        internal void saveSharedLicense(bool set = true) {
            if (savedLicense == null) return;
            try {
                FileInfo file = LocalNetFile;
                if (file.Exists) file.Delete();
                if (!set) return;
                License newLic = new License(savedLicense);
                
                newLic.isNetworkLicense = true;
                SaveLocalLicense(file.FullName, newLic);

            } catch (Exception) {
            }

        }

        /// <summary>
        /// Returns null if a validation is already running. A user license with a valid key
        /// replaces savedLicense. The key counts as valid if it was already tested offline and
        /// valid, was just validated from the input, or passes validateKey now. Failure results
        /// come back without a key or combined license, or when expired. Otherwise the active
        /// machine count decides canRender.
        /// </summary>
        internal ValidationResult revalidateAll(License userInput = null, Func<License, string, string> onValidation = null, bool onlineValidation = true, bool requestNewDemoLicenseOnNoLicensesFound = false) {
            if (isValidating) return null;

            isValidating = true;
            try {

            bool userinputhasvalidkey = false;
            if (userInput != null) if (userInput.validateKey(onValidation)) {
                    savedLicense = userInput;
                    userinputhasvalidkey = true;
                }


            bool savedLicenseHasValidKey = false;
            if (savedLicense != null) {
                if (savedLicense.testedOffline && savedLicense.valid) savedLicenseHasValidKey = true;
                else if (userinputhasvalidkey) savedLicenseHasValidKey = true;
                else savedLicenseHasValidKey = savedLicense.validateKey();
            }
            bool hasMachines = true;
            if (savedLicense != null) {
                // An unlimited saved license becomes the combined license directly, so network
                // licenses are not merged.
                if (savedLicense.machinesAllowed == -1) {
                    Log("Unlimited Machines");
                    unifiedLicense = savedLicense;
                    hasMachines = false;
                } else {
                    Log($"Machines Allowed in Saved License: {savedLicense.machinesAllowed}");
                }
            }
            if (hasMachines) updatedCombinedLicense();
            // Publishing happens after combining, so other machines see this license on their next
            // pass.
            if (savedLicense != null) saveSharedLicense(true);
            if (unifiedLicense == null || (savedLicense != null && !savedLicenseHasValidKey)) {
                isValidating = false;
                // After a server refusal the online revalidation is started even though the local
                // result is already a failure.
                if (onlineValidation && savedLicense?.allowed == false) boss.revalidateLicenseOnlineAndTakeAction(onValidation: onValidation);
                return new ValidationResult() {
                    validLicense = false,
                    reason = "No valid license found",
                    canRender = false
                };
            } else if (onlineValidation) testedOnline = false;
            if (unifiedLicense.isExpired()) {
                isValidating = false;

                return new ValidationResult() {
                    validLicense = false,
                    reason = "License is expired.",
                    canRender = false
                };
            }
            int maxLocalMachines = unifiedLicense.machinesAllowed;
            List<RenderMachine> activeMachines;
            try {
                activeMachines = boss.machineList.getActiveMachinesOnly(true, true);
            } catch (Exception er) {
                Logger.Add(er, "Getting List of Machines with Auto-Start On");
                activeMachines = new List<RenderMachine>();
            }
            // Allowed 3 with 2 active machines can render; with 3 active it cannot. -1 always can.
            bool canRender = (maxLocalMachines > activeMachines.Count) || maxLocalMachines == -1;
            int tooManyMachinesOnlineNow = activeMachines.Count;
            // For one active machine the reason reads "one machine is already on. Turn off the
            // other machine, …"; for more it gives the count and asks to turn off another.
            ValidationResult results = new ValidationResult {
                validLicense = true,
                canRender = canRender,
                reason = canRender
                        ? string.Empty
                        : (tooManyMachinesOnlineNow > 1 ? tooManyMachinesOnlineNow.ToString() : "one") + " machine" + (tooManyMachinesOnlineNow > 1 ? "s are" : " is") + " already on. Turn off " + (tooManyMachinesOnlineNow > 1 ? "another machine" : "the other machine") + ", or purchase an additional license (they can be combined).",
            };

            // The online check runs only when the local result allows rendering.
            if (onlineValidation && results.canRender) boss.revalidateLicenseOnlineAndTakeAction(onValidation: onValidation);


            // The callback receives the combined license and its UI text; for the earlier failure
            // returns it is not called here.
            onValidation?.Invoke(unifiedLicense, getUIText());
            isValidating = false;
            return results;
            } finally { isValidating = false; }
        }

        /// <summary>
        /// With a saved license, its text is shown with the combined machine and network totals;
        /// otherwise the combined license's text is shown with zeros.
        /// </summary>
        public string getUIText() {
            string text = string.Empty;
            if (savedLicense != null) return savedLicense.getTextForUI(unifiedLicense.machinesAllowed, unifiedLicense.networksAllowed);
            else return unifiedLicense.getTextForUI(0, 0); ;
        }

        /// <summary>
        /// The shared file is withdrawn before savedLicense is cleared, because saveSharedLicense
        /// returns early when savedLicense is null. The server notice and the deletion of the local
        /// file run on their own threads, and the callback runs after the deletion.
        /// </summary>
        public void removeLicense(Func<string> callback = null) {
            new Thread(() => onlineAction(-1)).Start();
            saveSharedLicense(false);
            savedLicense = null;
            unifiedLicense = null;
            new Thread(() => {
                QuaviBex.IO.TryDeleteFile(saveFile);
                callback?.Invoke();
            }).Start();
        }

        /// <summary>
        /// Log entries are tagged with the class name.
        /// </summary>
        private void Log(string txt) {
            log.add(txt, GetType().Name);
        }
    }

    /// <summary>
    /// Outcome of revalidateAll; reason stays empty when rendering is allowed.
    /// </summary>
    class ValidationResult {
        public bool validLicense = false;
        public bool canRender = false;
        public string reason = string.Empty;
        public ValidationResult() {

        }
    }
}
