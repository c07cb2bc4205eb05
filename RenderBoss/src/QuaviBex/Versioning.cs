using System;
using System.Linq;

namespace QuaviBex
{
    public class Versioning
    {
        /// <summary>
        /// Checks two Major.Minor.Build revision strings and returns whichever is newer
        /// </summary>
        public static string GetLatestVersion(string optionA, string optionB)
        {
            if (CompareVersions(optionA, optionB) == -1) return optionB;
            return optionA;
        }
        /// <summary>
        /// Adds the value to the end of the version number, useful for incrementing by +1
        /// </summary>
        public static string ShiftRevision(string version, int increment)
        {
            if (string.IsNullOrEmpty(version)) return version;
            string[] parts = version.Split('.');
            if(parts.Length > 0) parts[parts.Length - 1] = (int.Parse(parts[parts.Length - 1]) + increment).ToString();

            return string.Join(".", parts);
        }
        /// <summary>
        /// Returns -2 if both are null.
        /// Returns -1 if a is lower, and 1 if b is lower, and 0 if they are the same
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            if (a == null && b == null) return -2;
            if (a == null) return -1;
            if (b == null) return 1;

            var partsA = a.Split('.').ToList();
            var partsB = b.Split('.').ToList();

            //Make sure shortest version has equal amount of sub-versions
            //With a maximum of 10 added sub-versions
            for (int i = 0; i < 10; i++)
            {
                if (partsA.Count < partsB.Count) partsA.Add("0");
                else if (partsA.Count > partsB.Count) partsB.Add("0");
                else
                {
                    break;
                }
            }

            //Loop through and look for the first sub-version that is larger/smaller
            for (int i = 0; i < partsA.Count; i++)
            {

                int lengthA = partsA[i].Length;
                if (partsB[i].Length > lengthA) lengthA = partsB[i].Length;

                //we compare the strings, rather than ints, we pad with 0s no difference using ints and strings,
                //but strings does not have a chance for an overflow
                partsA[i] = partsA[i].PadLeft(lengthA, '0');
                partsB[i] = partsB[i].PadLeft(lengthA, '0');

                var compare = string.Compare(partsA[i], partsB[i]);

                if (compare != 0) return compare;
            }

            //All are exactly the same! Shock!
            return 0;
        }
    }
}
