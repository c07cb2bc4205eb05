/*
 * Tracks a machine list plus opened and lastActivity times. logActivity refreshes lastActivity,
 * and machines stays null until it is assigned.
 */
using System;
using System.Collections.Generic;

namespace LicenseServer
{
    public class Network
    {
        public List<ConnectionMachine> machines;

        public DateTime opened = DateTime.Now;
        public DateTime lastActivity = DateTime.Now;

        public void logActivity()
        {
            lastActivity = DateTime.Now;
        }
    }
}
