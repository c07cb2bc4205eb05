using System;
using System.Collections.Generic;

namespace RenderBoss
{
    public class CommandToSend
    {
        public RenderMachine[] targetMachines;
        public RenderMachine targetMachine;
        public List<SendMethods> fallbackMethods;
        public CommandPacket packet;
        /// <summary>
        /// Reads through to the packet's data and is null whenever no packet is set.
        /// </summary>
        public string[] data { get => packet?.data; }

        public SendMethods method = SendMethods.Auto;
        public bool processed = false;
        public bool handlingError = false;
        public string tcpResponseReceived = null;

        public CommandToSend() { }

        internal string targetNames(bool includeCount = false)
        {
            // A null array yields "*"; the single targetMachine field is not consulted here.
            if (targetMachines == null) return "*";
            var targetNames = new List<string>();
            foreach (var machine in targetMachines) targetNames.Add(machine.Name);
            var retVal = QuaviBex.TextTools.JoinAsSeries(targetNames, ", ", " & ");
            // The count prefix appears only for two or more machines, e.g. three machines give "3x
            // (A, B & C)".
            if (includeCount && targetMachines.Length > 1) retVal = $"{targetMachines.Length}x ({retVal})";
            return retVal;
        }

        internal string info()
        {
            string target = targetNames(true);
            var value = $"#{packet?.id.num} {method} -> {target} {packet?.info(false)}";
            return value;
        }

        internal string stringout()
        {
            // The output has the form "names:type:body:", followed by each data line ending in
            // ";".
            var retVal = $"{targetNames()}:{packet?.type}:{packet?.body}:";
            if (data != null)
            {
                foreach (var line in data)
                {
                    // Lines beginning with "time" are left out, so the string carries no timing
                    // entries.
                    if (!line.StartsWith("time")) retVal += line + ";";
                }
            }

            return retVal;
        }
    }
}
