/*
 * Holds one machine's map from incoming folder paths to local folders and translates paths with
 * it. addEntry normalizes both sides and can add extra keys for the same local folder. These are
 * the path with or without a leading /Volumes segment, and a common Mac/Windows root pair found by
 * IO.FindCommonPathMacAndWindows. The map loads from and saves to a JSON file.
 * findLocalEquivalentInDictionary returns the first entry whose key prefixes a path, trying
 * several spellings of each key.
 */
using QuaviBex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenderBoss
{
    class FolderDictionary_SingleMachine : SelfLogging
    {
        public const string EXTENSION = "rbdict";

        /// <summary>
        /// A blank name uses "folder.dict"; any other name uses "folders.&lt;name&gt;.dict" in the
        /// app folder.
        /// </summary>
        private string defaultFilepath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(machineName))
                    return IO.GetFilepathInAppFolder("folder.dict");

                return IO.GetFilepathInAppFolder("folders." + machineName + ".dict");
            }
        }
        internal System.IO.FileInfo file { get; private set; }
        public Dictionary<string, string> entries { get; set; }
        public string machineName { get; set; } = "";

        /// <summary>
        /// Only loadNow sets file. Without it the map starts empty and file stays null, so load
        /// falls back to the default path and save needs an explicit destination.
        /// </summary>
        public FolderDictionary_SingleMachine(string name, string filepath = null, bool loadNow = false)
        {
            machineName = name;
            if (string.IsNullOrWhiteSpace(filepath))
            {
                try
                {
                    filepath = defaultFilepath;
                }catch(Exception e)
                {
                    LogError(e, "Opening Dictionary file "+filepath);
                }
            }
            if (loadNow == false)
            {
                entries = new Dictionary<string, string>();
            }
            else
            {
                this.file = new System.IO.FileInfo(filepath);
                if (this.file.Exists)
                    load();
                else
                    entries = new Dictionary<string, string>();
            }
        }
        /// <summary>
        /// Replaces entries with the file's JSON, using the same source order and default-path
        /// fallback as FolderDictionary.load.
        /// </summary>
        internal bool load(System.IO.FileInfo source = null)
        {
            if (source == null) source = file;
            if (source == null) {
                this.file = new System.IO.FileInfo(defaultFilepath);
                source = file;
            }
            source.Refresh();
            if (source.Exists)
            {
                string raw = IO.TryReadFileText(source.FullName);
                if (raw == null) return false;
                entries = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(raw);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads the file into a temporary map and merges it through addEntries, so keys are
        /// normalized and existing keys are overwritten. A missing file adds nothing.
        /// </summary>
        internal void addEntriesFromFile(System.IO.FileInfo fi)
        {
            FolderDictionary_SingleMachine temp = new FolderDictionary_SingleMachine(machineName,fi.FullName, loadNow:false);
            temp?.load(fi);
            var entries = temp?.getEntries();
            addEntries(entries);
        }

        /// <summary>
        /// Each entry goes through addEntry with no /Volumes or common-root variants.
        /// </summary>
        internal void addEntries(Dictionary<string,string> dictionaryToAdd)
        {
            if (dictionaryToAdd == null)
                return;
            foreach (var entry in dictionaryToAdd)
                addEntry(entry.Key, entry.Value, false, false, false);
        }

        internal bool save(System.IO.FileInfo destination = null)
        {
            if (entries == null) return false;
            if (destination == null) destination = file;
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(entries);
            if (json == null) return false;
            IO.TryWriteToFile(destination.FullName, json);
            return true;
        }

        internal void clear()
        {
            if (entries != null)
                entries.Clear();
        }

        /// <summary>
        /// The key must match the normalized form stored by addEntry; a missing key is a no-op.
        /// </summary>
        internal void remove(string keyToRemove)
        {
            entries.Remove(keyToRemove);
        }

        /// <summary>
        /// If the indexer assignment throws, Add is tried, and a second failure is only logged. The
        /// recursive calls for the variants always pass false for includeCommonRoot, so expansion
        /// stops after one level of root pairing.
        /// </summary>
        internal void addEntry(string incoming, string local, bool includeCommonRoot, bool includeMacOSVolumes = true, bool incomingAndLocalAreSameOS = false)
        {
            local = QuaviBex.IO.NormalizeDir(local,'|');
            incoming = QuaviBex.IO.NormalizeDir(incoming,'|');
            try
            {
                entries[incoming] = local;
            }
            catch (Exception)
            {
                try
                {
                    entries.Add(incoming, local);
                }
                catch(Exception e)//shouldn't happen, but sometimes might be possible if weird trigger happens
                {
                    LogError(e, "Adding folder dictionary entry: "+incoming+" -> "+local);
                }
            }

            if (includeMacOSVolumes)
            {
                // Example: "/Volumes/Work/proj" also adds "/Work/proj", and "/Work/proj" also adds
                // "/Volumes/Work/proj"; both map to the same local folder. A path with no '/'
                // counts as one segment and gets the prefix too.
                List<string> sFilepath = incoming.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if(sFilepath.Count > 0)
                {
                    //Add version without VOLUMES (for Locals)
                    if(sFilepath[0].Equals("volumes",StringComparison.OrdinalIgnoreCase))
                    {                        
                        sFilepath.RemoveAt(0);
                        string without = "/" + String.Join("/", sFilepath.ToArray());
                        addEntry(without, local, false, false);//no need for double Mac versions chck in here
                    }
                    else //add version WITH volumes (for macOs renders)
                    {
                        string s = "/Volumes/" + String.Join("/", sFilepath.ToArray());
                        addEntry(s, local, false, false);//no need for double Mac versions chck in here
                    }
                }
            }

            if (includeCommonRoot)
            {
                string incomingWinSplit = incoming;
                string localWinSplit = local;
                // Outside Windows the two paths swap roles before the common-root search. Unless
                // both sides share an OS, the roots found are swapped too, so the pair is added as
                // Win root to Mac root instead of Mac root to Win root.
                if (!Tools.IsOSWindows())//For Mac, the incoming is from Mac so we gotta invert both
                {
                    incomingWinSplit = local;
                    localWinSplit = incoming;
                }

                IO.CrossPlatformPaths cpp = IO.FindCommonPathMacAndWindows(localWinSplit, incomingWinSplit);
                // A pair is added only when the helper finds a non-blank common ending. The
                // recursive call passes includeMacOSVolumes through, so the root key can get its
                // /Volumes variant as well.
                if (string.IsNullOrWhiteSpace(cpp.CommonEnd) == false)
                {
                    string incomingMac = cpp.MacRoot;
                    string incomingWin = cpp.WinRoot;
                    //we need to add win/mac versions on both cases

                    if (!Tools.IsOSWindows() && !incomingAndLocalAreSameOS)
                    {
                        incomingMac = cpp.WinRoot;
                        incomingWin = cpp.MacRoot;
                    }
                    addEntry(incomingMac, incomingWin,
                        false, includeMacOSVolumes: includeMacOSVolumes);
                }
            }
        }

        internal void print()
        {
            Console.WriteLine("---Folder Dictionary---");
            foreach (var entry in entries)
                Console.WriteLine(entry.Key + " -> " + entry.Value);
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers that change it change this table.
        /// </summary>
        public Dictionary<string, string> getEntries()
        {
            return entries;
        }

        /// <summary>
        /// Checks each entry in enumeration order, trying the key as stored, as a local path and as
        /// a neutral path. Each form is compared three ways, case-insensitively: as is, with
        /// backslashes turned to '/', and with spaces and slashes trimmed from both ends. On a
        /// match, the prefix is swapped for the entry's value and the result goes through
        /// UriToLocalPath. Returns null when nothing matches.
        /// </summary>
        public string findLocalEquivalentInDictionary(string filepath)
        {
            foreach (KeyValuePair<string, string> kvPair in entries)
            {
                string[] possibleEntry = new string[]{ kvPair.Key, IO.UriToLocalPath(kvPair.Key), IO.UriToNeutralPath(kvPair.Key) };
                foreach (string q in possibleEntry) { 

                    string inputFolder = q;//could be Mac, but we're on a Windows PC. So it doesn't find it as Windows, then converte from Mac to Windows
                    string localFolder = filepath;
                    // Blank key forms and a blank path are skipped, so an empty key never matches
                    // every path.
                    if(String.IsNullOrWhiteSpace(inputFolder)|| string.IsNullOrWhiteSpace(localFolder))
                    {
                        continue;
                    }
                    if (localFolder.StartsWith(inputFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        string localized_BAD = TextTools.ReplaceStart(localFolder, inputFolder, kvPair.Value);
                        return IO.UriToLocalPath(localized_BAD);
                    }

                    inputFolder = inputFolder.Replace('\\', '/');
                    localFolder = localFolder.Replace('\\', '/');
                    if (localFolder.StartsWith(inputFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        string localized_BAD = TextTools.ReplaceStart(localFolder, inputFolder, kvPair.Value);
                        return IO.UriToLocalPath(localized_BAD);
                    }

                    inputFolder = inputFolder.Trim(new char[] { ' ', '/' });
                    localFolder = localFolder.Trim(new char[] { ' ', '/' });
                    // After trimming, a key made only of slashes becomes empty and is skipped.
                    if (inputFolder.Trim().Length > 0)
                        if (localFolder.StartsWith(inputFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            string localized_BAD = TextTools.ReplaceStart(localFolder, inputFolder, kvPair.Value);
                            // Removes the colon from ":\" or ":/" after the first two characters,
                            // keeping a leading drive, so "C:\A:\b" becomes "C:\A\b". It then
                            // normalizes the separators.
                            if (localized_BAD.Length > 2)
                            {
                                string bak = localized_BAD.Substring(2, localized_BAD.Length - 2);
                                string fwd = bak.Replace(":\\", "\\");
                                fwd = fwd.Replace(":/", "/");
                                localized_BAD = localized_BAD.Substring(0, 2) + fwd;
                                localized_BAD = IO.NormalizeDirSeparators(localized_BAD, '|');
                            }
                            return IO.UriToLocalPath(localized_BAD);
                        }
 
                }
            }
            return null;
        }
    }
}
