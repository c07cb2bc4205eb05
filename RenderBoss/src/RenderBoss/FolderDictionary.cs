/*
 * Keeps one FolderDictionary_SingleMachine per source machine name, keyed by that name. The empty
 * key holds entries for any machine, which addEntry receives as "(any)". Entries map folder paths
 * seen from another machine to local folders. Lookups try the requested machine's table first,
 * then the empty-key table. The whole collection round-trips through JSON; file is set only by
 * load called without a source, so save needs that or an explicit destination.
 */
using QuaviBex;
using Newtonsoft.Json;
using RenderBoss;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenderBoss
{
    class FolderDictionary : SelfLogging
    {
        public const string FLAG_ANY_MACHINE = "(any)";

        public Dictionary<string, FolderDictionary_SingleMachine> allDictionaries { get; private set; } = new Dictionary<string, FolderDictionary_SingleMachine>();

        private string defaultFilepath
        {
            get
            {
                return IO.GetFilepathInAppFolder("folderDictionaryAllMachines.dict");
            }
        }
        internal System.IO.FileInfo file { get; private set; }
        
        /// <summary>
        /// Concatenates several Source Machine dictionaries into one big dictionary. Might overlap entries.
        /// </summary>
        /// <param name="machine">Gets filepaths from any machines file local equivalents</param>
        /// <returns></returns>
        internal Dictionary<string,string> getEntries(string machine, bool includeEntriesNotAssignedToAMachine = true, bool lowerCaseAllKeys = false)
        {
            Dictionary<string, string> entries = null;
            FolderDictionary_SingleMachine x;
            if(allDictionaries.TryGetValue(machine, out x))
            {
                if(machine.Length == 0)//this should only be done for general dictionaries (not for source-machine specific ones)
                {
                    return x.getEntries();
                }
                Dictionary<string, string> own = x.getEntries();
                entries = own == null ? null : new Dictionary<string, string>(own, own.Comparer);
            }
            if (includeEntriesNotAssignedToAMachine) {
                FolderDictionary_SingleMachine result;
                if (allDictionaries.TryGetValue("", out result))
                {
                        if (entries == null)
                            return result.getEntries();

                        foreach (KeyValuePair<string, string> e in result.getEntries())
                        {
                            try
                            {
                                if (!entries.ContainsKey(e.Key))
                                    entries.Add(e.Key, e.Value);
                            }
                            catch (Exception)
                            {
                                Log("Could not add entry '" + e.Key + "' -> '" + e.Value + "'. Possibly because it already exists from machine dictionary");
                            }
                        }
                    }
                }
            // Keys that become equal once lowercased make Add throw here.
            if (entries != null & lowerCaseAllKeys)
            {
                Dictionary<string, string> lEntries = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> e in entries)
                    lEntries.Add(e.Key.ToLower(), e.Value);
                return lEntries;
            }
            return entries;
        }

        /// <summary>
        /// Rebuilds the path one segment at a time, lowercased and ending in the path's first
        /// separator, and replaces the shortest prefix that is a key. Example: "D:\Proj\a.aep" with
        /// key "d:\proj\" mapped to "/Volumes/P/" tries "d:\", then matches "d:\proj\", giving
        /// "/Volumes/P/" + "a.aep". The value is prepended without adding a separator. A path with
        /// no match, or with no entries to search, comes back unchanged.
        /// </summary>
        public string getPathEquivalent(string machine, string path)
        {
            Dictionary<string, string> dict = getEntries(machine, true, true);

            if (dict == null || path == null)
                return path;

            char[] allSep = new char[] { '/', '\\' };
            char separator = '/';
            
            int idxSep = path.IndexOfAny(allSep);
            if(idxSep >= 0)
            {
                separator = path[idxSep];
            }
            
            string[] paths = path.Split(allSep);
            string progressive = "";
            int i = 0;
            foreach (string p in paths){
                i++;
                progressive += p.ToLower() + separator;
                string result;
                if (dict.TryGetValue(progressive, out result))
                {
                    string r = result;
                    string rest = String.Join(
                        String.Format("{0}", separator), paths, i, paths.Length - i);
                    r = r + rest;
                    return r;
                }
            }
            return path;
        }
    
        /// <summary>
        /// Returns a new map without the table named after this computer, compared
        /// case-insensitively; the input map is left as it is.
        /// </summary>
        public Dictionary<string, FolderDictionary_SingleMachine> removeEntriesFromThisMachine(Dictionary<string, FolderDictionary_SingleMachine> dictionaries)
        {
            Dictionary<string, FolderDictionary_SingleMachine> newDictionaries = new Dictionary<string, FolderDictionary_SingleMachine>();
            foreach (var dict in dictionaries)
            {
                if (Environment.MachineName.Equals(dict.Key, StringComparison.OrdinalIgnoreCase))
                {

                }
                else
                    newDictionaries.Add(dict.Key, dict.Value);
            }
            return newDictionaries;


        }
        public string exportAllDictionariesToJson()
        {
            if (allDictionaries == null)
            {
                return "{}";
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(allDictionaries);
        }

        /// <summary>
        /// Replaces the whole collection, dropping every table not in the JSON. With removeSelf,
        /// this machine's own table is left out of the imported set.
        /// </summary>
        public void importAndReplaceFromJson(string json, bool removeSelf = false)
        {
            Dictionary<string, FolderDictionary_SingleMachine> newDictionaries =
             Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, FolderDictionary_SingleMachine>>(json);
            if (removeSelf)
            {
                newDictionaries = removeEntriesFromThisMachine(newDictionaries);
            }
            allDictionaries = newDictionaries;
        }
        /// <summary>
        /// Tables for machines already present get the incoming entries added, with matching keys
        /// overwritten. New machines are added as the deserialized objects themselves.
        /// </summary>
        public void importAndMergeFromJson(string json, bool removeSelf = false)
        {
            
            Dictionary<string, FolderDictionary_SingleMachine> newDictionaries =
                Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, FolderDictionary_SingleMachine>>(json);
            if (removeSelf)
            {
                newDictionaries = removeEntriesFromThisMachine(newDictionaries);
            }
            foreach (var newMachine in newDictionaries)
            {
                FolderDictionary_SingleMachine oldDictionaryForMachine;
                if (allDictionaries.TryGetValue(newMachine.Key, out oldDictionaryForMachine))
                {
                    oldDictionaryForMachine.addEntries(newMachine.Value.entries);
                }
                else//machine doesn't exist in old dictionary. Add it
                {
                    allDictionaries.Add(newMachine.Key, newMachine.Value);
                }
            }


        }

        /// <summary>
        /// Writes to destination, or else to file. Returns false only when there is nothing to
        /// serialize.
        /// </summary>
        internal bool save(System.IO.FileInfo destination = null)
        {
            if (allDictionaries == null) return false;
            if (destination == null) destination = file;
            var json = exportAllDictionariesToJson();
            if (json == null) return false;
            IO.TryWriteToFile(destination.FullName, json);
            return true;
        }

        /// <summary>
        /// Tries three spellings of the path in turn: as given, as a URL-decoded JS path, and as a
        /// URI turned into a local path. For each spelling it asks the machine's table and then the
        /// general table, and the first non-null answer wins. The general fallback is skipped for
        /// an empty machine name, whose table is already the general one. Otherwise the fallback
        /// creates a general table if none exists.
        /// </summary>
        public string findLocalEquivalentInDictionary(string filepath, string machine = "", bool alsoSearchGeneralEntries = true)
        {
            List<string> pathVariations = new List<string>
            {
                filepath,
                TextTools.UrlDecode(IO.WindowsPathToJsPath(filepath)),
                IO.UriToLocalPath(filepath)
            };
            foreach(var pV in pathVariations) { 

                FolderDictionary_SingleMachine source;
                if (allDictionaries.TryGetValue(machine, out source))
                {
                    string reply = source.findLocalEquivalentInDictionary(pV);
                    if (reply != null)
                    {
                        return reply;
                    }

                }
                if(alsoSearchGeneralEntries && machine.Length>0)
                {
                    //try to find in table "all machines"
                    var x = getDictionaryForAnyMachine();
                    string generalReply = x?.findLocalEquivalentInDictionary(pV);
                    if (generalReply != null)
                        return generalReply;
                }
            
            }
            return null;
        }
    
        /// <summary>
        /// Picks the source in this order: the argument, then file, then the default path, which is
        /// also remembered as file. Refresh makes Exists reflect the disk right now. Returns false
        /// if the file is missing or unreadable.
        /// </summary>
        internal bool load(System.IO.FileInfo source = null, bool mergeEntries = false)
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
                if (mergeEntries)
                    importAndMergeFromJson(raw);
                else
                    importAndReplaceFromJson(raw);
                return true;
            }
            return false;
        }

        /// <summary>
        /// On first use, creates the general table by loading "folder.dict" from the app folder if
        /// it is present, then deleting that file. Those entries then exist only in this collection
        /// until it is saved.
        /// </summary>
        public FolderDictionary_SingleMachine getDictionaryForAnyMachine()
        {
            if (allDictionaries == null) allDictionaries = new Dictionary<string, FolderDictionary_SingleMachine>();
            FolderDictionary_SingleMachine result;
            if (allDictionaries.TryGetValue("", out result))
            {
                return result;
            }
            FolderDictionary_SingleMachine newDict = new FolderDictionary_SingleMachine("", loadNow: true);
            newDict.file.Delete();
            allDictionaries?.Add("", newDict);
            return newDict;
        }
        /// <summary>
        /// Blank folders are ignored, and "(any)" maps to the empty key. Unless forceCreate is set,
        /// the incoming folder is first removed from the old machine's table. When the machine
        /// changes, the common-root and /Volumes variants are not generated, so moving an entry
        /// from machine A to B adds only the plain mapping to B.
        /// </summary>
        public void addEntry(string newSourceMachine, string oldSourceMachine, string incomingFolder, string localEquivalentFolder, bool includeCommonRoot, bool includeMacOSVolumes, bool forceCreate = false, bool incomingAndLocalAreSameOS = false)
        {
            if(string.IsNullOrWhiteSpace(incomingFolder) || string.IsNullOrWhiteSpace(localEquivalentFolder))
                return;
            if (newSourceMachine.Equals(FLAG_ANY_MACHINE))
                newSourceMachine = "";
            if (oldSourceMachine.Equals(FLAG_ANY_MACHINE))
                oldSourceMachine = "";

            bool machineChanged = newSourceMachine.Equals(oldSourceMachine) == false && forceCreate == false;
            if (!forceCreate)
            {
                FolderDictionary_SingleMachine oldDic;
                if (allDictionaries.TryGetValue(oldSourceMachine, out oldDic))
                {
                    oldDic.remove(incomingFolder);
                }
            }
            
            FolderDictionary_SingleMachine fDic;
            if (allDictionaries.TryGetValue(newSourceMachine, out fDic))
            {// machine exists, so we just worry of filepaths inside of it
                fDic.addEntry(incomingFolder, localEquivalentFolder, includeCommonRoot && !machineChanged, includeMacOSVolumes && !machineChanged, incomingAndLocalAreSameOS);
            }
            else
            {
                // New tables are created without loading a file, so their file stays null.
                FolderDictionary_SingleMachine fDicNew = new FolderDictionary_SingleMachine(newSourceMachine);
                fDicNew.addEntry(incomingFolder, localEquivalentFolder, includeCommonRoot && !machineChanged, includeMacOSVolumes && !machineChanged, incomingAndLocalAreSameOS);
                allDictionaries.Add(newSourceMachine, fDicNew);
            }
        }
        public void remove(string machine, string incomingPath)
        {
            FolderDictionary_SingleMachine singleMachine;
            if (allDictionaries.TryGetValue(machine, out singleMachine))
            {
                singleMachine.remove(incomingPath);
            }
        }
        public void clear()
        {
            allDictionaries.Clear();
        }
        public FolderDictionary()
        {
        }
    }



 
}
