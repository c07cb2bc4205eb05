/*
 * Static string helpers: capitalizing, timestamp formatting, hex digests of ASCII text, and
 * pulling out the text inside a tag or between two markers. GetHash chooses MD5 or SHA-512 by
 * comparing its type argument with the hash constants on IO, and uses SHA-256 for any other value.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaviBex {
    public class Tools
    {

        public static Func<string, string> Log;

        public static string Capitalize(string str)
        {
            return Capitalize(str, false);
        }

        public static string Capitalize(string txt, bool lowerCaseOthers)
        {
            if (txt == null)
                return null;

            // Empty input gives an empty string. "hELLO" gives "HELLO", or "Hello" when
            // lowerCaseOthers is true.
            string formatted = "";
            if (txt.Length > 0)
            { // First to upper always
                formatted = txt.Substring(0, 1).ToUpper();
            }
            if (txt.Length > 1)
            {
                if (lowerCaseOthers)
                    formatted += txt.Substring(1).ToLower();
                else
                    formatted += txt.Substring(1);
            }

            return formatted;
        }


        public static string ZuluTime(DateTime dt)
        {
            // zzz writes the machine's local offset, such as "+02:00", after the time.
            return dt.ToString("yyyy-MM-dd HH:mm:ss zzz");
        }

        public static string NowZulu()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
        }

        public static string getMD5(string input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            // Characters outside ASCII become '?' before hashing.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // x2 gives two lowercase hex digits per byte: 32 characters for MD5.
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        public static string GetHash(string strData)
        {
            return GetHash(strData, IO.HASH_SHA256);
        }

        public static string GetHash(string strData, int type)
        {
            byte[] data = System.Text.Encoding.ASCII.GetBytes(strData);

            if (type == IO.HASH_MD5)
            {
                var md5CSP = MD5.Create();

                byte[] rv = md5CSP.ComputeHash(data);
                // This branch returns uppercase hex, unlike the other two: BitConverter gives
                // "AB-CD-..." and the dashes are removed.
                return BitConverter.ToString(rv).Replace("-", string.Empty);
            }
            else if (type == IO.HASH_SHA512)
            {

                var sha512 = new System.Security.Cryptography.SHA512Managed();
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha512.ComputeHash(data))
                    sb.Append(string.Format("{0:x2}", b));
                return sb.ToString();
            }
            else
            {
                // Any type other than the MD5 and SHA-512 constants ends here and gives 64
                // lowercase hex characters.
                var sha256CSP = new System.Security.Cryptography.SHA256Managed();
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha256CSP.ComputeHash(data))
                    sb.Append(string.Format("{0:x2}", b));
                return sb.ToString();
            }
        }

        public static string ExtractFromTag(string original, string tagToExtract)
        {
            var startAt = original.IndexOf("<" + tagToExtract);

            if (startAt == -1)
                return null;

            // Splitting on '<' and '>' turns "<name>Bob</name>" into "", "name", "Bob", "/name",
            // "", and the piece after the first one that starts with the tag name is returned:
            // "Bob".
            string[] parsedTags = original.Substring(startAt).Split(new Char[] { '<', '>' });
            for (int tt = 0; tt < parsedTags.Length; tt++)
            {
                // StartsWith also matches a longer tag name, so "name" accepts "<names>" and a tag
                // with attributes such as "<name id=1>".
                if (parsedTags[tt].StartsWith(tagToExtract) && (tt + 1) < parsedTags.Length)
                {
                    return parsedTags[tt + 1];
                }
            }
            return null;
        }

        public static string ExtractFromText(string original, string startText, string endText)
        {
            var startAt = original.IndexOf(startText);
            if (startAt == -1)
                return null;
            // A missing endText gives everything after startText, and a missing startText gives
            // null. Example: "a[b]c" with "[" and "]" gives "b".
            string remainder = original.Substring(startAt + startText.Length);
            int endAt = remainder.IndexOf(endText);
            if (endAt < 0)
                return remainder;
            else
                return remainder.Substring(0, endAt);
        }
    }
}
