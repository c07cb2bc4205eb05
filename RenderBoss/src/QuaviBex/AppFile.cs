/*
 * Describes an application file by name, folder and hash, and converts arrays of these to and from
 * "name;hash" text lines. Each static helper returns null for a null array.
 */
using System;

namespace QuaviBex
{
    public class AppFile
    {
        public string Name;
        public string Location;
        public string Hash;

        public AppFile(string file, string hash, string location)
        {
            this.Location = location;
            this.Name = file;
            this.Hash = hash;
        }

        /// <summary>
        /// Computes the hash by reading the file at Location through IO.GetFileChecksum.
        /// </summary>
        public AppFile(string file, string location)
        {
            this.Location = location;
            this.Name = file;
            this.Hash = IO.GetFileChecksum(IO.FileInFolder(location, file));
        }

        public string FullName()
        {
            return IO.FileInFolder(Location, Name);
        }

        public static string[] GetFileNameList(AppFile[] files)
        {
            if (files == null) return null;
            string[] result = new string[files.Length];
            for (int i = 0; i < files.Length; i++) result[i] = files[i].Name;
            return result;
        }

        public static AppFile[] ChangeFolder(AppFile[] files, string folder)
        {
            if (files == null) return null;
            // Changes the given objects in place and returns the same array.
            for (int i = 0; i < files.Length; i++) files[i].Location = folder;
            return files;
        }

        public static AppFile[] ConvertArrayFromString(string[] files, string folder)
        {
            if (files == null) return null;
            AppFile[] result = new AppFile[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                // A line "render.exe;abc" keeps the stored hash "abc". A line without ';' is
                // hashed from the file on disk in folder. Any parts after the second are ignored.
                var split = files[i].Split(';');
                if (split.Length > 1) result[i] = new AppFile(split[0], split[1], folder);
                else result[i] = new AppFile(files[i], folder);
            }
            return result;
        }

        public static string[] ConvertToSaveLines(AppFile[] files)
        {
            if (files == null) return null;
            string[] result = new string[files.Length];

            for (int i = 0; i < files.Length; i++)
                result[i] = files[i].Name + ";" + files[i].Hash;

            return result;
        }
    }
}
