/*
 * Orders dotted version strings segment by segment and derives new ones from them. CompareVersions
 * pads both strings to the same segment count and each segment pair to the same width with leading
 * zeros, then compares the segments as strings. GetLatestVersion picks by that result, and
 * ShiftRevision adds to the last segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviBex {
    public class Versioning
    {

        public static string GetLatestVersion(string optionA, string optionB)
        {
            // optionB wins only when the comparison is exactly -1. Any other result, including -2
            // for two nulls, returns optionA.
            if(CompareVersions(optionA, optionB) == -1)
                return optionB;
            return optionA;        

        }


        public static string ShiftRevision(string version, int increment)
        {

            // For example, "1.2.3" with increment 2 becomes "1.2.5". int.Parse throws if the last
            // segment is not an integer.
            if (string.IsNullOrEmpty(version))
                return version;
            var parts = version.Split('.');
            if (parts.Length > 0)
            {
                var lastNumber = int.Parse(parts[parts.Length - 1]);
                lastNumber += increment;
                parts[parts.Length - 1] = "" + lastNumber;
            }

            return String.Join(".", parts);
        }


        public static int CompareVersions(string a, string b)
        {
            // Two nulls give -2, and a single null sorts before any string.
            if (a == null && b == null)
                return -2;
            if (a == null)
                return -1;
            if (b == null)
                return 1;

            List<string> A = a.Split('.').ToList();
            List<string> B = b.Split('.').ToList();

            // Appends up to ten "0" segments to the shorter list, so "1.2" and "1.2.0" compare
            // equal.
            for (int pad = 0; pad < 10; pad++)
            {
                if (A.Count < B.Count)
                    A.Add("0");
                else if (A.Count > B.Count)
                    B.Add("0");
                else
                    break;
            }


            for (int i = 0; i < A.Count; i++)
            {
                var longestLength = A[i].Length;
                if (B[i].Length > longestLength)
                    longestLength = B[i].Length;

                // Zero padding makes string order follow numeric order: comparing "10" with "9"
                // becomes "10" against "09", so "1.10" is later than "1.9". The String.Compare
                // result of the first unequal segment is returned unchanged.
                A[i] = A[i].PadLeft(longestLength, '0');
                B[i] = B[i].PadLeft(longestLength, '0');

                var comparison = String.Compare(A[i], B[i]);
                if (comparison != 0)
                    return comparison;
            }

            return 0;
        }
    }
}
