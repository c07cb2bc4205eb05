/*
 * Static helpers that format dates, times and durations as strings, plus a clock correction
 * measured against a remote time service. FindOffset stores the difference between server time and
 * local UTC in the shared Offset field. NowWithOffset and NowZulu(true) subtract that field from
 * the local clock, so until FindOffset has run they use a zero offset. The duration formatters
 * split a second count into days, hours, minutes and seconds and lay them out in one of several
 * formats.
 */
using System;
using System.Diagnostics;

namespace QuaviBex
{
    public static class DateTimeTools
    {
        /// <summary>
        /// Server time minus local UTC time, as measured by FindOffset. It is zero before
        /// FindOffset runs and after a failed check.
        /// </summary>
        public static TimeSpan Offset = new TimeSpan(0);
        /// <summary>
        /// Whole seconds since the Unix epoch; the int cast drops the fraction.
        /// </summary>
        public static int UnixTime()
        {
            return (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static DateTime FromUnixTime(long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1);
            epoch = epoch.AddMilliseconds(unixTime);
            var dt = epoch.ToLocalTime();
            return dt;
        }
        /// <summary>
        /// Month first, on a 12-hour clock with an AM/PM designator and three-digit milliseconds.
        /// </summary>
        public static String ToStringWithMillis(DateTime dateValue)
        {
            return dateValue.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
        }

        public static string GetBareDate(string separator = "")
        {
            return GetBareDate(DateTime.Now, separator);
        }


        /// <summary>
        /// Joins year, month and day with separator: yyyyMMdd by default, or yyyy-MM-dd when "-" is
        /// passed.
        /// </summary>
        public static string GetBareDate(DateTime datetime, string separator = "")
        {
            return datetime.ToString("yyyy" + separator + "MM" + separator + "dd");
        }


        public static string GetBareTime(string separator = "")
        {
            return GetBareTime(DateTime.Now, separator);
        }


        /// <summary>
        /// DateTime.MinValue is taken as "not given" and replaced by the current time. The hour
        /// uses the 24-hour clock.
        /// </summary>
        public static string GetBareTime(DateTime datetime, string separator = "")
        {
            if (datetime == DateTime.MinValue) datetime = DateTime.Now;
            return datetime.ToString("HH" + separator + "mm" + separator + "ss");
        }


        /// <summary>
        /// Produces yyyyMMdd_HHmmss with the default separator; the date and time parts themselves
        /// get no inner separators.
        /// </summary>
        public static string GetBareDateTime(DateTime datetime, string separator = "_")
        {
            return GetBareDate(datetime, "") + separator + GetBareTime(datetime, "");
        }


        public static string GetBareDateTime()
        {
            return GetBareDate("") + "_" + GetBareTime("");
        }
        /// <summary>
        /// dt is printed as given, with no conversion to UTC: yyyy-MM-dd HH:mm:ss followed by the
        /// local UTC offset such as +02:00.
        /// </summary>
        public static string ZuluTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss zzz");
        }

        /// <summary>
        /// Corrects the local clock by subtracting Offset; with the zero default it equals
        /// DateTime.Now.
        /// </summary>
        public static DateTime NowWithOffset()
        {
            return DateTime.Now - DateTimeTools.Offset;
        }

        public static string NowZulu(bool useOffset = false)
        {
            DateTime dt = DateTime.Now;
            if (useOffset)
            {
                TimeSpan offset = DateTimeTools.Offset;
                dt -= offset;
            }
            return ZuluTime(dt);
        }

        /// <summary>
        /// Returns the seconds since the first process found with that name started, or 0 when none
        /// is running. Every Process object returned is disposed in the finally block, including
        /// when an exception is thrown.
        /// </summary>
        public static double SecsProcessHasBeenRunning(string name)
        {
            Process[] RemoteDesktop = Process.GetProcessesByName(name);
            try
            {
                if (RemoteDesktop.Length == 0) return 0;
                Process process = RemoteDesktop[0];
                return (DateTime.Now - process.StartTime).TotalSeconds;
            }
            finally
            {
                foreach (Process p in RemoteDesktop) p.Dispose();
            }
        }

        /// <summary>
        /// The reply is trimmed of spaces and double quotes before parsing. Any download or parse
        /// failure resets Offset to zero instead of throwing.
        /// </summary>
        internal static TimeSpan FindOffset()
        {
            string dt = "NOTHING";

            try
            {
                dt = WebTools.Get(WebTools.WebAddress("https://time-service.example/api/Now?code=YOUR_TIME_FUNCTION_KEY")).Trim(' ', '\"');
                DateTime serverTime = DateTime.Parse(dt);
                // Positive when the server clock is ahead of this machine's UTC clock.
                Offset = serverTime - DateTime.UtcNow;
            }
            catch (Exception )
            {
                Offset = new TimeSpan(0);
            }
            return Offset;
        }


