using System;

namespace RenderBoss
{
    /// <summary>
    /// A machine as named in a CommandPacket (source and targets): its name and its ID.
    /// </summary>
    public class RemoteMachine
    {
        public string name;
        public string id;

        public RemoteMachine() { }

        public RemoteMachine(string name, string id)
        {
            this.name = name;
            this.id = id;
        }

        /// <summary>
        /// Same machine: the IDs match where both are known, else the names do.
        /// </summary>
        public bool matches(RemoteMachine other)
        {
            if (other == null) return false;
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(other.id))
                return id == other.id;
            return string.Equals(name, other.name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
