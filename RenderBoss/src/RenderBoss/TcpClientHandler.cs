using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenderBoss
{
    /// <summary>
    /// The TCP server's side of one connection from another machine (name, id). On the wire each message is one JSON object
    /// (a CommandPacket or a RemoteResponse), or the text 'close tcp connection', followed by a new line, both ways.
    /// Packets received go to onMessage and its answer is written back; answers to what this side sent go to the onResponse
    /// given with it, found by the packet id.
    /// </summary>
    public class TcpClientHandler : SelfLogging
    {
        internal const string CloseMessage = "close tcp connection";

        public TcpClient clientSocket;
        public string name;
        public string id;
        public DateTime createdTime = DateTime.Now;

        private readonly Func<string, string> onMessage;
        private readonly Dictionary<string, Func<string, string>> pendingResponses = new Dictionary<string, Func<string, string>>();
        private bool active = false;

        public TcpClientHandler(TcpClient socket, string name, string id, Func<string, string> onMessage)
        {
            clientSocket = socket;
            this.name = name;
            this.id = id;
            this.onMessage = onMessage;
        }

        /// <summary>
        /// Answers the connection request (the client waits for this Auth answer before it sends anything else) and reads
        /// the connection on a thread of its own until it closes.
        /// </summary>
        public void start()
        {
            active = true;
            send(JsonConvert.SerializeObject(new RemoteResponse
            {
                code = ResponseCode.Ok,
                command = new CommandPacket { type = CommandType.Auth, source = new RemoteMachine(name, id) }
            }));
            new Thread(() =>
            {
                ReadMessages(clientSocket, message =>
                {
                    if (message == CloseMessage) disconnect();
                    else if (IsResponse(message, pendingResponses, out Func<string, string> onResponse)) onResponse?.Invoke(message);
                    else
                    {
                        string reply = onMessage?.Invoke(message);
                        if (reply != null) send(reply);
                    }
                });
                active = false;
            }) { IsBackground = true, Name = "TCP client " + name }.Start();
        }

        public bool isActive() => active && clientSocket?.Connected == true;

        public void send(string json, Func<string, string> onResponse = null) => Write(clientSocket, json, onResponse, pendingResponses);

        public void disconnect()
        {
            active = false;
            try { clientSocket?.Close(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes one message; onResponse, if any, is kept under the message's packet id for its answer.
        /// </summary>
        internal static void Write(TcpClient socket, string json, Func<string, string> onResponse, Dictionary<string, Func<string, string>> pending)
        {
            if (onResponse != null)
            {
                string packetId = null;
                try { packetId = (string)JObject.Parse(json).SelectToken("id.full"); }
                catch (Exception) { }
                if (packetId != null)
                    lock (pending) pending[packetId] = onResponse;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json + "\n");
            NetworkStream stream = socket.GetStream();
            lock (stream) stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Whether message is a RemoteResponse; if so, onResponse is what was waiting for the answer to its packet (or null).
        /// </summary>
        internal static bool IsResponse(string message, Dictionary<string, Func<string, string>> pending, out Func<string, string> onResponse)
        {
            onResponse = null;
            JObject json;
            try { json = JObject.Parse(message); }
            catch (Exception) { return false; }
            if (json["code"] == null) return false;
            string packetId = (string)(json.SelectToken("id.full") ?? json.SelectToken("command.id.full"));
            lock (pending)
                if (packetId != null && pending.TryGetValue(packetId, out onResponse)) pending.Remove(packetId);
            return true;
        }

        /// <summary>
        /// Reads the socket until it closes and hands over each message: the text up to each new line, split into its JSON
        /// objects, so that packets larger than one read arrive whole.
        /// </summary>
        internal static void ReadMessages(TcpClient socket, Action<string> onMessage)
        {
            Decoder decoder = Encoding.UTF8.GetDecoder();
            StringBuilder text = new StringBuilder();
            try
            {
                byte[] buffer = new byte[socket.ReceiveBufferSize];
                NetworkStream stream = socket.GetStream();
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    char[] chars = new char[decoder.GetCharCount(buffer, 0, read)];
                    decoder.GetChars(buffer, 0, read, chars, 0);
                    text.Append(chars);
                    string all = text.ToString();
                    int end = all.LastIndexOf('\n');
                    if (end < 0) continue;
                    text.Remove(0, end + 1);
                    foreach (string message in RenderBoss.SplitMultipleJSONs(all.Substring(0, end), true))
                    {
                        try { onMessage(message); }
                        catch (Exception e) { LogError(e, "Processing TCP message: " + message); }
                    }
                }
            }
            catch (Exception) { } // the connection was closed
        }
    }
}
