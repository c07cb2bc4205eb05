using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using QuaviBex;

namespace RenderBoss
{
    /// <summary>
    /// A connection to another machine's TCP server (port 8055), or to the Web Communications Server, which relays packets
    /// between the connected machines of one licence key. The wire format is TcpClientHandler's: one JSON object per line.
    /// The first packet is an Auth packet (this machine, and the key for the server), which the other side answers; after
    /// that each packet sent is answered with a RemoteResponse, and packets from the other side go to onMessage.
    /// </summary>
    public class BossCommClient : SelfLogging
    {
        /// <summary>Port of the Web Communications Server, on the host of its web address</summary>
        internal const int CommServerPort = 8056;
        private const string CommServerAddress = "https://comms.example/";
        private const int ResponseTimeoutMs = 5000;

        public string Name;
        public string hostAddress;
        public string serverKey;

        private TcpClient socket;
        private RenderMachine machine; // set when connected to a machine, null for the Web Communications Server
        private Func<string, string> onMessage;
        private readonly Dictionary<string, Func<string, string>> pendingResponses = new Dictionary<string, Func<string, string>>();
        private bool connected = false;

        public BossCommClient(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The key this machine shows the Web Communications Server and puts in its packets: the licence's e-mail and key.
        /// Null without a licence key.
        /// </summary>
        public static string GetFullKey(License license)
        {
            if (string.IsNullOrWhiteSpace(license?.key)) return null;
            return license.email + ":" + license.key;
        }

        /// <summary>
        /// The IPv4 address of domain (by default the host of the Web Communications Server's address), or null.
        /// </summary>
        public static string GetIPForDomain(string domain = null)
        {
            if (domain == null) domain = new Uri(WebTools.WebAddress(CommServerAddress)).Host;
            try { return Dns.GetHostAddresses(domain).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString(); }
            catch (Exception) { return null; }
        }

        public bool isConnected() => connected && socket?.Connected == true;

        public bool keyMatches(string key) => string.Equals(serverKey, key);

        /// <summary>
        /// Connects to the machine's TCP server, at its IP or else at one of its local IPs.
        /// </summary>
        public void connectToMachine(RenderMachine machine, Func<string, string> onMessage, int timeoutMs = 3000)
        {
            Name = machine.Name;
            this.machine = machine;
            SocketException error = new SocketException((int)SocketError.HostNotFound);
            string[] ips = new[] { machine.IP }.Concat((machine.LocalIP ?? string.Empty).Split(';')).Where(ip => !string.IsNullOrWhiteSpace(ip)).Distinct().ToArray();
            foreach (string ip in ips)
            {
                try
                {
                    open(ip, TcpServer.Port, CommandPacket.Create(machine, null, null, null, CommandType.Auth), onMessage, timeoutMs);
                    serverKey = ip + ":" + TcpServer.Port;
                    return;
                }
                catch (SocketException e) { error = e; }
            }
            throw error;
        }

        /// <summary>
        /// Connects to the Web Communications Server (at hostAddress, else at the host of its address) with the licence key.
        /// Nothing to do when already connected with that key.
        /// </summary>
        public void connect(string key, Func<string, string> onMessage, int timeoutMs = 5000)
        {
            if (isConnected() && keyMatches(key)) return;
            machine = null;
            string host = hostAddress ?? GetIPForDomain() ?? throw new SocketException((int)SocketError.HostNotFound);
            open(host, CommServerPort, new CommandPacket { type = CommandType.Auth, key = key, source = Tools.ThisMachineRemote() }, onMessage, timeoutMs);
            serverKey = key;
        }

        /// <summary>
        /// Connects again the same way, after delayMs (when forced, even if still connected). A failure is logged.
        /// </summary>
        public void reconnect(bool force = false, int delayMs = 0, int timeoutMs = 5000)
        {
            if (!force && isConnected()) return;
            disconnect();
            Thread.Sleep(delayMs);
            try
            {
                if (machine != null) connectToMachine(machine, onMessage, timeoutMs);
                else if (serverKey != null) connect(serverKey, onMessage, timeoutMs);
            }
            catch (Exception e)
            {
                Log($"Couldn't reconnect to {Name} ({e.Message})");
            }
        }

        /// <summary>
        /// Closes the connection; with notifyServer, the other side is told first.
        /// </summary>
        public void disconnect(string reason = null, bool notifyServer = false)
        {
            connected = false;
            TcpClient s = socket;
            socket = null;
            lock (pendingResponses) pendingResponses.Clear();
            if (s == null) return;
            if (reason != null) Log($"Disconnecting from {Name}: {reason}");
            try
            {
                if (notifyServer) TcpClientHandler.Write(s, TcpClientHandler.CloseMessage, null, pendingResponses);
                s.Close();
            }
            catch (Exception) { }
        }

        public void send(CommandPacket packet, Func<string, string> onResponse = null) => send(JsonConvert.SerializeObject(packet), onResponse);

        /// <summary>
        /// Sends json; its answer goes to onResponse. The Web Communications Server's answer is awaited here (the callers
        /// time out only the machines' answers): none in time throws a TimeoutException.
        /// </summary>
        public void send(string json, Func<string, string> onResponse = null)
        {
            TcpClient s = socket;
            if (!isConnected()) throw new SocketException((int)SocketError.NotConnected);
            if (onResponse == null || machine != null)
            {
                TcpClientHandler.Write(s, json, onResponse, pendingResponses);
                return;
            }
            ManualResetEventSlim answered = new ManualResetEventSlim(false);
            TcpClientHandler.Write(s, json, message => { answered.Set(); return onResponse(message); }, pendingResponses);
            if (!answered.Wait(ResponseTimeoutMs)) throw new TimeoutException(Name + " didn't answer in " + ResponseTimeoutMs + " ms");
        }

        /// <summary>
        /// Opens the connection, reads it on a thread of its own, sends the Auth packet and waits for the answer to it.
        /// </summary>
        private void open(string host, int port, CommandPacket auth, Func<string, string> onMessage, int timeoutMs)
        {
            disconnect();
            TcpClient client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(host, port).Wait(timeoutMs)) throw new SocketException((int)SocketError.TimedOut);
            }
            catch (Exception e)
            {
                client.Close();
                throw (e as AggregateException)?.InnerException ?? e;
            }
            socket = client;
            this.onMessage = onMessage;
            connected = true;
            ManualResetEventSlim answered = new ManualResetEventSlim(false);
            new Thread(() =>
            {
                TcpClientHandler.ReadMessages(client, message =>
                {
                    answered.Set();
                    if (message == TcpClientHandler.CloseMessage) client.Close();
                    else if (TcpClientHandler.IsResponse(message, pendingResponses, out Func<string, string> onResponse) && onResponse != null) onResponse(message);
                    else
                    {
                        string reply = onMessage?.Invoke(message);
                        if (reply != null) send(reply);
                    }
                });
                if (socket == client) connected = false;
            }) { IsBackground = true, Name = "Comm client " + Name }.Start();
            send(auth);
            answered.Wait(timeoutMs);
        }
    }
}
