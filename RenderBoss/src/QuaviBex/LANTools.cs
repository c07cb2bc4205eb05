/*
 * Helpers for networked paths and for this machine's network identity and reachability. UNCPath
 * and IsNetworked work on file paths, using the registry's mapped-drive entries and drive types.
 * The IPv4 and MAC helpers read the local DNS entry and the network interfaces, and GetMacAddress
 * does the formatting for both the listing and the array. The ping helpers all go through Ping,
 * which returns null instead of throwing unless told otherwise, and they reduce its reply to a
 * round-trip time or -1. SendTcpMessage does one request-and-reply exchange over a new TCP
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using RenderBoss;

namespace QuaviBex
{
    public static class LANTools
    {
        public static string UNCPath(string path)
        {
          // Expects a non-empty path, since path[0] is read. Paths already starting with \\ are
          // returned unchanged.
          if (!(path.StartsWith(@"\\")))
          {
            // Mapped drives are looked up under HKCU\Network by drive letter. With RemotePath
            // "\\srv\share", the path "Z:\jobs\a.txt" drops its first two characters and becomes
            // "\\srv\share\jobs\a.txt". With no such key, the path is returned as given.
            using(var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Network\" + path[0]))
            {
                if (key != null)
                    return key.GetValue("RemotePath").ToString() + path.Remove(0, 2);
            }
          }
          return path;
        }
        internal static bool IsNetworked(string path)
        {
            if (path == null) return false;

            DirectoryInfo folder = null;
            try
            {
                // For a file path this yields its folder, and for a directory path it yields the
                // parent. A path that can't be parsed leaves folder null for the DirectoryInfo
                // fallback below.
                FileInfo fileInfo = new FileInfo(path);
                folder = fileInfo.Directory;
            }
            catch(Exception) {}

            try
            {
                if (folder == null)
                    folder = new DirectoryInfo(path);

                // A folder that doesn't exist, or that can't be checked, counts as not networked.
                if (!folder.Exists) return false;
            }
            catch (Exception)
            {
                // folder doesn't exist...
                return false;
            }

            try
            {
                DriveInfo driveInfo = new DriveInfo(folder.Root.FullName);
                return driveInfo.DriveType.ToString().Equals("Network");
            }
            catch (Exception)
            {
                // When DriveInfo can't be built for the root, a path starting with \\ is still
                // treated as networked.
                if (folder.FullName.StartsWith("\\\\")) return true;
                return false;
            }
        }
        public static string GetLocalIPv4()
        {
            string[] localIPv4Addresses = GetLocalIPv4Addresses();
            return localIPv4Addresses.Length > 0 ? localIPv4Addresses[0] : null;
        }
        public static string[] GetLocalIPv4Addresses()
        {
            // Resolves this host's own name and keeps only IPv4 addresses, in the order DNS lists
            // them. GetLocalIPv4 takes the first of these, or null when there is none.
            IPAddress[] addresses = Array.FindAll(Dns.GetHostEntry(string.Empty).AddressList,
                            a => a.AddressFamily == AddressFamily.InterNetwork);
            string[] output = new string[addresses.Length];
            for (int i = 0; i < addresses.Length; i++) output[i] = addresses[i].MapToIPv4().ToString();
            return output;
        }
        public static void ShowNetworkInterfaces()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            if (interfaces == null || interfaces.Length < 1)
            {
                Console.WriteLine("  No network interfaces found.");
                return;
            }
            Console.WriteLine("  Number of interfaces .................... : {0}", interfaces.Length);
            foreach (NetworkInterface adapter in interfaces)
            {
                string mac = GetMacAddress(adapter);
                Console.WriteLine(String.Format("{0} Name: {1} Type: {2} MAC:{3}", adapter.Description, adapter.Name, adapter.NetworkInterfaceType, mac));
            }
        }
        public static string[] GetAllMacAddresses()
        {
          NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
          if (interfaces == null || interfaces.Length < 1)
          {
            return new string[0];
          }
          List<string> addresses = new List<string>();
          foreach (NetworkInterface adapter in interfaces)
          {
            string mac = GetMacAddress(adapter);
            if (!string.IsNullOrWhiteSpace(mac)) addresses.Add(mac);
          }
          return addresses.ToArray();
        }
        public static string GetMacAddress(NetworkInterface adapter)
        {
            PhysicalAddress Address = adapter.GetPhysicalAddress();
            byte[] bytes = Address.GetAddressBytes();
            string mac = String.Empty;
            // Bytes become uppercase hex pairs joined by dashes, so {0x00, 0x1A, 0x2B} gives
            // "00-1A-2B". An adapter with no address gives an empty string, which
            // GetAllMacAddresses skips.
            for (int i = 0; i < bytes.Length; i++)
            {
                mac += bytes[i].ToString("X2");
                if (i != bytes.Length - 1)
                {
                    mac += "-";
                }
            }
            return mac;
        }
        public static int PingRoundtripWithIPValidation(string hostUri, string ip, int portNumber = 8055)
        {
          PingReply reply = Ping(hostUri, portNumber);
          // This check runs after the ping, so this machine's own name always yields 0 whatever
          // the reply was.
          if (hostUri.Equals(Tools.ThisMachineName(false), StringComparison.OrdinalIgnoreCase)) return 0;
          var returnedIp = reply?.Address?.ToString();
          if (returnedIp == null) return -1;
          // The reply's address must equal ip exactly as text, so a name that now resolves to
          // another address counts as unreachable.
          if (!returnedIp.Equals(ip)) return -1;
          if (reply.Status == IPStatus.Success) return (int)reply.RoundtripTime;
          return -1;
        }
        public static int PingRoundtrip(string hostUri, int portNumber = 8055)
        {
          PingReply reply = Ping(hostUri, portNumber);
          if (reply == null) return -1;
          if (reply.Status == IPStatus.Success) return (int)reply.RoundtripTime;
          return -1;
        }

        public static PingReply Ping(string hostUri, int portNumber = 8055, bool throwException = false)
        {
          try
          {
            PingOptions pingOptions = new PingOptions();
            Ping ping = new Ping();
            pingOptions.DontFragment = true;
            // Sends a 32-byte ASCII payload with fragmentation disabled and waits at most 120 ms.
            // A timeout comes back as a reply with a non-success status, not as null.
            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            int timeout = 120;
            PingReply reply = ping.Send(hostUri, timeout, buffer, pingOptions);
            return reply;
          }
          catch (PingException pe)
          {
            if (pe?.InnerException?.GetType().Equals(typeof(SocketException)) == true)
            {
              return null;
            }
            return null;
          }
          catch(Exception ex)
          {
            // Other failures are logged, with the inner exception logged separately, and return
            // null unless throwException is set.
            if (throwException) throw ex;
            var innerException = ex?.InnerException;
            string errorString = $"Couldn't ping '{hostUri}': {ex?.Message}";
            if (innerException != null) errorString += $" ({innerException.Message})";
            Logger.LogError(ex, "Pinging " + hostUri, true, false);
            if (innerException != null) Logger.LogError(innerException, "Pinging " + hostUri + " (inner)", true, false);
            return null;
          }
        }
    
        public static string SendTcpMessage(string ip, string message, int port = 8055, int timeout = 5000)
        {
            // The constructor connects at once, so the timeouts set below cover only sending and
            // receiving.
            using (TcpClient client = new TcpClient(ip, port))
            {
                NetworkStream nwStream = client.GetStream();
                client.SendTimeout = timeout;
                client.ReceiveTimeout = timeout;
                byte[] bytesToSend = System.Text.Encoding.ASCII.GetBytes(message);

                // Send the message to the connected TcpServer. 
                nwStream.Write(bytesToSend, 0, bytesToSend.Length);

                // Buffer to store the response bytes.
                byte[] bytes = new byte[client.ReceiveBufferSize];

                // Read the first batch of the TcpServer response bytes.
                int bytesRead = nwStream.Read(bytes, 0, client.ReceiveBufferSize);
                // Only the first Read is decoded, up to ReceiveBufferSize bytes, so a reply
                // arriving in several pieces is cut to what came first.
                string data = Encoding.ASCII.GetString(bytes, 0, bytesRead);

                return data;
            }
        }
    }
}
