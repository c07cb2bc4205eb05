/*
 * Collects text lines and joins them in ToString, putting the prefix and four spaces at the start
 * of every line after the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenderBoss
{
    public class LocalLogger
    {
        List<string> Lines = new List<string>();
        string prefix = string.Empty;
        public LocalLogger()
        {

        }
        public LocalLogger(string prefix)
        {
            this.prefix = prefix;
        }
        public void Add(string line)
        {
            Lines.Add(line);
        }
        public void AddRange(string[] lines)
        {
            if (lines != null)
                Lines.AddRange(lines);
        }
        public override string ToString()
        {
            string e = "";
            try
            {
                // For example, lines "a" and "b" with prefix ">" give "a", a newline, then ">
                // b"; no lines give "".
                e = string.Join("\n" + prefix + "    ", Lines.ToArray());
            }
            catch (Exception)
            {

            }
            return e;
        }
    }
}