        /// <summary>
        /// Adds hour and minute parts only as needed: 3725 gives "01:02:05", 125 gives "02:05" and
        /// 45 gives "45 seconds". Hours are not capped, so 90000 gives "25:00:00".
        /// </summary>
        public static string GetStringFromSeconds(int seconds)
        {
            string time = "";

            int hours = 0;
            int minutes = 0;

            if (seconds >= 3600)
            {
                hours = seconds / 3600;
                seconds -= 3600 * hours;
            }
            if (seconds >= 60)
            {
                minutes = seconds / 60;
                seconds -= 60 * minutes;
            }

            if (hours > 0)
                time += (hours.ToString().PadLeft(2, '0')) + ":" + (minutes.ToString().PadLeft(2, '0')) + ":" + (seconds.ToString().PadLeft(2, '0'));
            else if (minutes > 0)
                time += (minutes.ToString().PadLeft(2, '0')) + ":" + (seconds.ToString().PadLeft(2, '0'));
            else
                time += seconds.ToString()+" seconds";

            return time;
        }


        public static string SecondsToHumanReadable(long seconds)
        {
            return SecondsToHumanReadable(seconds, 0);
        }


        public static string MillisToHumanReadable(long millis)
        {
            return SecondsToHumanReadable((int) (millis / 1000), 0);
        }

        public static string SecondsToHumanReadable(double seconds, int formatLength)
        {
            return SecondsToHumanReadable((long) seconds, formatLength);
        }

        /// <summary>
        /// formatLength 0 gives a colon layout, 1 a short-unit layout and any other value
        /// spelled-out units. For 90061 seconds (1 day, 1 hour, 1 minute, 1 second) they give
        /// "01:01:01:01", "1d 1hr 1min 1s" and "1 day 1 hour 1 minute 1 second".
        /// </summary>
        public static string SecondsToHumanReadable(long seconds, int formatLength)
        {
            int days = (int)(seconds / (24 * 60 * 60));
            if (seconds < (24 * 60 * 60))
                days = 0;
            // The cast binds before the division, so each step is integer division on what remains
            // after the larger units are removed.
            int hours = (int)(seconds - days * (24 * 60 * 60)) / (60 * 60);
            if (seconds < (60 * 60))
                hours = 0;
            int min = (int)(seconds - days * (24 * 60 * 60) - hours * (60 * 60)) / 60;
            if (seconds < 60)
                min = 0;
            int sec = (int)(seconds - days * (24 * 60 * 60) - hours * (60 * 60) - min * 60);

            string s = "";
            switch (formatLength)
            {
                // Minutes and seconds are always shown; hours appear when nonzero or when days are
                // shown. So 59 gives "00:59" and 3600 gives "01:00:00".
                case 0:
                    if (days > 0)
                        s += days.ToString().PadLeft(2, '0') + ":";
                    if (hours > 0 || days > 0)
                        s += hours.ToString().PadLeft(2, '0') + ":";
                    s += min.ToString().PadLeft(2, '0') + ":";
                    s += sec.ToString().PadLeft(2, '0');
                    break;
                // Zero parts are dropped, so 3600 gives "1hr" and 0 gives an empty string.
                case 1:
                    if (days > 0)
                        s += days.ToString() + "d ";
                    if (hours > 0)
                        s += hours.ToString() + "hr ";
                    if (min > 0)
                        s += min.ToString() + "min ";
                    if (sec > 0)
                        s += sec.ToString() + "s";
                    break;
                // Singular or plural unit names are chosen for each part. A zero input also yields
                // an empty string here.
                default:
                    if (days > 1)
                        s += days.ToString() + " days ";
                    else if (days == 1)
                        s += days.ToString() + " day ";
                    if (hours > 1)
                        s += hours.ToString() + " hours ";
                    else if (hours == 1)
                        s += hours.ToString() + " hour ";
                    if (min > 1)
                        s += min.ToString() + " minutes ";
                    else if (min == 1)
                        s += min.ToString() + " minute ";
                    if (sec > 1)
                        s += sec.ToString() + " seconds";
                    else if (sec == 1)
                        s += sec.ToString() + " second";
                    break;
            }
            // Trim removes the trailing space left by the short and spelled-out layouts.
            return s.Trim();
        }
    }
}
