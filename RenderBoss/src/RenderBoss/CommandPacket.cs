/*
 * Builds and describes command packets. Each new packet takes the next number from a static
 * counter and stamps an ID made of that number, the milliseconds since START_TIME and this
 * machine's name. Create fills in the source, targets, payload and type. info renders a one-line
 * summary, parsing the body as JSON for the types that carry it.
 */
using QuaviBex;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace RenderBoss
{
    public class CommandPacket
    {
        public PacketID id;
        public string key;
        public string body;
        public string[] data;
        public RemoteMachine source;
        public RemoteMachine[] targets;
        public CommandType type;
        public DateTime timestamp = DateTime.MinValue;
        /// <summary>
        /// Runs before any object initializer, so Create's initializer still gets a fresh ID and
        /// then overwrites timestamp. Example: the third packet, made 1500.5 ms after START_TIME on
        /// machine PC1, gets the full ID "3_1500.5_PC1" and num 3.
        /// </summary>
        public CommandPacket(){
            timestamp = DateTime.Now;
            int idNum = ID_COUNTER++;
            string full = string.Format("{0}_{1}_{2}", idNum, ((timestamp - START_TIME).TotalMilliseconds), Environment.MachineName);
            id = new PacketID
            {
                full = full,
                num = idNum
            };
        }

        /// <summary>
        /// Starts with "#num ", the type and the source name, then appends a part that depends on
        /// the type. Machine info gets its status, job info gets status and job name, progress gets
        /// percentage and ETA, Legacy gets its data lines, and everything else gets the raw body.
        /// Parse errors are swallowed for machine info but appended as text for job info and
        /// progress.
        /// </summary>
        public string info(bool includeIdNum = true)
        {
            string reply = String.Empty;
                        
            if (includeIdNum) reply = string.Format("#{0} ", id.num);

            reply += this.type.ToString();
            reply += " from " + this.source.name;
            if (this.type == CommandType.MachineInfo || this.type == CommandType.MachineInfoTwoWay)
            {
                try
                {
                    MachineSharedInfo sharedInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<MachineSharedInfo>(this.body);
                    reply += " (" + sharedInfo.status + ")";
                }
                catch (Exception) { }
            }
            else if (this.type == CommandType.JobInfo)
            {
                try
                {
                    RenderJobStatusSharedInfo rjInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<RenderJobStatusSharedInfo>(this.body);
                    reply += " - " + rjInfo.status.status + ":  " + rjInfo.status.jobName;
                }
                catch (Exception e)
                {
                    reply += "Couldn't parse: (" + e.Message+")";
                }

            }
            else if (this.type == CommandType.RenderProgress)
            {
                try
                {
                    RenderProgressTracker p = Newtonsoft.Json.JsonConvert.DeserializeObject<RenderProgressTracker>(this.body);

                    reply += string.Format(" {0}% ETA:{1}", p.percentageDone, QuaviBex.DateTimeTools.SecondsToHumanReadable(p.etaInSeconds));
                }
                catch (Exception e)
                {
                    reply += " (Couldn't parse progress: "+e.Message+")";
                }

            }
            else if (this.type == CommandType.Settings)
            {
                reply += " (copied from " + this.source.name + ")";
            }
            else if (this.type == CommandType.Legacy)
            {
                reply += " (Lines: " + String.Join("; ", this.data) + ")";
            }
            else
            {
                reply += ": " + this.body;
            }
            return reply;
        }
        public static CommandPacket Create(RenderMachine target, string body, string[] data, string key, CommandType type)
        {
            return Create(new RenderMachine[] { target }, body, data, key, type);
        }
        /// <summary>
        /// Each RenderMachine target is reduced to a RemoteMachine holding just its name and UUID.
        /// Null targets stay null rather than becoming an empty array.
        /// </summary>
        public static CommandPacket Create(RenderMachine[] targetMachines, string body, string[] data, string key, CommandType type)
        {
            RemoteMachine source = Tools.ThisMachineRemote();
            RemoteMachine[] remoteTargets = null; //rendermachine[] -> Remote machine[]
            if(targetMachines != null)
            {
                remoteTargets = new RemoteMachine[targetMachines.Length];
                for (int i = 0; i < targetMachines.Length; i++)
                {
                    remoteTargets[i] = new RemoteMachine(targetMachines[i].Name, targetMachines[i].UUID);
                }
            }

            CommandPacket packet = new CommandPacket
            {
                source = source,
                timestamp = DateTime.Now,
                targets = remoteTargets,
                body = body,
                data = data,
                key = key,
                type = type
            };
            return packet;
        }

        /// <summary>
        /// Shared by all packets in the process, so numbering starts again from 1 each time the
        /// process starts.
        /// </summary>
        private static int ID_COUNTER = 1;
        private static DateTime START_TIME = DateTime.Now;


    }
}
