/*
 * Keeps a capped list of folder paths in a text file, one path per line. Until retrieve or getAll
 * loads the file, exists and addEntry work on the file directly. After loading, they work on the
 * list, and each add rewrites the whole file. addFolder records a folder with all of its
 * ancestors, and duplicates are rejected case-insensitively in both modes.
 */
using QuaviBex;
using RenderBoss;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class FolderCache
{
    private string file;
    /// <summary>
    /// Caps only the in-memory list; lines appended while the list is not loaded are never trimmed.
    /// </summary>
    public int maxEntries = 100;

    /// <summary>
    /// Null means the file has not been loaded, so reads and writes use the file directly; clear
    /// returns to this state.
    /// </summary>
    private List<string> entries = null;

    public FolderCache(string f)
    {
        file = f;
    }

    public void addFolder(string folder)
    {                
        addEntry(folder);
        addFromFile(folder);
    }

    /// <summary>
    /// Adds every ancestor folder of the path, nearest first, each ending in a backslash. For
    /// "C:/Renders/Shot1/frame.exr" it adds "C:\Renders\Shot1\", then "C:\Renders\", then "C:\",
    /// and stops when the next prefix is empty. The path itself is never added, with or without a
    /// trailing separator, because an empty last segment is skipped.
    /// </summary>
    public void addFromFile(string filename)
    {
        if (filename == null) return;

        filename = filename.Replace("/", @"\");
        string[] split = filename.Split('\\');
        for(int i = split.Length - 1; i >= 0; i--)
        {
            if(split[i].Trim().Length > 0)
            {
                string next = "";
                for (int j = 0; j < i; j++) next += split[j] + @"\";

                if (next.Trim(new char[] { '\\', ' ' }).Length <= 1) return;

                addEntry(next);
            }
        }
    }

    public void clear()
    {
        if (this.entries != null) this.entries.Clear();
        this.entries = null;
    }

    public void addEntry(string entry)
    {
        if (entry == null) return;
        if (entry.Trim().Length == 0) return;

        if (exists(entry)) return;

        if (entries == null)
        {
            File.AppendAllLines(file, new string[] { entry });
            return;
        }

        
        entries.Add(entry);

        // When the list grows past maxEntries, the oldest entry at index 0 is dropped before the
        // file is rewritten.
        if (entries.Count > maxEntries) entries.RemoveAt(0);

        File.WriteAllLines(file, entries.ToArray());
    }

    public bool exists(string folder)
    {
        if(entries == null)
        {
            if (!File.Exists(file)) return false;

            FileStream Fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            StreamReader fileReader = new StreamReader(Fs);
            while (!fileReader.EndOfStream)
            {
                string i = fileReader.ReadLine();
                if(i.Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        fileReader.Close();
                        Fs.Close();
                        return true;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "Closing reader and FS in FolderCache.Exists (1)", silent: true, stopApp: false);
                        continue;                     
                    }                    
                }
            }

            try
            {
                fileReader.Close();
                Fs.Close();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Closing reader and fs in FolderCache.Exists (2)", silent: true, stopApp: false);
            }
        }
        else
        {
            foreach(var i in entries)
            {
                if(i.Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public void retrieve()
    {
        entries = new List<string>();
        entries.AddRange(File.ReadAllLines(file));        
    }

    public List<string> getAll()
    {
        // A loaded list that is empty is also read again from the file.
        if (entries == null) retrieve();
        else if (entries.Count == 0) retrieve();

        return entries;
    }
}
