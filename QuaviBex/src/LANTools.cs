/*
 * Looks up this machine's IPv4 addresses and sends one text message over TCP, returning the reply.
 * GetLocalIPv4 takes the first address that GetLocalIPv4Addresses reports, or null when there is
 * none.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuaviBex {
    public static class LANTools {
        public static string GetLocalIPv4() {
            var ips = GetLocalIPv4Addresses();
            if (ips.Length == 0)
                return null;
            return ips[0];
        }

        public static string[] GetLocalIPv4Addresses() {
            // Resolving the empty host name gives this machine's own addresses; only InterNetwork
            // (IPv4) entries are kept.
            var addrs = Array.FindAll(Dns.GetHostEntry(string.Empty).AddressList,
                a => a.AddressFamily == AddressFamily.InterNetwork);
            var ipList = new string[addrs.Length];
            for (var i = 0; i < addrs.Length; i++)
                ipList[i] = addrs[i].MapToIPv4().ToString();
            return ipList;
        }

        public static string SendTcpMessage(string ip, int port, string message) {
            return SendTcpMessage(ip, port, message, 5000);
        }

        public static string SendTcpMessage(string ip, int port, string message, int timeout) {
            // The TcpClient constructor connects at once, and the using closes the connection
            // after the one reply.
            using (var client = new TcpClient(ip, port)) {
                var nwStream = client.GetStream();
                client.SendTimeout = timeout;
                client.ReceiveTimeout = timeout;
                // The message is sent as ASCII, so characters outside ASCII go out as '?'.
                byte[] bytesToSend = ASCIIEncoding.ASCII.GetBytes(message);
                Console.WriteLine("Sending : " + message);
                nwStream.Write(bytesToSend, 0, bytesToSend.Length);

                //---read back the text---
                byte[] bytesToRead = new byte[client.ReceiveBufferSize];
                // Only one Read is made, so the reply is what arrived for that call, up to
                // ReceiveBufferSize bytes; a timeout throws an IOException.
                int bytesRead = nwStream.Read(bytesToRead, 0, client.ReceiveBufferSize);
                var response = Encoding.ASCII.GetString(bytesToRead, 0, bytesRead);
                Console.WriteLine("Received : " + response);
                return response;
            }
        }
    }
}
