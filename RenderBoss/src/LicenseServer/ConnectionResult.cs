/*
 * Outcome fields for a connection attempt. They default to not allowed, not deactivated, no
 * network assigned (-1), zero machines, and a local-time timestamp taken at creation.
 */
using System;

namespace LicenseServer
{
    public class ConnectionResult
    {
        public bool allowed = false;
        public string consoleLog = "";
        public string reason = "";

        public string requestingMachine = "";
        public string requestingIP = "";

        public bool deactivated = false;
        public DateTime timestamp = DateTime.Now;
        public int networkAssigned = -1;

        public int machinesConnected = 0;
    }
}
