/*
 * Plain data holders: a response with a code, message, command and packet ID; a job status report;
 * and the two-part packet ID that CommandPacket builds.
 */
namespace RenderBoss
{
    public class RemoteResponse
    {
        public ResponseCode code;
        public string msg;
        public CommandPacket command;
        public PacketID id;
    }
    public class JobStatusPacket
    {

        public string jobName;
        public string status;
        public string reason;
        public bool sendToLocalMachines = false;
    }

    public class PacketID
    {
        public string full;
        public int num;
    }
}
