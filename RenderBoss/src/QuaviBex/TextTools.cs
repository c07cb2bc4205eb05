using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace QuaviBex
{
    /// <summary>
    /// Various tools for manipulating text
    /// </summary>
    public static class TextTools
    {
        /// <summary>
        /// Removes all non-alphanumeric characters, leaving nothing in their place
        /// </summary>
        public static string RemoveNonAlphanumericAndSymbols(this string original)
        {
            return ReplaceNonAlphanumericAndSymbols(original);
        }

        /// <summary>
        /// Replaces all non-alphanumeric characters with the given replacement, or removes them all if left empty
        /// </summary>
        public static string ReplaceNonAlphanumericAndSymbols(this string original, string toReplaceWith = "", bool removeSpaces = false)
        {
            string regex = @"[^ -zA-Z0-9]"; //default supports all symbols, and also keeps spaces.
            if (removeSpaces) regex = @"[^a-zA-Z0-9]"; //we remove all symbols and spaces.
            Regex rgx = new Regex(regex);
            string clean = rgx.Replace(original, toReplaceWith);

            clean = clean.Trim();

            return clean;
        }
        /// <summary>
        /// Removes repeated characters from a given string,
        /// taking each character from the given array, and repeating it
        /// </summary>
        public static string RemoveRepeated(string original, string[] characters)
        {
            foreach (string c in characters) original = RemoveRepeatedCharacters(original, c);

            return original;
        }
        /// <summary>
        /// Removes repeated versions of a given character
        /// </summary>
        public static string RemoveRepeatedCharacters(string original, string character)
        {
            string pattern = character + character;

            if (original.Contains(pattern)) return RemoveRepeatedCharacters(original.Replace(pattern, character), character);
            else return original.Replace(pattern, character);
        }
        /// <summary>
        /// Searches through the string until it finds the given character
        /// Then removes it, and everything after
        /// </summary>
        public static string RemoveTextAfter(string str, char c)
        {
            int pos = str.LastIndexOf(c);
            if (pos == -1 || pos > str.Length) return str;

            return str.Substring(0, pos);
        }
        /// <summary>
        /// Searches through the string until it finds the last given character
        /// Then removes everything before it, keeping the character itself
        /// </summary>
        public static string RemoveTextBeforeLast(string str, char c)
        {
            int pos = str.LastIndexOf(c);
            if (pos == -1 || pos > str.Length) return str;

            return str.Substring(pos);
        }
        /// <summary>
        /// Replaces text at the start of the string only
        /// </summary>
        internal static string ReplaceStart(string original, string textToReplace, string replacement)
        {
            if (original == null || textToReplace == null || replacement == null) return original;
            if (textToReplace.Length > original.Length) return replacement;

            string newText = original.Substring(textToReplace.Length);
            string combined = replacement + newText;

            return combined;
        }
        /// <summary>
        /// Encodes a string for use in a URL, using %20 for spaces. Unlike the standard encoding, it leaves the protocol and slashes alone
        /// </summary>
        public static string UrlEncode(string text)
        {
            int start = 0;
            if (text.StartsWith("http") && text.Length > 6) start = 6;      //we don't include the protocol and slashes in the encoding


            string first = text.Substring(0, start);
            string second = text.Substring(start);

            second = WebUtility.UrlEncode(second);

            second = second.Replace("+", "%20").Replace("%2F", "/");


            return first + second;
        }
        public static string UrlDecode(string text)
        {
            return WebUtility.UrlDecode(text);
        }



        /// <summary>
        /// Joins a list of objects with ToString's, with options to have a special separator before the last item
        /// </summary>
        public static string JoinAsSeries(List<string> series, string mainSeparator = ", ", string lastSeparator = " and ")
        {
            object[] objs = series.ToArray();
            return JoinAsSeries(objs, mainSeparator, lastSeparator);
        }
        public static string JoinAsSeries(object[] series, string mainSeparator = ", ", string lastSeparator = " and ")
        {
            if (series.Length == 0) return string.Empty;
            if (series.Length == 1) return series[0]?.ToString();

            string res = series[0]?.ToString();
            for (int i = 1; i < series.Length - 1; i++) res += mainSeparator + series[i]?.ToString();
            res += lastSeparator + series[series.Length - 1]?.ToString();

            return res;
        }
        /// <summary>
        /// Makes the first letter of the string capitalized, use after ToLower() to make sure nothing is messed up!
        /// </summary>
        public static string Capitalize(this string str)
        {
            return Capitalize(str, false);
        }
        /// <summary>
        /// Makes the first letter of the string capitalized
        /// Use after ToLower(), unless you set lowerCaseOthers to behave how you want
        /// </summary>
        public static string Capitalize(this string txt, bool lowerCaseOthers)
        {
            if (txt == null) return null;

            string str = "";

            if (txt.Length > 0) str = txt.Substring(0, 1).ToUpper();

            if (txt.Length > 1)
            {
                if (lowerCaseOthers) str += txt.Substring(1).ToLower();
                else str += txt.Substring(1);
            }

            return str;
        }
        public static string ExtractFromTag(string original, string tagToExtract)
        {
            int pos = original.IndexOf("<" + tagToExtract);

            if (pos == -1) return null;

            string sub = original.Substring(pos);
            string[] split = sub.Split(new char[] { '<', '>' });

            for (int i = 0; i < split.Length; i++)
            {
                if (split[i].StartsWith(tagToExtract) && i + 1 < split.Length) return split[i + 1];
            }

            return null;
        }
        public static string ExtractFromText(string original, string startText, string endText)
        {
            int pos = original.IndexOf(startText);

            if (pos == -1) return null;

            string sub = original.Substring(pos + startText.Length);

            int pos2 = sub.IndexOf(endText);
            if (pos2 >= 0) return sub.Substring(0, pos2);

            return sub;
        }
    }
}
