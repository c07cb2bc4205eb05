// Stand-in for the Web Communications Server, which passes command packets between the machines of one licence key
// when they can't reach each other directly. The program finds it on the host of the RENDERBOSS_WEB_SERVER setting,
// port 8056 (BossCommClient.CommServerPort). Messages are JSON objects, one per line, both ways.
// - A client first sends an Auth packet (its key and its machine); it gets a RemoteResponse: 200, or 401 without a key.
// - Each packet after that goes to the connected clients of the same key that it targets (by id, else by name);
//   the sender gets 200, or 403 with the packet, its targets cut to those not connected.
// - 'close tcp connection' ends a client's connection.
// Usage: mono CommRelay.exe [port] [address]   (defaults: 8056 127.0.0.1)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommRelayStandIn
{
    public class CommRelay
    {
        class Client
        {
            public StreamWriter writer;
            public string key, name, id;
        }

        readonly TcpListener listener;
        readonly List<Client> clients = new List<Client>();

        public CommRelay(int port, string address = "127.0.0.1")
        {
            listener = new TcpListener(IPAddress.Parse(address), port);
        }

        public static void Main(string[] args)
        {
            var relay = new CommRelay(args.Length > 0 ? int.Parse(args[0]) : 8056, args.Length > 1 ? args[1] : "127.0.0.1");
            relay.Start();
            Console.WriteLine("Comm relay stand-in listening on " + relay.listener.LocalEndpoint);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient socket = listener.AcceptTcpClient();
                        new Thread(() => Serve(socket)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { } // stopped
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Stop();

        void Serve(TcpClient socket)
        {
            NetworkStream stream = socket.GetStream();
            var client = new Client { writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" } };
            var reader = new StreamReader(stream, Encoding.UTF8);
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null && line.Trim() != "close tcp connection")
                {
                    if (line.Trim().Length == 0) continue;
                    JObject packet = JObject.Parse(line);
                    if (packet["code"] != null) continue; // answers of the clients stay here
                    if (client.key != null) Relay(client, packet);
                    else if (!Authenticate(client, packet)) break;
                }
            }
            catch (Exception e) { Console.WriteLine($"{client.name}: {e.Message}"); }
            lock (clients) clients.Remove(client);
            socket.Close();
            Console.WriteLine($"{client.name} disconnected");
        }

        bool Authenticate(Client client, JObject auth)
        {
            string key = (string)auth["key"];
            bool ok = (int?)auth["type"] == 0 && !string.IsNullOrEmpty(key);
            Send(client, Response(ok ? 200 : 401, auth, ok ? null : "Invalid key"));
            if (!ok) return false;
            client.key = key;
            client.name = (string)auth.SelectToken("source.name");
            client.id = (string)auth.SelectToken("source.id");
            lock (clients) clients.Add(client);
            Console.WriteLine($"{client.name} connected");
            return true;
        }

        void Relay(Client from, JObject packet)
        {
            List<Client> group;
            lock (clients) group = clients.Where(c => c != from && c.key == from.key).ToList();
            var missing = new JArray();
            foreach (JToken target in packet["targets"] as JArray ?? new JArray())
            {
                List<Client> found = group.Where(c => Matches(c, target)).ToList();
                if (found.Count == 0) missing.Add(target);
                foreach (Client c in found) Send(c, packet.ToString(Formatting.None));
                Console.WriteLine($"{from.name} -> {target["name"]}: type {packet["type"]} {(found.Count == 0 ? "(not connected)" : "")}");
            }
            packet["targets"] = missing;
            Send(from, missing.Count == 0 ? Response(200, packet, null, false) : Response(403, packet, "Target machine not connected"));
        }

        static bool Matches(Client c, JToken target)
        {
            string id = (string)target["id"], name = (string)target["name"];
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(c.id)) return id == c.id;
            return string.Equals(name, c.name, StringComparison.OrdinalIgnoreCase);
        }

        static string Response(int code, JObject packet, string msg, bool includePacket = true)
        {
            var response = new JObject { ["code"] = code, ["msg"] = msg, ["id"] = packet["id"] };
            if (includePacket) response["command"] = packet;
            return response.ToString(Formatting.None);
        }

        static void Send(Client client, string message)
        {
            try
            {
                lock (client.writer) client.writer.WriteLine(message);
            }
            catch (Exception e) { Console.WriteLine($"{client.name}: {e.Message}"); }
        }
    }
}
