/*
 * Runs one static TCP listener that accepts connections from render machines, reads the first
 * burst of text on each connection, and turns every message in it into a CommandPacket that names
 * the sender and its id. For each packet, a TcpClientHandler takes over the socket. It is
 * registered in a dictionary keyed by name and id and in a flat list, attached to the matching
 * machine from Boss, and replaces any earlier handler under the same key. Set must run before
 * Start, because Start reads Boss. Start blocks its thread until Stop clears Active and stops the
 * listener. SendToMachine and SendToClient push serialized packets through the registered
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace RenderBoss
{
	public class TcpServer : SelfLogging
	{
        /// <summary>
        /// Loop flag for Start. Stop clears it before stopping the listener, so the exception from
        /// the interrupted accept ends the loop quietly instead of being logged.
        /// </summary>
        public static bool Active = false;
		/// <summary>
		/// Read only when Start creates the listener, so it must be changed before Start to take
		/// effect.
		/// </summary>
		public static int Port = 8055;
		static string ServerIP = "127.0.0.1";
        public static RenderBoss Boss = null;

        /// <summary>
        /// Assigned by Set and passed to each new TcpClientHandler.
        /// </summary>
        internal static Func<string, string> OnMessageFromClient;
        public static Func<TcpClientHandler, CommandPacket, string> OnSuccessfulConnection = null;

        // Dictionary that, on every connection attempt, stores the machine name and a new client instance
        static Dictionary<string, TcpClientHandler> clientsByHash = new Dictionary<string, TcpClientHandler>();
        /// <summary>
        /// Holds every handler created, including ones later replaced or disconnected, until
        /// CleanClientList drops the inactive ones. PrintClientList, Stop and DisconnectMachine all
        /// walk it.
        /// </summary>
        static List<TcpClientHandler> AllClients = new List<TcpClientHandler>();

        static TcpListener serverSocket;

        /// <summary>
        /// Tags each entry with the class name and passes force through to Logger.Add.
        /// </summary>
        static void Log(string msg, bool force = false)
        {
            Logger.Add(msg, typeof(TcpServer).Name, force);
        }

        /// <summary>
        /// Prints a list of all clients and whether they're connected
        /// </summary>
        public static void PrintClientList(bool force = false)
        {
            Log("      --- Clients ---");
            foreach (var c in AllClients)
            {
                Log($" {c.createdTime.ToLongTimeString()} {c.name}" + (c.isActive() ? ": Connected" : ": Disconnected"), force);
            }
        }

        /// <summary>
        /// Removes disconnected clients from the client list
        /// </summary>
        /// <returns>List of connected clients</returns>
        public static string[] CleanClientList()
        {
            // Iterates a copy so inactive handlers can be removed from AllClients without breaking
            // the enumeration.
            List<TcpClientHandler> tempList = new List<TcpClientHandler>();
            tempList.AddRange(AllClients);
            List<string> ls = new List<string>();
            foreach (var c in tempList)
            {
                if (c.isActive())
                    ls.Add(c.name);
                else
                    AllClients.Remove(c);
            }

            return ls.ToArray();
        }

        /// <summary>
        /// Creates the key identifying a client by its machine name and id
        /// </summary>
        internal static string CreateClientHash(RemoteMachine machine)
        {
            // The key is the name, " | ", then the id, for example "Node1 | 3". The same name with
            // a different id gets a separate entry.
            return machine.name + " | " + machine.id;
        }

        /// <summary>
        /// Gets local LAN IP
        /// </summary>
        public static string GetIP()
		{
			var ip = QuaviBex.LANTools.GetLocalIPv4();
			return ip;
		}

        /// <summary>
        /// Tries JSON first. On failure it builds a packet from the raw text: the part before the
        /// first '$' is the source name, and the body starts at the '$' itself. For example,
        /// "PC1$render" gives name "PC1", body "$render" and type Other. Text without any '$'
        /// becomes a Legacy packet with an empty name and the whole text as body. A '$' at index 0
        /// gives an empty name, the whole text as body, and type Other.
        /// </summary>
        internal static CommandPacket ParsePacket(string dataReceived)
        {
            dataReceived = dataReceived.Trim('\n');
            CommandPacket packet = null;
            try
            {
                // Newtonsoft can return null here, for example for empty text, and Start skips
                // null packets.
                packet = JsonConvert.DeserializeObject<CommandPacket>(dataReceived);
            }
            catch (Exception ex)
            {
                LogError(ex, "TCP Server - Parsing data received from client: " + dataReceived);
                var sourceName = string.Empty;
                var splitIndex = dataReceived.IndexOf("$");
                if (splitIndex > 0)
                    sourceName = dataReceived.Substring(0, splitIndex);
                packet = new CommandPacket()
                {
                    source = new RemoteMachine(sourceName, string.Empty),
                    body = splitIndex >= 0 ? dataReceived.Substring(splitIndex) : dataReceived,
                    type = CommandType.Other,
                };
                if (splitIndex == -1)
                    packet.type = CommandType.Legacy;
            }

            return packet;
        }


        /// <summary>
        /// Must be called before Start, because Start dereferences Boss as soon as a packet
        /// arrives. ServerIP is refreshed here from the LAN address.
        /// </summary>
        public static void Set(RenderBoss boss, Func<string, string> onMsgFromClient = null)
        {
            ServerIP = GetIP();
            Boss = boss;
            OnMessageFromClient = onMsgFromClient;
        }

        /// <summary>
        /// Starts server, listening for any new connections
        /// </summary>
        public static void Start()
        {
            // IPAddress.Any binds every interface. The LAN address fetched next is used only in
            // the log line.
            serverSocket = new TcpListener(IPAddress.Any, Port);
            var ip = QuaviBex.LANTools.GetLocalIPv4();

            // Declared outside the loop so the cleanup after the loop can close the last accepted
            // socket.
            TcpClient clientSocket = null;
            Active = true;
            serverSocket.Start();
            Log(string.Format("TCP Server Started ({0}:{1})", ip, Port));

            while (!RenderBoss.Exiting && Active)
            {
                string dataReceived = null;
                TcpClient accepted = null;
                try
                {
                    // Blocks until a client connects. When Stop shuts the listener down, this call
                    // throws, and because Active is already false the loop breaks.
                    clientSocket = serverSocket.AcceptTcpClient();
                    accepted = clientSocket;
                    NetworkStream networkStream = clientSocket.GetStream();
                    // Reads in buffers of the socket's receive size and keeps reading only while
                    // more data is already waiting. Text that arrives later on this connection is
                    // not read here. Bytes are decoded as ASCII.
                    byte[] bytesFrom = new byte[clientSocket.ReceiveBufferSize];
                    var received = new StringBuilder();
                    do
                    {
                        int bytesRead = networkStream.Read(bytesFrom, 0, bytesFrom.Length);
                        if (bytesRead <= 0)
                            break;
                        received.Append(Encoding.ASCII.GetString(bytesFrom, 0, bytesRead));
                    } while (networkStream.DataAvailable);
                    dataReceived = received.ToString();
                }
                catch (Exception ex)
                {
                    // Closes the just-accepted socket on any failure. dataReceived stays null, so
                    // while Active the loop moves on to the next accept.
                    accepted?.Close();
                    if (Active)
                        LogError(ex, "Listening for TCP connections");
                    else
                    {
                        break;
                    }
                }

                if (dataReceived == null)
                    continue;

                // One read can carry several concatenated JSON messages, and each one is handled
                // in turn.
                var jsons = RenderBoss.SplitMultipleJSONs(dataReceived, true);
                // Once a handler owns the socket, it must not be closed at the end of this
                // iteration.
                bool socketHandedOff = false;

                foreach (string json in jsons)
                {
                    if (json.StartsWith("\0\0", StringComparison.Ordinal)) // End of file signal, ignore
                    {
                        continue;
                    }

                    CommandPacket packet = null;

                    try
                    {
                        packet = ParsePacket(json);
                    }
                    catch (Exception ex)
                    {
                        if (Active)
                            LogError(ex, "Parsing incoming message connection " + json);
                    }

                    if (packet == null)
                        continue;

                    try
                    {
                        TcpClientHandler client = null;
                        var hash = CreateClientHash(packet.source);
                        // True when a handler is already registered under this key. That older
                        // handler is disconnected after the new one starts.
                        var previouslyDisconnected = clientsByHash.TryGetValue(hash, out client);

                        Log(string.Format("New connection request from {0}. Machine already exists: {1}", packet.source.name, previouslyDisconnected));

                        // While the app is exiting, the socket is closed and Start returns
                        // immediately instead of continuing the loop.
                        if (RenderBoss.Exiting)
                        {
                            Log("Rejecting new connection because app is exiting");
                            clientSocket.Close();
                            PrintClientList();
                            return;
                        }
                        
                        // Create new client handler
                        var newClient = new TcpClientHandler(clientSocket, packet.source.name, packet.source.id, OnMessageFromClient);
                        socketHandedOff = true;
                        {
                        // The indexer replaces an existing entry, whereas Add would throw on a
                        // duplicate key.
                        if (client != null)
                            clientsByHash[hash] = newClient;
                        else
                            clientsByHash.Add(hash, newClient);

                        AllClients.Add(newClient);
                        
                        // Matches by name only. When no machine matches, the handler is still
                        // registered but not attached to any machine.
                        var machine = Boss.machineList.getMachineByName(newClient.name);
                        if (machine != null)
                        {
                            machine.tcpClients.Add(newClient);
                            // The reconnect check runs on its own thread after a one-second pause,
                            // so the accept loop is not held up. If the machine's commClient is
                            // still not connected by then, connectAsClient is called.
                            new System.Threading.Thread(() =>
                            {
                                System.Threading.Thread.Sleep(1000);
                                if (!machine.commClient.isConnected())
                                {
                                    Log("Automatically reconnecting client to " + machine.Name + " - " + machine.commClient.serverKey);
                                    machine.connectAsClient(false);
                                }
                            }).Start();
                        }
                        }

                        // Start new Client handler
                        newClient.start();

                        // The new handler is started before the old one is closed. The list is
                        // then logged and inactive entries are pruned.
                        if(previouslyDisconnected)
                        {
                            DisconnectClient(client, "Closing previous connection with " + client.name);
                            PrintClientList();
                            CleanClientList();
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Active)
                            LogError(ex, "Processing incoming TCP connection " + json, true, true);
                    }
                }

                // Sockets that produced no usable packet are closed here.
                if (!socketHandedOff)
                    clientSocket.Close();
            }

            // Reached once the loop ends; closes the last accepted socket and stops the listener.
            try
            {
                clientSocket?.Close();
                serverSocket?.Stop();
            }
            catch (Exception ex)
            {
                LogError(ex, "Finishing closing all sockets");
            }
            Log("Finished Closing Server");
        }


        /// <summary>
        /// Stops server from listening to new connections, disconnects all clients and stops server
        /// </summary>
        public static void Stop()
        {
            // Order matters: Active is cleared before the listener stops, so Start treats the
            // resulting accept exception as a shutdown.
            Active = false;
            serverSocket?.Stop();

            // Uses a copy so the list can change while clients are being disconnected.
            var tempClientlist = new List<TcpClientHandler>();
            tempClientlist.AddRange(AllClients);
            foreach (var client in tempClientlist)
            {
                try
                {
                    Log("Disconnecting TCP client " + client.name);
                    DisconnectClient(client);
                }
                catch (Exception ex)
                {
                    LogError(ex, "Disconnecting TCP client " + client.name);
                }
            }

            try
            {
                // The listener was already stopped above, so Pending throws
                // InvalidOperationException here, which the first handler below logs as an
                // already-stopped socket.
                Log(String.Format("Stopping TCP Server (Pending: {0})", serverSocket?.Pending()));
                serverSocket?.Stop();
            }
            catch (InvalidOperationException)
            {
                Log("(Server socket was already stopped)");
            }
            catch (Exception ex)
            {
                LogError(ex, "Stopping Server Socket", true);
            }

            // Prunes after logging, so the log shows disconnected clients one last time.
            PrintClientList();
            CleanClientList();
        }


        /// <summary>
        /// Disconnects all clients belonging to a specific machine
        /// </summary>
        /// <param name="machineName"></param>
        /// <returns></returns>
        public static bool DisconnectMachine(string machineName)
        {
            // Returns true if at least one handler whose name matches exactly (case-sensitive) was
            // active and got disconnected. Returns false when none matched or all were already
            // inactive.
            bool wasSuccesful = false;
            foreach(TcpClientHandler c in AllClients)
                if(c.name.Equals(machineName))
                {
                    if (DisconnectClient(c, machineName + " asked to close the connection"))
                        wasSuccesful = true;
                }

            return wasSuccesful;
        }

        /// <summary>
        /// Disconnects target client
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public static bool DisconnectClient(TcpClientHandler client, string info = null)
        {
            // Null or inactive handlers return false without anything being sent.
            if (client == null)
                return false;

            if(!client.isActive())
            {
                Log(client.name + " was already disconnected");
                return false;
            }


            // The close notice goes out before the socket is shut down. For info, null logs a
            // default line, empty or whitespace logs nothing, and any other text is logged as
            // given.
            client.send("close tcp connection");
            if (info == null)
                Log("Disconnecting client " + client.name);
            else if (!string.IsNullOrWhiteSpace(info))
                Log(info);


            try
            {
                client.disconnect();
            }
            catch (Exception ex)
            {
                // Failures here are only logged. The method still returns true because the client
                // was active.
                LogError(ex, "Closing socket of client " + client.name);
            }



            return true;
        }


        /// <summary>
        /// Serializes the packet once and tries the machine's active handlers in list order,
        /// stopping at the first one SendToClient accepts. It throws when the machine, its handler
        /// list or the packet is null, when no handlers are registered, or when none accept the
        /// data. The exception message includes the active and inactive counts.
        /// </summary>
        public static void SendToMachine(CommandPacket packet, RenderMachine targetMachine, Func<string, string> onResponse = null)
        {
            if (targetMachine?.tcpClients == null)
                throw new NullReferenceException("Target machine or machine.tcpClients is null");

            if (packet == null)
                throw new NullReferenceException("Packet trying to be sent to " + targetMachine?.Name + " is null");

            string json = JsonConvert.SerializeObject(packet);

            bool succesful = false;
            if (targetMachine.tcpClients.Count == 0)
                throw new Exception(targetMachine.Name + " has no clients registered");

            int activeClientCount = 0;
            int inactiveClientCount = 0;
            foreach (TcpClientHandler thisClient in targetMachine.tcpClients)
            {
                if (thisClient.isActive())
                {
                    activeClientCount++;
                    // If it went through
                    if (SendToClient(json, thisClient, onResponse))
                    {
                        succesful = true;
                        break;
                    }
                }
                else
                    inactiveClientCount++;
            }
            if (succesful)
                Log(String.Format("Data sent to client {0} (inactive clients: {1} active:{2})", targetMachine.Name, inactiveClientCount, activeClientCount));
            else
                throw new Exception(String.Format("Couldn't find a suitable client for {0} (inactive clients: {1} active:{2})", targetMachine.Name, inactiveClientCount, activeClientCount));

        }

        /// <summary>
        /// Returns false only for a null handler, null socket or null json. Otherwise it returns
        /// true once send has been called, so the result does not report whether delivery worked.
        /// </summary>
        public static bool SendToClient(string json, TcpClientHandler client, Func<string, string> onResponse = null)
        {
            if (client?.clientSocket == null)
            {
                Log("ERROR: Can't send data to client '" + client?.name + "' because socket is null");
                return false;
            }
            if (json == null)
            {
                Log("ERROR: Can't send null data to client '" + client?.name + "'");
                return false;
            }

            client.send(json, onResponse);
            return true;
        }
	}



}
