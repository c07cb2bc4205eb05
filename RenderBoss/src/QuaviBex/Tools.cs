/*
 * Small static helpers shared across the program: size formatting, this machine's identity,
 * property copying by reflection, operating-system description, thread checks and string hashing.
 * ThisMachineID builds an ID from hardware and name values through DeviceIdBuilder and keeps the
 * last successful result in Id. ThisMachineRemote pairs that ID with the machine name. GetHash
 * turns text into a hex digest by the algorithm chosen through the IO constants.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows.Forms;
using System.Reflection;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Drawing.Imaging;
using System.Threading;
using DeviceId;
using RenderBoss;

namespace QuaviBex
{
    public static class Tools
    {
        /// <summary>
        /// Stores the last built device ID
        /// </summary>
        private static string Id = string.Empty;
        /// <summary>
        /// The function to call to print debug logs and information
        /// </summary>
        public static Func<string, string> Log;

        public static string MegabytesToHumanReadable(long mbs)
        {
            // For example, 5 MB becomes 5242880 bytes, which falls in the MB band and prints "5
            // MB".
            return BytesToHumanReadable(mbs * 1024 * 1024, 0);
        }
        /// <summary>
        /// Converts a byte to a human readable string
        /// </summary>
        public static string BytesToHumanReadable(long byteLength, int decimals = 0)
        {
            double length = byteLength;
            // Each band divides by the matching power of 1024 and rounds to decimals; values of
            // 1024^4 bytes and up are all shown in TB. The number is turned to text with the
            // current culture's formatting.
            if (length < 1024) return Math.Round(length, decimals) + " bytes";
            else if (length < Math.Pow(1024, 2)) return Math.Round(length / 1024, decimals) + " KB";
            else if (length < Math.Pow(1024, 3)) return Math.Round(length / Math.Pow(1024, 2), decimals) + " MB";
            else if (length < Math.Pow(1024, 4)) return Math.Round(length / Math.Pow(1024, 3), decimals) + " GB";
            else return Math.Round(length / Math.Pow(1024, 4), decimals) + " TB";
        }
        /// <summary>
        /// Returns a semi-unique machine ID for this device.
        /// </summary>
        public static string ThisMachineID()
        {
            try
            {
                // Combines machine name, MAC address, processor ID and motherboard serial. If any
                // step throws, Id keeps its previous value, which is empty until a build succeeds.
                Id = new DeviceIdBuilder()
                        .AddMachineName()
                        .AddMacAddress()
                    .AddProcessorId()
                    .AddMotherboardSerialNumber()
                    .ToString()
                ;
            }
            catch (Exception)
            {
            }

            return Id;
        }
        public static RemoteMachine ThisMachineRemote()
        {
            return new RemoteMachine(ThisMachineName(), ThisMachineID());
        }
        public static string ThisMachineName(bool lower = false)
        {
            string name = Environment.MachineName;

            if (lower) name = name.ToLower();
            
            return name;
        }
        /// <summary>
        /// Copies the values any properties of the same name and writable type from one object to another
        /// </summary>
        public static void CopyPropertiesT<T,TU>(this T source, TU dest, Func<Exception, string, bool, bool, string> log = null)
        {
            // Properties come from the static types T and TU, so properties that exist only on the
            // runtime type of source or dest are not copied.
            List<PropertyInfo> sourceProps = typeof(T)
                .GetProperties()
                .Where(x => x.CanRead)
                .ToList();
            List<PropertyInfo> destProps = typeof(TU).GetProperties()
                .Where(x => x.CanWrite)
                .ToList();

            foreach (PropertyInfo sourceProp in sourceProps)
            {
                // Matching is by exact, case-sensitive name, and the first writable destination
                // property with that name is used.
                if (destProps.Any(x => x.Name == sourceProp.Name))
                {
                    PropertyInfo targetProp = destProps.First(x => x.Name == sourceProp.Name);
                    if (targetProp.CanWrite)
                    {
                        try
                        {
                            object value = sourceProp.GetValue(source, null);

                            // A type mismatch or an indexed property makes this throw. The error
                            // goes to log when one is given, and copying goes on with the next
                            // property.
                            targetProp.SetValue(dest, value, null);
                        }
                        catch (Exception ex)
                        {
                            log?.Invoke(ex, "UNDIAGNOSED: Copying properties", true, true);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Gets the full name of this operating system, with full bit count
        /// </summary>
        internal static string GetOSFullName()
        {
            string osName = Environment.OSVersion.ToString();

            string bitCount = "x86";
            // Appends " (64-bits)" on a 64-bit OS and " (x86)" otherwise.
            if (Environment.Is64BitOperatingSystem) bitCount = "64-bits";

            osName += " (" + bitCount + ")";

            return osName;
        }
        /// <summary>
        /// Gets a short OS ID string
        /// </summary>
        public static string GetOSId()
        {
            return IsOSWindows() ? "win" : "mac";
        }
        /// <summary>
        /// Returns true if the operating system is a windows machine
        /// </summary>
        public static bool IsOSWindows()
        {
            // PlatformID names such as Win32NT contain "win", but Unix and MacOSX do not, so
            // GetOSId reports "mac" for every non-Windows platform.
            string name = Environment.OSVersion.Platform.ToString().ToLower();

            return name.Contains("win");
        }
        public static bool ThreadIsWorking(Thread thread)
        {
            if (thread == null) return false;

            return thread.IsAlive;
        }
        public static string GetHash(string strData)
        {
            return GetHash(strData, IO.HASH_SHA256);
        }
        public static string GetHash(string strData, int type)
        {
            // Characters outside ASCII are encoded as '?', so strings that differ only in such
            // characters hash alike.
            var message = Encoding.ASCII.GetBytes(strData);

            if (type == IO.HASH_MD5)
            {
                MD5 md5 = MD5.Create();

                var md5Bytes = md5.ComputeHash(message);
                // MD5 gives 32 uppercase hex characters; the SHA-512 and SHA-256 branches give 128
                // and 64 lowercase ones.
                string checksum = BitConverter.ToString(md5Bytes).Replace("-", String.Empty);
                return checksum;
            }
            else if(type == IO.HASH_SHA512)
            {
                SHA512Managed hasher = new SHA512Managed();
                string hex = "";
                var hashBytes = hasher.ComputeHash(message);
                foreach (byte x in hashBytes)
                {
                    hex += string.Format("{0:x2}", x);
                }
                return hex;
            }
            else
            {
                // Any type other than the MD5 and SHA-512 constants falls through to SHA-256.
                SHA256Managed hasher = new SHA256Managed();
                string hex = "";


                var hashBytes = hasher.ComputeHash(message);
                foreach (byte x in hashBytes)
                {
                    hex += string.Format("{0:x2}", x);
                }

                return hex;
            }
        }
    }
}
