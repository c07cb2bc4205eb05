/*
 * Carries a license, the calling machine, all machines, a work folder and an action code. The
 * private table names -1 Deactivate, 0 Check (the default) and 1 Activate.
 */
using System.Collections.Generic;

namespace LicenseServer
{
    public class ConnectionInput
    {
        public LicenseInfo license;
        public ConnectionMachine machine;
        public ConnectionMachine[] allMachines;

        private Dictionary<int, string> Actions = new Dictionary<int, string>()
        {
            {-1, "Deactivate" },
            { 0, "Check" },
            { 1, "Activate" },

        };
        public int action = 0;

        public string workFolder = "";
    }
}
