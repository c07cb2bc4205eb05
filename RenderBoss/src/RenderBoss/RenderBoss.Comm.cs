using System;
using System.Collections.Generic;

namespace RenderBoss
{
    public partial class RenderBoss : SelfLogging
    {
        /// <summary>
        /// Carries out a packet addressed to this machine, by its type. A machine's own machine info (sent to itself when it
        /// broadcasts) is written to its machine file, which is how the machines that read the work folder get it.
        /// </summary>
        internal void executeCommandPacket(CommandPacket packet)
        {
            if (packet == null) return;
            string source = packet.source?.name ?? string.Empty;
            switch (packet.type)
            {
                case CommandType.Action:
                    executeAction(packet.body ?? string.Empty, source);
                    break;
                case CommandType.Settings:
                    receiveSettings(packet.body);
                    break;
                case CommandType.FolderDictionaryReplace:
                    FolderDictionary.importAndReplaceFromJson(packet.body, true);
                    pendingDictionarySave = true;
                    break;
                case CommandType.FolderDictionaryMerge:
                    FolderDictionary.importAndMergeFromJson(packet.body, true);
                    pendingDictionarySave = true;
                    break;
                case CommandType.Notification:
                    executeNotification("notification;" + packet.body);
                    break;
                case CommandType.MachineInfo:
                case CommandType.MachineInfoTwoWay:
                    if (thisMachine.IsSameMachine(source))
                    {
                        thisMachine.writeInfo();
                        break;
                    }
                    receiveMachineInfo(packet);
                    if (packet.type == CommandType.MachineInfoTwoWay)
                        sendMachineInfo(machineList.getMachineByName(source), false, packet.id?.num);
                    break;
                case CommandType.JobInfo:
                    receiveJobStatus(packet);
                    break;
                case CommandType.RenderProgress:
                    receiveRenderProgress(packet);
                    break;
                case CommandType.Legacy:
                    List<string> lines = new List<string> { "source;" + source };
                    lines.AddRange(packet.data ?? packet.body?.Split('\n') ?? new string[0]);
                    executeLegacyCommand(lines.ToArray());
                    break;
                default:
                    Log($"Nothing to do for a {packet.type} packet from {source}");
                    break;
            }
        }

        /// <summary>
        /// Carries out the 'key;value' lines of a legacy action file or packet: 'action;...', 'notification;msg;title;icon;link',
        /// 'settings;' (the encoded settings follow on the next line) and a machine's status lines ('status;...', 'name;...').
        /// 'source;' names the sending machine; 'target;' and 'time;' were checked by the caller.
        /// </summary>
        internal void executeLegacyCommand(string[] lines)
        {
            string source = string.Empty;
            foreach (string line in lines)
                if (line.StartsWith("source;", StringComparison.OrdinalIgnoreCase)) source = line.Substring(7);

            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split(new[] { ';' }, 2);
                string value = parts.Length > 1 ? parts[1] : string.Empty;
                switch (parts[0].Trim().ToLowerInvariant())
                {
                    case "action": executeAction(value, source); break;
                    case "notification": executeNotification(lines[i]); break;
                    case "settings": receiveSettings(value.Length > 0 ? value : (i + 1 < lines.Length ? lines[++i] : null)); break;
                    case "status": command_updateMachineStatus(source, lines); return;
                }
            }
        }

        /// <summary>
        /// Applies settings sent by another machine (Settings.Encode of its settings lines), when this machine accepts them,
        /// and moves to the work folder they name.
        /// </summary>
        private void receiveSettings(string encoded)
        {
            if (!settings.acceptSettings)
            {
                Log("Settings received, not applied (this machine doesn't accept settings from other machines)");
                return;
            }
            string[] lines = Settings.GetAutoDecodedLines(encoded ?? string.Empty);
            if (lines == null) return;
            string oldWorkFolder = settings.workfolder;
            settings.load_legacy(lines);
            string newWorkFolder = settings.workfolder;
            if (!string.Equals(oldWorkFolder, newWorkFolder, StringComparison.OrdinalIgnoreCase))
            {
                settings.workfolder = oldWorkFolder;
                setWorkFolder(newWorkFolder);
            }
            settings.save();
        }

        /// <summary>
        /// Splits text holding several JSON objects one after another (as one TCP read can) into one string per object.
        /// With includeOtherText, text outside the objects (e.g. 'close tcp connection', or the zeros after the data in a
        /// read buffer) comes back as an item of its own. An object cut short at the end comes back as it is.
        /// </summary>
        public static string[] SplitMultipleJSONs(string data, bool includeOtherText = false)
        {
            List<string> parts = new List<string>();
            if (data == null) return parts.ToArray();
            int depth = 0, start = 0;
            bool inString = false, escaped = false;
            for (int i = 0; i < data.Length; i++)
            {
                char c = data[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                }
                else if (c == '"' && depth > 0) inString = true;
                else if (c == '{' && depth++ == 0)
                {
                    addOtherText(data.Substring(start, i - start));
                    start = i;
                }
                else if (c == '}' && depth > 0 && --depth == 0)
                {
                    parts.Add(data.Substring(start, i + 1 - start));
                    start = i + 1;
                }
            }
            if (depth > 0) parts.Add(data.Substring(start));
            else addOtherText(data.Substring(start));
            return parts.ToArray();

            void addOtherText(string text)
            {
                if (includeOtherText && text.Trim().Length > 0) parts.Add(text.Trim());
            }
        }
    }
}
