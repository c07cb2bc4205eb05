/*
 * Records a machine's name and IP address, and stamps both firstConnected and lastCheckIn with the
 * local time at construction.
 */
using System;

namespace LicenseServer
{
    public class ConnectionMachine
    {
        public string name;
        public string ip;
        public DateTime firstConnected;
        public DateTime lastCheckIn;

        public ConnectionMachine(string name, string ip)
        {
            this.name = name;
            this.ip = ip;
            this.firstConnected = DateTime.Now;
            this.lastCheckIn = DateTime.Now;
                
        }
    }
}
